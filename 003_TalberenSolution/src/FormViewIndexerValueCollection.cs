/*
 * Holds a set of indexer values and derives two strings from it: a hex signature that identifies
 * the combination, and a readable display name. Both work on a copy sorted by indexer Id, so the
 * order in which values were added doesn't change either result.
 */
using System;
using System.Collections;
using System.IO;

namespace Talberen.Solution
{
	/// <summary>
	/// Orders values by their indexer's Id, using the Id type's own CompareTo.
	/// </summary>
	class FormViewIndexerValueComparer : IComparer
	{
		public int Compare(object x, object y)
		{
			return ((FormViewIndexerValue) x).Indexer.Id.CompareTo(((FormViewIndexerValue) y).Indexer.Id);

		}
	}

	public class FormViewIndexerValueCollection
	{
		private ArrayList formViewIndexerValues = new ArrayList();

		public FormViewIndexerValueCollection()
		{
		}

		public FormViewIndexerValueCollection(FormViewIndexerValue[] theIndexerValues)
		{
			foreach (FormViewIndexerValue value in theIndexerValues)
			{
				Add(value);
			}
		}

		public void Add(FormViewIndexerValue theIndexerValue)
		{
			formViewIndexerValues.Add(theIndexerValue);
		}

		public FormViewIndexerCollection GetFormViewIndexers()
		{
			FormViewIndexerCollection theFormViewIndexers = new FormViewIndexerCollection();

			foreach (FormViewIndexerValue theIndexerValue in formViewIndexerValues)
			{
				theFormViewIndexers.Add(theIndexerValue.Indexer);
			}

			return theFormViewIndexers;
		}

		/// <summary>
		/// Returns the live list rather than a copy, so changes made through it change the
		/// signature and display name.
		/// </summary>
		public ArrayList FormViewIndexerValues
		{
			get
			{
				return formViewIndexerValues;
			}
			set
			{
				formViewIndexerValues = value;
			}
		}

		/// <summary>
		/// Writes each value's indexer Id followed by its ValueString with no separator, then turns
		/// that text into hex. For Ids A &lt; B with values "x" and "y", the text is A's Id, "x",
		/// B's Id, "y" whatever the insertion order. A null ValueString adds nothing.
		/// </summary>
		public string GetSignature()
		{
			StringWriter signatureStringWriter = new StringWriter();

			ArrayList sortedFormViewIndexerValues = new ArrayList(formViewIndexerValues);

			sortedFormViewIndexerValues.Sort(new FormViewIndexerValueComparer());

			foreach (FormViewIndexerValue theIndexerValue in sortedFormViewIndexerValues)
			{
				signatureStringWriter.Write(theIndexerValue.Indexer.Id.ToString());

				signatureStringWriter.Write(theIndexerValue.ValueString);
			}

			signatureStringWriter.Close();

			string theSignature = SolutionUtility.GetHexSignature(signatureStringWriter.ToString());

			return theSignature;
		}

		/// <summary>
		/// Returns the first value whose indexer Id matches, scanning in insertion order, or null
		/// when none matches.
		/// </summary>
		public string GetIndexerValue(Guid IndexID)
		{
			string IndexerVal = null;
			ArrayList sortedFormViewIndexerValues = new ArrayList(formViewIndexerValues);
			foreach (FormViewIndexerValue theIndexerValue in sortedFormViewIndexerValues)
			{
				if (theIndexerValue.Indexer.Id.Equals(IndexID))
				{
					IndexerVal = theIndexerValue.ValueString;
					break;
				}
			}
			return IndexerVal;
		}
		/// <summary>
		/// Joins the non-empty display strings with ", " in Id order. "North" and "Red" give
		/// "North, Red, ", and the trailing separator is cut to leave "North, Red". If nothing was
		/// written, the result is "[default]".
		/// </summary>
		public string GetDisplayName()
		{
			string seperator = ", ";

			StringWriter displayStringWriter = new StringWriter();

			ArrayList sortedFormViewIndexerValues = new ArrayList(formViewIndexerValues);

			sortedFormViewIndexerValues.Sort(new FormViewIndexerValueComparer());

			foreach (FormViewIndexerValue theIndexerValue in sortedFormViewIndexerValues)
			{
				if (!String.IsNullOrEmpty(theIndexerValue.DisplayString))
				{
					displayStringWriter.Write(theIndexerValue.DisplayString);
					displayStringWriter.Write(seperator);
				}
			}

			displayStringWriter.Close();

			string theDisplayName = displayStringWriter.ToString();

			if (theDisplayName.Length > seperator.Length)
			{
				theDisplayName = theDisplayName.Substring(0, theDisplayName.Length - seperator.Length);
			}
			else if (theDisplayName.Length.Equals(0))
			{
				theDisplayName = "[default]";
			}

			return theDisplayName;
		}
	}
}
