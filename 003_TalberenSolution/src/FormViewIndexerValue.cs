/*
 * Pairs a form view indexer with the string value chosen for it, and derives the text shown for
 * that value. Only when the indexer equals the locale constant is the value treated as a locale
 * code and turned into display text by the utility; any other indexer shows its value unchanged.
 */
using System;

namespace Talberen.Solution
{
	public class FormViewIndexerValue
	{
		private FormViewIndexer indexer;
		private string valueString;

		public FormViewIndexerValue()
		{
		}

		public FormViewIndexerValue(FormViewIndexer theIndexer, string theValueString)
		{
			indexer = theIndexer;

			valueString = theValueString;
		}

		public FormViewIndexer Indexer
		{
			get
			{
				return indexer;
			}
			set
			{
				indexer = value;
			}
		}

		public string ValueString
		{
			get
			{
				return valueString;
			}
			set
			{
				valueString = value;
			}
		}

		public string DisplayString
		{
			get
			{
				if (Indexer.Equals(SolutionConstants.FORM_VIEW_INDEXER_LOCALE))
				{
					return SolutionUtility.GetLocaleDisplayTextFromCode(valueString);
				}
				else
				{
					return valueString;
				}
			}
		}
	}
}
