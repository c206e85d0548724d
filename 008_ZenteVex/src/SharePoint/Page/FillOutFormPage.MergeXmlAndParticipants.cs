/*
 * Copies selected parts of a source XML form into a destination document, and picks which workflow
 * participant handler to run for the current form view. MergeXml widens each XPath towards the
 * root until it matches at most one node in the source and then in the destination. It then swaps
 * that destination subtree for a copy of the matching source subtree.
 * ProcessWorkflowParticipantControls runs under elevated privileges and picks one of two handlers
 * based on the first participant control's properties. ProcessExportedFields only forwards to
 * FormUtility.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using ZenteVex.Core;
using ZenteVex.Form;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Page
{
    /// <summary>
    /// This page is used to render an XDocument, i.e. an ApplicationPage, and it allows for the filling out of a form.
    /// </summary>
    /// 
    public partial class FillOutFormPage : AssignmentPageCommon
    {
        #region Methods

        #region Support methods

        /// <summary>
        /// Changes theDestination in place and returns its serialized text; XPaths that match
        /// nothing in either document leave it unchanged.
        /// </summary>
        private string MergeXml( IList           theXPaths
                               , XmlDocument     theSource
                               , XmlDocument     theDestination)
        {
            trace_logger.Entering();
            string result;
            try
            {
                // Keys are final destination XPaths already merged, so input paths that widen to
                // the same ancestor replace it only once. For example, two paths that each match
                // several rows under the same container both climb to that container, and the
                // second is skipped.
                Hashtable   paths = new Hashtable();
                // Each document gets its own namespace manager, built from that document, because
                // every XPath is evaluated against both documents.
                XmlNamespaceManager nb = FormUtility.LoadXmlNamespace( theSource );
                XmlNamespaceManager nc = FormUtility.LoadXmlNamespace( theDestination );
                foreach( string path in theXPaths )
                {
                    if( logger.IsDebugEnabled )
                    {
                        logger.Debug("Considering XPath '{0}'.", path);
                    }
                    string xpath2check = path;
                    logger.Info("About to check the node count on the source.");
                    XmlNodeList nl_source = theSource.SelectNodes(xpath2check, nb);
                    // Each "/.." step moves the expression up to the parent of the matched nodes,
                    // and the loop stops once the match is unique or empty. If a path matches
                    // three sibling item nodes, one step leaves their single shared parent.
                    while( nl_source.Count > 1 )
                    {
                        xpath2check += @"/..";
                        nl_source = theSource.SelectNodes(xpath2check, nb);
                    }
                    if( logger.IsDebugEnabled )
                    {
                        logger.Debug("XPath after walking source: {0}", xpath2check);
                    }
                    // The destination walk starts from the path already widened for the source, so
                    // the final node is at least as high as both walks required.
                    XmlNodeList nl_dest = theDestination.SelectNodes( xpath2check, nc );
                    while( nl_dest.Count > 1 )
                    {
                        xpath2check += @"/..";
                        nl_dest = theDestination.SelectNodes(xpath2check, nc);
                    }
                    // A path with no destination match is dropped without being recorded in paths.
                    if( nl_dest.Count > 0 )
                    {
                        // Replaces the "/.."-suffixed expression with a path built from the
                        // matched destination node, so inputs written differently but reaching the
                        // same node share one key.
                        xpath2check = FormUtility.GetXPath(nl_dest[0], false);
                        if( logger.IsDebugEnabled )
                        {
                            logger.Debug("XPath after walking destination -- final XPath: {0}", xpath2check);
                        }
                        logger.Info("About to see if this node was already done.");
                        if( paths[xpath2check] == null )
                        {
                            paths[xpath2check] = true;
                            // The source lookup uses the destination-derived path and may find
                            // nothing. The path is still marked as done, so it is not retried.
                            XmlNode n_source = theSource.SelectSingleNode(xpath2check, nb);
                            if( n_source != null )
                            {
                                logger.Info("Source node was non-null.");
                                XmlNode n_dest = theDestination.SelectSingleNode(xpath2check, nc);
                                if( n_dest != null )
                                {
                                    logger.Info("Destination node was non-null.");
                                    logger.Info("About to import the node.");
                                    // Deep import copies the whole source subtree into the
                                    // destination document's ownership, which ReplaceChild needs
                                    // before the node can be inserted there.
                                    XmlNode n_new = theDestination.ImportNode(n_source, true);
                                    logger.Info("Imported the node.");
                                    logger.Info("About to replace the child.");
                                    n_dest.ParentNode.ReplaceChild(n_new, n_dest);
                                    logger.Info("Replaced the child.");
                                }
                            } // END: if( n_source != null )
                        } // END: If we haven't already considered this XPath
                    } // END: if( nl_dest.Count > 0 )
                } // END: For each XPath
                result = SVUtility.GetString(theDestination);
                if( logger.IsDebugEnabled )
                {
                    logger.Debug("Return: {0}", result);
                }
                trace_logger.Exiting();
            }
            catch( Exception exc )
            {
                // The exception is logged and rethrown, so no partial string is returned; the
                // destination may already hold some replacements.
                logger.Error( "Exception thrown: {0}", exc.ToString() );
                throw exc;
            }
            return result;
        }

        /// <summary>
        /// Returns the shared syncTable field itself, not a copy.
        /// </summary>
        private SynchronizationTable GetSynchronizationTable()
        {
            return syncTable;
        }

        /// <summary>
        /// Adds entry and exit tracing around the FormUtility call and changes nothing else.
        /// </summary>
        public static void ProcessExportedFields(
            Hashtable               theHashtable
          , IForm                   theForm
          , string                  theFormXml
          , string[]                theExcludeFields
          )
        {
            trace_logger.Entering();
            FormUtility.ProcessExportedFields(theHashtable, theForm, theFormXml, theExcludeFields);
            trace_logger.Exiting();
        }

        #endregion // Support methods

        #region WorkflowParticipantInfo controls and associated details

        /// <summary>
        /// Returns null when the current view has no participant controls. The controls come from
        /// the page's form and viewName fields, not from theForm.
        /// </summary>
        private ZenteVex.Model.WorkflowParticipantInfo ProcessWorkflowParticipantControls( 
            SPWeb              theWeb
            , WFContext          context
            , WFProcess          theProcess
            , WFAssignment       theAssignment
            , IForm              theForm
            , Hashtable          theHashtable
            )
        {
            trace_logger.Entering();
            ZenteVex.Model.WorkflowParticipantInfo    theReturn = null;
            // The delegate writes to the captured theReturn, which is read after the elevated call
            // finishes.
            SVCoreUtility.RunWithElevatedPrivileges(
                        delegate()
                        {
                            logger.Info("About to get the form zombie.");
                            FormZombie   zombie = form.GetFormZombie(viewName);
                            logger.Info("Got the form zombie.");
                            logger.Info("About to get the Workflow Participant Controls.");
                            ArrayList   list = zombie.WorkflowParticipantControls;
                            if( list != null
                            &&  list.Count > 0 )
                            {
                                // Only the first control's property table decides which handler
                                // runs for the whole view.
                                Hashtable wpi_props = (Hashtable)list[0];
                                // A Hashtable yields null for a missing key, so the Post5 handler
                                // runs only when "SwimlaneBehavior" is present with a non-null
                                // value.
                                if( wpi_props["SwimlaneBehavior"] != null )
                                {
                                    theReturn = ProcessWorkflowParticipantControlsPost5(theWeb, context, theProcess, theAssignment, theForm, theHashtable);
                                }
                                else
                                {
                                    theReturn = ProcessWorkflowParticipantControlsPre5(theWeb, context, theProcess, theAssignment, theForm, theHashtable);
                                }
                            }
                        } );
            trace_logger.Exiting();
            return theReturn;
        }


        #endregion // WorkflowParticipantInfo controls and associated details

        #endregion // Methods

    }
}
