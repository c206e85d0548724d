/*
 * Adds publishing helpers on top of OperationCommon. They turn a site address into the workflow
 * web service URL, load find-and-replace pairs from an XML file, and apply those pairs to text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using ZenteVex.SVCore;
using System.Collections;

namespace ZenteVex.Admin.Operation
{
	public class OperationPublishCommon : OperationCommon
	{
		protected string ServicesUrl(string source)
		{
			StringBuilder aBuffer = new StringBuilder(source);
			string webServices = "/_vti_bin/WFServices.asmx";
			if (!source.StartsWith("http://") && !source.StartsWith("https://"))
			{
				aBuffer.Insert(0, "http://");
			}
			if (!source.EndsWith(webServices))
			{
				if (source.EndsWith("/"))
				{
					aBuffer.Remove(aBuffer.Length - 1, 1);
				}
				aBuffer.Append(webServices);
			}

			return aBuffer.ToString();
		}

		protected Hashtable GetReplacementValues(string theFilename)
		{
			Hashtable replacements = new Hashtable();

			XmlDocument doc = new XmlDocument();
			// With no resolver, external references in the file are not resolved.
			doc.XmlResolver = null;
			doc.Load(theFilename);

			XmlNodeList searchAndReplaces = doc.SelectNodes("/Replacements/Replacement");
			if (searchAndReplaces != null)
			{
				foreach (XmlNode node in searchAndReplaces)
				{
					XmlNode theFind = node.SelectSingleNode("Find");
					XmlNode theReplace = node.SelectSingleNode("Replace");
					// Entries missing Find or Replace are skipped, and a repeated Find keeps its
					// last value.
					if (theFind != null && theReplace != null)
					{
						string find = theFind.InnerText;
						string replace = theReplace.InnerText;

						replacements[find] = replace;
					}
				}
			}

			return replacements;

		}

		protected string ReplaceStrings(string theContents, Hashtable theReplacements)
		{
			// Pairs are applied one after another in Hashtable order, which is unspecified, so
			// overlapping find strings can give results that depend on that order.
			foreach (string theFind in theReplacements.Keys)
			{
				theContents = theContents.Replace(theFind, (string)theReplacements[theFind]);
			}
			return theContents;
		}
	}
}
