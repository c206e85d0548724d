/*
 * Narrows the performers for a workflow assignment: when the assignment's task is named in
 * destinationTasks, people who already finished the task at the same index in sourceTasks are
 * dropped. Filter first collects the process's matching source assignments. It then removes, from
 * a copy of the incoming performers, one entry per collected assignment whose name equals that
 * assignment's actor, ignoring case. With no task names configured, no destination match or
 * nothing collected, the incoming array is returned unchanged.
 */
using System;

using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.Model;
using ZenteVex.NameGen;
using ZenteVex.WorkFlow;


namespace ZenteVex.SharePoint.Impl
{
    public class PerformerFilterBypassImpl : IPerformerFilter
    {
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Parallel arrays: the source task at index i pairs with the destination task at index i.
        /// The constructor keeps the arrays it is handed.
        /// </summary>
        private String[] sourceTasks;
        private String[] destinationTasks;

        public PerformerFilterBypassImpl(String[] theSourceTasks, String[] theDestinationTasks)
        {
            this.sourceTasks = theSourceTasks;
            this.destinationTasks = theDestinationTasks;
        }

        /// <summary>
        /// Example: destinationTasks {"Review"} and sourceTasks {"Draft"}. The current assignment
        /// is for Review, the process holds a completed, not auto-approved Draft assignment by bob,
        /// and existing holds bob and alice, so only alice is returned.
        /// </summary>
        public Object[] Filter(WFContext context, WFProcess process, WFAssignment assignment, Object[] existing)
        {
            trace_logger.Entering();
            Object[] returnPerformers = existing;
            System.Collections.ArrayList removeList = new System.Collections.ArrayList();

            if (this.sourceTasks != null && this.sourceTasks.Length > 0 && this.destinationTasks != null && this.destinationTasks.Length > 0)
            {
                logger.Info("BRANCH: Source and destination task names are non-null.");

                WFActivityDef def = process.getDefinition().getActivityDef(assignment.getInternalTag());
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Task Name: {0}", def.getName());
                }

                for (int i = 0; i < this.destinationTasks.Length; i++)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Considering task name: {0}", this.destinationTasks[i]);
                    }

                    // Do the tasks names match? If so then we need to process this filter.
                    if (this.destinationTasks[i] == def.getName())
                    {
                        logger.Info("BRANCH: Task names match.");

                        // Get the corresponding source task.
                        if (this.sourceTasks.Length > i)
                        {
                            logger.Info("BRANCH: Source task array length is greater than 1.");
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Source task name: {0}", this.sourceTasks[i]);
                            }

                            logger.Info("About to process assignments.");

                            System.Collections.ArrayList theAssignments = process.GetAssignments();

                            for (int j = 0, jMax = theAssignments.Count; j < jMax; j++)
                            {
                                WFAssignment innerAssignment = (WFAssignment)theAssignments[j];

                                // Only assignments that are Completed or Approved and were not
                                // auto-approved count; their definition must also be of Activity
                                // or Approval type and carry the source task's name.
                                if (innerAssignment.getStatus() == WFAssignmentState.Completed || innerAssignment.getStatus() == WFAssignmentState.Approved)
                                {
                                    if (innerAssignment.getAutoApproved() == false)
                                    {
                                        logger.Info("BRANCH: Assignment is complete and is not auto approved.");

                                        // Get the task definition.
                                        WFActivityDef innerDef = process.getDefinition().getActivityDef(innerAssignment.getInternalTag());

                                        // Is it the same activity or approval type?
                                        if (innerDef.getType() == WFActivityType.Activity || innerDef.getType() == WFActivityType.Approval)
                                        {
                                            // Does the name match?
                                            if (innerDef.getName() == this.sourceTasks[i])
                                            {
                                                logger.Info("Task is an activity or approval and task names match.");

                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.Debug("About to add to the remove list the assignment from task '{0}' assigned to '{1}'.", innerDef.getName(), innerAssignment.getActor());
                                                }
                                                removeList.Add(innerAssignment);
                                            }
                                        }
                                    }
                                }
                            }

                            logger.Info("Processed assignments.");
                        }
                    }
                }

                logger.Info("About to process the remove list.");

                // Were any assignments found that should remove sanding assignments?
                if (removeList.Count > 0)
                {
                    logger.Info("BRANCH: Remove list count is greater than 0.");

                    // Removals work on a copy, so the caller's existing array is not changed.
                    System.Collections.ArrayList keepList = new System.Collections.ArrayList(existing);

                    // For each assignment remove found to apply, remove the appropriate sanding assignment.
                    for (int i = 0, iMax = removeList.Count; i < iMax; i++)
                    {
                        WFAssignment theAssignment = (WFAssignment)removeList[i];

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("About to process the assignment with id '{0}' and assignee '{1}'.", theAssignment.getId(), theAssignment.getActor());
                        }

                        // Find any sanding assignments that are of this assignee.
                        for (int j = 0, jMax = keepList.Count; j < jMax; j++)
                        {
                            WFPerformer thePerformer = (WFPerformer)keepList[j];

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Considering WFPerformer for role '{0}' with actor '{1}'.", thePerformer.PerformerDefName, thePerformer.Name);
                            }

                            // Does the actor match the performer name?
                            if (thePerformer.Name.ToLower() == theAssignment.getActor().ToLower())
                            {
                                logger.Info("BRANCH: Actor names match.");

                                // Remove the sanding assignment.
                                logger.Info("Removing from the return list.");
                                // jMax was read before this removal, so going on after RemoveAt
                                // could index past the end of keepList; leaving the loop here
                                // avoids that.
                                keepList.RemoveAt(j);
                                // Break out of the inner loop as we have to consider the next assignment for removal now.
                                break;
                            }
                        }
                    }

                    returnPerformers = keepList.ToArray();
                }

                logger.Info("Processed the remove list.");
            }

            trace_logger.Exiting();
            return returnPerformers;
        }
    }
}
