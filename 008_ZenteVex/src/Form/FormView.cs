/*
 * Describes one form view by file, view name, CSS file and caption. It holds two XML documents
 * read from variants of that file, each chosen through FormUtility.GetViewFilename with 3 or 6.
 * Each document loads from disk on its first read and is saved as soon as it is assigned; Update
 * reloads both.
 */
using System;
using System.Xml;

using Microsoft.SharePoint;

using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

using Talberen.Solution;

namespace ZenteVex.Form
{
	public class FormView
	{
		private string filename;
		private string viewname;
		private string cssFilename;
		private string caption;

		// Lazy load this.
		private XmlDocument document = null;
		/// <summary>
		/// Cached separately from document, so each variant loads only when its own property is
		/// read.
		/// </summary>
		private XmlDocument document6 = null;

		
		public FormView(string theFilename, string theViewname, string theCssFilename, string strCaption)
		{
			filename = theFilename;
			viewname = theViewname;
			cssFilename = theCssFilename;
			caption = strCaption;
		}
		
		public string ToString()
		{
			return "File Name: " + filename + ", View Name: " + viewname + ", CSS File Name: " + cssFilename;
		}

		/// <summary>
		/// Replaces both cached documents even if they were never loaded. Changes made to the
		/// previous objects without going through a setter are dropped.
		/// </summary>
		public void Update()
		{
			// Reload the Docs from disk.
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(SVUtility.ReadFile(FormUtility.GetViewFilename(3, filename)));
			document = doc;

			doc = new XmlDocument();
			doc.LoadXml(SVUtility.ReadFile(FormUtility.GetViewFilename(6, filename)));
			document6 = doc;
		}

		public string Filename
		{
			get
			{
				return filename;
			}
		}

		public string CssFilename
		{
			get
			{
				return cssFilename;
			}
		}

		public string Caption
		{
			get
			{
				return caption;
			}
		}

		public string Viewname
		{
			get
			{
				return viewname;
			}
			set
			{
				viewname = value;
			}
		}

		public XmlDocument Document
		{
			get
			{
				if (document == null)
				{
					XmlDocument doc = new XmlDocument();
					doc.LoadXml(SVUtility.ReadFile(FormUtility.GetViewFilename(3, filename)));
					document = doc;
				}

				return document;
			}
			set
			{
				document = value;
				// The assigned document becomes the cache and overwrites the variant-3 file at
				// once.
				document.Save(FormUtility.GetViewFilename(3, filename));
			}
		}

		public XmlDocument Document6
		{
			get
			{
				if (document6 == null)
				{
					XmlDocument doc = new XmlDocument();
					doc.LoadXml(SVUtility.ReadFile(FormUtility.GetViewFilename(6, filename)));
					document6 = doc;
				}

				return document6;
			}
			set
			{
				document6 = value;
				document6.Save(FormUtility.GetViewFilename(6, filename));
			}
		}
	}
}
