/*
 * Records call timings as a tree and formats them as text reports. Each node is either a live
 * timer wrapping a PerformanceTimer or a node with a fixed duration, and AddChild links parent and
 * child both ways. GetPerformanceData renders three views of the tree below this node. The first
 * is an indented enumeration with an "Other" row for time not covered by children. The second
 * gives per-name totals of the direct children, and the third gives per-name totals over the whole
 * subtree, longest first.
 */
using System;
using System.Collections;
using System.IO;

namespace ZenteVex.SVCore 
{
	public class SVTimer
	{
		private string methodName;
		private PerformanceTimer performanceTimer;
		private SVTimer parent;
		private ArrayList children;
		private double duration;

		/// <summary>
		/// Fixed-duration node: no PerformanceTimer is created, so DurationSeconds returns
		/// theDuration.
		/// </summary>
		public SVTimer(string theMethodName, double theDuration)
		{
			this.methodName = theMethodName;
			this.duration = theDuration;

			this.children = new ArrayList();
		}

		public SVTimer(string theMethodName)
		{
			this.methodName = theMethodName;
			this.performanceTimer = new PerformanceTimer();

			this.children = new ArrayList();
		}

		public void Start()
		{
			performanceTimer.Start();
		}

		public void Stop()
		{
			performanceTimer.Stop();
		}

		public void AddChild(SVTimer theChild)
		{
			children.Add(theChild);
			theChild.Parent = this;
		}

		public SVTimer Parent
		{
			get
			{
				return parent;
			}
			set
			{
				parent = value;
			}
		}

		/// <summary>
		/// Returns a copy, so adding to or removing from it leaves this node's children unchanged.
		/// </summary>
		public IList Children
		{
			get
			{
				ArrayList result = new ArrayList();
				result.AddRange(children);
				return result;
			}
		}
		public string MethodName
		{
			get
			{
				return methodName;
			}
		}

		public double DurationSeconds
		{
			get
			{
				if (performanceTimer != null)
				{
					return performanceTimer.DurationSeconds;
				}
				return duration;
			}
		}

		/// <summary>
		/// Walks the subtree depth first and groups every node, this one included, under its
		/// MethodName.
		/// </summary>
		private void ProcessTimerForCumulativeData(Hashtable theHash)
		{
			ArrayList a;
			a = (ArrayList)	theHash[MethodName];
			if (a == null)
			{
				a = new ArrayList();
				theHash[MethodName] = a;
			}
			a.Add(this);

			foreach (SVTimer child in children)
			{
				child.ProcessTimerForCumulativeData(theHash);
			}
		}

		/// <summary>
		/// Returns true if theTimer is indirectly a child of another SVTimer that has the same
		/// MethodName as theTimer.  This happens when there are nested Timers with the same name in
		/// the context.
		/// </summary>
		/// <param name="theTimer"></param>
		/// <returns></returns>
		private bool IsNested(SVTimer theTimer)
		{
			bool result = false;
			string methodName = theTimer.MethodName;

			for (SVTimer t = theTimer.Parent; t != null; t = t.Parent)
			{
				if (t.MethodName == methodName)
				{
					result = true;
					break;
				}
			}

			return result;
		}

		/// <summary>
		/// Nested timers are skipped so that recursion is not counted twice. For A(3s) containing
		/// B(1s) containing A(0.5s), A totals 3 with 1 call and B totals 1. Rows are sorted
		/// ascending by duration and then reversed, which puts the longest first.
		/// </summary>
		public string GetCumulativeSummaryData()
		{
			Hashtable nameCounterHash = new Hashtable();
			ProcessTimerForCumulativeData(nameCounterHash);

			ArrayList summaries = new ArrayList();
			foreach (string methodName in nameCounterHash.Keys)
			{
				double duration = 0;
				// Calculate the total amout of time this method was called for the entire context.
				ArrayList methodList = (ArrayList)nameCounterHash[methodName];
				int counter = 0;
				foreach (SVTimer timer in methodList)
				{
					// Note: We don't include any durations from SVTimers that are nested.
					// Nested SVTimers means that the timer is a child that has a parent that has the
					// same MethodName as theTimer.
					if (IsNested(timer) == false)
					{
						duration += timer.DurationSeconds;
						counter++;
					}
				}
				summaries.Add(new string[] { methodName, duration.ToString(), counter.ToString() });
			}
			summaries.Sort(new SummaryComparer());
			summaries.Reverse();
			StringWriter writer = new StringWriter();
			for (int i = 0; i < summaries.Count; i++)
			{
				string[] summary = (string[])summaries[i];

				writer.Write(summary[0] + ": "
					+ summary[1] + " (called " 
					+ summary[2] + " times)");
				writer.WriteLine("");
			}

			writer.Close();
			return writer.ToString();
		}

		/// <summary>
		/// Totals only the direct children by name, so two calls to B taking 0.2s and 0.3s become
		/// one row "B: 0.5". Rows are listed shortest first, and only the heading line is indented
		/// by theLevel.
		/// </summary>
		public string GetSummaryData(int theLevel)
		{
			StringWriter writer = new StringWriter();
			for (int i = 0; i < theLevel; i++)
			{
				writer.Write("  ");
			}
			writer.Write(methodName + ": " + DurationSeconds);
			writer.WriteLine("");

			Hashtable summary = new Hashtable();
			for (int i = 0; i < children.Count; i++)
			{
				SVTimer child = (SVTimer)children[i];
				double duration = 0;
				object tmp = summary[child.MethodName];
				if (tmp == null)
				{
					summary[child.MethodName] = 0;
				}
				else
				{
					// The first time a name appears, a placeholder is stored and duration stays 0.
					// On later appearances the stored running double is added to.
					duration = (double)tmp;
				}
				duration += child.DurationSeconds;
				summary[child.MethodName] = duration;
			}

			ArrayList summaries = new ArrayList();
			foreach (string methodName in summary.Keys)
			{
				summaries.Add(new string[] { methodName, summary[methodName].ToString() });
			}
			summaries.Sort(new SummaryComparer());
			for (int i = 0; i < summaries.Count; i++)
			{
				string[] s = (string[])summaries[i];

				writer.Write(s[0] + ": "
					+ s[1]);
				writer.WriteLine("");
			}

			writer.Close();
			return writer.ToString();
		}

		/// <summary>
		/// The "Other" child is appended only for this pass and removed afterwards, so repeated
		/// calls do not pile up extra rows. For a 2.0s node whose children take 0.5s and 0.7s,
		/// Other shows 0.8s.
		/// </summary>
		public string GetEnumerationData(int theLevel)
		{
			StringWriter writer = new StringWriter();
			for (int i = 0; i < theLevel; i++)
			{
				writer.Write("  ");
			}
			writer.Write(methodName + ": " + DurationSeconds);
			writer.WriteLine("");
			if (children.Count > 0)
			{
				double duration = 0;
				for (int i = 0; i < children.Count; i++)
				{
					SVTimer child = (SVTimer)children[i];
					duration += child.DurationSeconds;
				}
				// Add a virtual "Other" method to track all the unaccounted for timing
				children.Add(new SVTimer("Other", DurationSeconds - duration));
				for (int i = 0; i < children.Count; i++)
				{
					SVTimer child = (SVTimer)children[i];
					writer.Write(child.GetEnumerationData(theLevel + 1));
				}
				children.RemoveAt(children.Count - 1);
			}
			writer.Close();
			return writer.ToString();
		}

		public string GetPerformanceData()
		{
			StringWriter writer = new StringWriter();

			writer.WriteLine("Timing Enumeration:");
			writer.WriteLine(GetEnumerationData(0));

			writer.WriteLine("Level 1 Timing Summaries:");
			writer.WriteLine(GetSummaryData(0));

			writer.WriteLine("Cumulative Timing Summaries:");
			writer.WriteLine(GetCumulativeSummaryData());

			writer.Close();
			return writer.ToString();
		}
	}
}
