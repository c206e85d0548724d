/*
 * Builds and reads form XML and display markup for a form implementation. GetFormXml merges
 * incoming XML into a template file read from disk, and CopyXmlDocument swaps top-level nodes
 * between documents. GetFormName and GetFormDescription read single values through XPaths
 * configured on a view's first form name control, and GetAttachmentXml fetches attachment XML from
 * the list item, or from a remote loader if that fails. GetMarkup renders markup through
 * InternalGetMarkup once and, depending on configuration, a second time whose XSL is embedded as a
 * hidden field. ClearForm walks every view and blanks the nodes its controls point at.
 */
using System;
using System.Xml;
using System.Xml.Xsl;
using System.Collections;
using System.IO;
using System.Security.Principal;
using System.Security.Policy;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;
using RaltaFen.SQL;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Core;
using ZenteVex.SVCore;
using Thinktecture.Tools.Web.Services.DynamicProxy;
using System.Diagnostics;


namespace ZenteVex.Form
{
	public partial class FormDefaultImpl : IForm
	{
        /// <summary>
        /// Copies each top-level node named in the prototype from the source document
        /// into the destination document, replacing the existing node there.
        /// </summary>
        /// <param name="thePrototype"></param>
        /// <param name="theXmlDocumentSource"></param>
        /// <param name="theXmlDocumentDestination"></param>
        private void CopyXmlDocument(XmlDocument thePrototype, XmlDocument theXmlDocumentSource,
                XmlDocument theXmlDocumentDestination)
        {
            // Only the prototype's root children drive the copy; its own content is never copied,
            // it just supplies the element names to look for.
            XmlNode n1 = thePrototype.DocumentElement;
            // Source and destination each get their own namespace manager, so a prefixed name like
            // my:Field resolves against the prefixes declared in that document.
            XmlNamespaceManager nm = FormUtility.LoadXmlNamespace(theXmlDocumentDestination);
            XmlNamespaceManager nmS = FormUtility.LoadXmlNamespace(theXmlDocumentSource);
            for (int i = 0; i < n1.ChildNodes.Count; i++)
            {
                XmlNode n2 = n1.ChildNodes[i];
                // Name is the qualified name, so a root my:myFields with child my:Section yields
                // "/my:myFields/my:Section". With repeated sibling names, SelectSingleNode returns
                // the first match each time, so only the first occurrence is replaced.
                string xpath = "/" + n1.Name + "/" + n2.Name;
                n2 = theXmlDocumentSource.SelectSingleNode(xpath, nmS);
                if (n2 != null)
                {
                    XmlNode n3 = theXmlDocumentDestination.SelectSingleNode(xpath, nm);
                    // The node is replaced only when it exists in both source and destination;
                    // nothing is added to the destination for names it lacks.
                    if (n3 != null)
                    {
                        // The source node belongs to another XmlDocument, so it must be
                        // deep-imported before ReplaceChild will accept it in the destination.
                        XmlNode n4 = theXmlDocumentDestination.ImportNode(n2, true);
                        n3.ParentNode.ReplaceChild(n4, n3);
                    }
                }
            }
        }

		/// <summary>
		/// Gets the form Xml by merging the new Xml into the form template.
		/// </summary>
		/// <param name="theNewXml"></param>
		public string GetFormXml(string theNewXml)
		{
			string formXml = "";
            // The template file is read under elevated privileges; formXml is captured by the
            // delegate, so the read must finish inside it before parsing below.
            SVCoreUtility.RunWithElevatedPrivileges(
                delegate() {
                    StreamReader sr = File.OpenText(directory + templateFile);
                    formXml = sr.ReadToEnd();
                    sr.Close();
                }
            );
            XmlDocument xmlDocumentBase1 = new XmlDocument();
            xmlDocumentBase1.LoadXml(formXml);
            // This is the same object as xmlDocumentBase1, not a copy, so the template acts as
            // both prototype and destination and is modified in place.
            XmlDocument xmlDocumentBase2 = xmlDocumentBase1;

            XmlDocument xmlDocumentAdd = new XmlDocument();
            xmlDocumentAdd.LoadXml(theNewXml);
            // Each top-level section of the template that also appears in theNewXml is replaced by
            // the incoming version; template sections missing from theNewXml keep their template
            // content.
            CopyXmlDocument(xmlDocumentBase1, xmlDocumentAdd, xmlDocumentBase2);

            return SharePoint.Impl.SVUtility.GetString(xmlDocumentBase1);
		}
		
		/// <summary>
		/// Gets the XML containing all reference ids of attachments for the list item.
		/// Does some validation and may update the attachment xml to the latest version.
		/// </summary>
		/// <param name="theReferenceId">Reference ID of the list item that contains the attachments.</param>
		/// <param name="theWebUrl">Web URL of the Web that contains the list item.</param>
		/// <returns>A string containing the attachment reference ids.</returns>
		public string GetAttachmentXml(string theReferenceId, string theWebUrl)
		{
            trace_logger.Entering();
			
			string lRetXml = null;
			
			// The whole lookup runs elevated, and the using block disposes the site and web pair
			// even when the fallback path runs.
			SVCoreUtility.RunWithElevatedPrivileges(delegate() {
			using (ZenteVex.SVCore.SiteWebPair sw = SVCoreUtility.GetSiteWebPair(theWebUrl)) {
			SPWeb lWeb = sw.Web;
			
			try
			{
				SPListItem lListItem =
					SharePoint.Impl.SVUtility.GetListItem(theReferenceId, lWeb);
				
				// Local path: the list item is resolved from the reference id in this web, and its
				// stored attachment XML is validated.
				lRetXml = SVCoreUtility.GetValidatedAttachmentXML(lListItem);
			}
			catch (Exception e)
			{
				// Any failure on the local path, including a missing item, falls through to the
				// remote loader instead of propagating.
				logger.Warn("Exception thrown (continuing with remote): {0}", e.ToString());
				
					using(RemoteInterfaceFactory factory = new RemoteInterfaceFactory())
    			{
				ArrayList lReferenceIds = new ArrayList();
				lReferenceIds.Add(theReferenceId);
				
				// Asks the remote loader for the AttachmentXml field of this one reference id,
				// identified by the web's site and web GUIDs.
				object[] lReturn =
				    factory.Loader.GetFieldValues(
				        lReferenceIds, lWeb.Site.ID, lWeb.ID, "AttachmentXml");
				
				if (lReturn != null && lReturn.Length > 0)
				{
					// The row is taken from index 1 of the returned array and the XML from index 1
					// of that row; a null or empty value leaves lRetXml unset.
					object[] lRow = (object[])lReturn[1];
					if (lRow[1] != null && ((string)lRow[1]).Length > 0) {
						lRetXml = (string)lRow[1];
						lRetXml = FormUtility.GetValidatedAttachmentXML(
							lWeb, theReferenceId, lRetXml);
					}
				}
			}
			}
			}
			
			});
			
			// Callers always receive a parseable document: null or empty results from either path
			// become an empty Attachments element.
			if (lRetXml == null || lRetXml.Length == 0)
			{
				lRetXml = "<?xml version=\"1.0\"?><Attachments></Attachments>";
			}
            
            trace_logger.Exiting();
			return lRetXml;
		}
		
		/// <summary>
		/// Gets the description of the form from the Xml if the form can be found.
		/// </summary>
		/// <param name="theXml">The XML of the form.</param>
		/// <param name="theViewName">Name of the <see cref="View"/> being viewed.</param>
		/// <returns>The description of the form.</returns>
		public string GetFormDescription(string theXml, string theViewName)
		{
			string ret = null;
			
			FormZombie lFormZombie = GetFormZombie(theViewName);
			
			// Only the first form name control of the view is consulted; with none, or with an
			// empty FieldDescription XPath, the method returns null without parsing theXml.
			if (lFormZombie.FormNameControls.Count > 0) {
				Hashtable lFormNameControl = (Hashtable)lFormZombie.FormNameControls[0];
				
				string lFieldDescriptionXPath = (string)lFormNameControl["FieldDescription"];
				if (lFieldDescriptionXPath != null && lFieldDescriptionXPath.Length > 0) {
					XmlDocument lXmlDoc = new XmlDocument();
					// LoadXml throws on malformed input, and that exception is not caught here.
					lXmlDoc.LoadXml(theXml);
					XmlNamespaceManager lNm = FormUtility.LoadXmlNamespace(lXmlDoc);
					
					XmlNode lChildNode = lXmlDoc.SelectSingleNode(
						lFieldDescriptionXPath, lNm);
					if (lChildNode != null) {
						// InnerText concatenates all descendant text, so an XPath pointing at a
						// group element returns its children's text run together.
						ret = lChildNode.InnerText;
					}
				}
			}
			
			return ret;
		}
		
		/// <summary>
		/// Gets the name of the form from the Xml if the form can be found.
		/// </summary>
		/// <param name="theXml">The XML containing the form.</param>
		/// <param name="theViewName">Name of the <see cref="View"/> being viewed.</param>
		/// <returns>The name of the form.</returns>
		public string GetFormName(string theXml, string theViewName)
		{
            trace_logger.Entering();
			string ret = null;
            
            FormZombie lFormZombie = GetFormZombie(theViewName);
			
			// Same lookup rule as GetFormDescription but with the FieldName XPath; null is
			// returned when there is no control, no XPath or no matching node.
			if (lFormZombie.FormNameControls.Count > 0) {
                logger.Info("Form Name Controls were found.");
				Hashtable lFormNameControl = (Hashtable)lFormZombie.FormNameControls[0];
				
				string lFieldNameXPath = (string)lFormNameControl["FieldName"];
				if (lFieldNameXPath != null && lFieldNameXPath.Length > 0) {
                    logger.Info("XPath led to a field.");
					XmlDocument lXmlDoc = new XmlDocument();
					lXmlDoc.LoadXml(theXml);
					XmlNamespaceManager lNm = FormUtility.LoadXmlNamespace(lXmlDoc);
					
					XmlNode lChildNode = lXmlDoc.SelectSingleNode(
						lFieldNameXPath, lNm);
					if (lChildNode != null) {
                        logger.Info("Node was retrieved.");
						ret = lChildNode.InnerText;
                        if (logger.IsDebugEnabled) { logger.Debug("Returning Form Name: {0}", ret); }
					}
				}
			}
			
            trace_logger.Exiting();
			return ret;
		}
		
		private ArrayList GetReferencedFields(string thePrefix, string theXsl) {
			Hashtable lFieldNames = new Hashtable();
			// Matches quoted values carrying the prefix; with prefix "my", the text
			// select="my:Amount" captures Amount. thePrefix is inserted as regex text without
			// escaping.
			string pattern = @"\""" + thePrefix + @":([^""]+)\""";
      Regex lRegex = new Regex(pattern);

      for (Match lMatch = lRegex.Match(theXsl); lMatch.Success; lMatch = lMatch.NextMatch())
      {
          Group group = lMatch.Groups[1];
          CaptureCollection captures = group.Captures;
          Capture capture = captures[0];
          // Using the name as a Hashtable key removes duplicates, so a field referenced many times
          // appears once; the order of the returned list follows the Hashtable, not the XSL.
          lFieldNames[capture.ToString()] = 1;
      }

			ArrayList lRet = new ArrayList();
			lRet.AddRange(lFieldNames.Keys);
			return lRet;
		}
		
		/// <summary>
		/// Gets the markup to display a form to the user using the MSXSL COM object to allow client side scripting.
		/// </summary>
		public FormGetMarkupReturn GetMarkup(SVTransactionContext theTransactionContext, string theFormReferenceId, string theReferenceId, string theLibraryName, string theAssignmentId, string theWebUrl, string theViewName, long theParentProcessId, string theFormUpdateType, string theFormMsxmlType, string theInternalDateFormat, bool includeExternalDataSources, bool copyForm, bool resubmit, SVConfigurationContext theConfigurationContext, IKeyValuePairCollection theKeyValuePairs)
		{
            trace_logger.Entering();
            if (logger.IsDebugEnabled) { logger.Debug("Form Reference ID: {0}", theFormReferenceId); }
            if (logger.IsDebugEnabled) { logger.Debug("Reference ID: {0}", theReferenceId); }
            if (logger.IsDebugEnabled) { logger.Debug("Library Name: {0}", theLibraryName); }
            if (logger.IsDebugEnabled) { logger.Debug("Assignment ID: {0}", theAssignmentId); }
            if (logger.IsDebugEnabled) { logger.Debug("Web URL: {0}", theWebUrl); }
            if (logger.IsDebugEnabled) { logger.Debug("View Name: {0}", theViewName); }
            if (logger.IsDebugEnabled) { logger.Debug("Parent Process ID: {0}", theParentProcessId); }
            if (logger.IsDebugEnabled) { logger.Debug("Form Update Type: {0}", theFormUpdateType); }
            if (logger.IsDebugEnabled) { logger.Debug("Form MSXML Type: {0}", theFormMsxmlType); }
            if (logger.IsDebugEnabled) { logger.Debug("Internal Date Format: {0}", theInternalDateFormat); }
            if (logger.IsDebugEnabled) { logger.Debug("Include External Data Sources: {0}", includeExternalDataSources); }
            if (logger.IsDebugEnabled) { logger.Debug("Copy Form: {0}", copyForm); }
            if (logger.IsDebugEnabled) { logger.Debug("Resubmit: {0}", resubmit); }


            // One id shared by both rendering passes, so hidden fields from each pass carry the
            // same prefix; the GUID's dashes become underscores, for example SVForm_1a2b..._9f.
            string lUniqueId = "SVForm_" + Guid.NewGuid().ToString().Replace("-", "_");
            // The first pass always runs with type 3, receives no XML of its own, and its markup
            // is what the caller gets back.
            FormGetMarkupReturn lRet = this.InternalGetMarkup(theTransactionContext, 3, lUniqueId, theFormReferenceId, theReferenceId, theLibraryName, theAssignmentId, theWebUrl, theViewName, theParentProcessId, theFormUpdateType, theFormMsxmlType, theInternalDateFormat, null, includeExternalDataSources, copyForm, resubmit, theConfigurationContext, theKeyValuePairs);

            FormGetMarkupReturn lRet6 = null;
            IConfigurationFactory lConfigurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            IConfiguration lConfiguration = lConfigurationFactory.GetConfiguration(theConfigurationContext);
            FormIdentifier lFormIdentifier = new FormIdentifier(theFormReferenceId); 
            SharePoint.Impl.ReferenceId lReferenceId = new SharePoint.Impl.ReferenceId(theReferenceId);
            // The setting is looked up for the form's site and web and the list of theReferenceId,
            // with "3" as the default; any other value triggers the second pass.
            if (lConfiguration.GetValue("FormMsxmlType", "3", lFormIdentifier.SiteGuid, lFormIdentifier.WebGuid, lReferenceId.GetListGuid()) != "3")
            {
                // The second pass uses type 6 and is given the XML produced by the first pass, so
                // both render the same data.
                lRet6 = this.InternalGetMarkup(theTransactionContext, 6, lUniqueId, theFormReferenceId, theReferenceId, theLibraryName, theAssignmentId, theWebUrl, theViewName, theParentProcessId, theFormUpdateType, theFormMsxmlType, theInternalDateFormat, lRet.Xml, includeExternalDataSources, copyForm, resubmit, theConfigurationContext ,theKeyValuePairs);
            }
            
            string xsl = "";
            if (lRet6 != null)
            {
                // Outside a request there is no HttpContext, so SharePoint's encoder is used
                // instead; either way quotes and angle brackets are escaped so the XSL fits inside
                // a value attribute.
                if (HttpContext.Current != null)
                {
                    xsl = HttpContext.Current.Server.HtmlEncode(lRet6.Xsl);
                }
                else
                {
                    xsl = SPEncode.HtmlEncode(lRet6.Xsl);
                }
                // Finds the first occurrence of _xsl" and then the last < before it, which is the
                // start of that tag. For markup ...<input name="SVForm_x_xsl" ...>, the new _xsl6
                // field is inserted just before that input. If either search fails, the markup is
                // left unchanged.
                int lPos = lRet.Markup.IndexOf("_xsl\"");
                if (lPos != -1)
                {
                    lPos = lRet.Markup.Substring(0, lPos).LastIndexOf("<");
                    if (lPos != -1)
                    {
                        lRet.Markup = lRet.Markup.Substring(0, lPos) + "\r\n<input type=\"hidden\" name=\"" + lUniqueId + "_xsl6\" id=\"" + lUniqueId + "_xsl6\" value=\"" + xsl + "\">" + lRet.Markup.Substring(lPos);
                    }
                }
            }
            
            // Connection-string passwords in the markup are masked before it reaches the debug
            // log.
            if (logger.IsDebugEnabled) { logger.Debug("Return: {0}", SVLogUtility.SearchAndHidePasswords(lRet.Markup, ";Persist Security Info", "Password=", "Password=XXXXXX")); }
            trace_logger.Exiting();
            return lRet;
		}
		
		/// <summary>
		/// Gets the markup to disaply a form to the user using the MSXSL COM object to allow client side scripting.
		/// </summary>
		public FormGetMarkupReturn GetMarkup(string theFormReferenceId, string theReferenceId, string theLibraryName, string theAssignmentId, string theWebUrl, string theViewName, long theParentProcessId, string theFormUpdateType, string theFormMsxmlType, string theInternalDateFormat, bool includeExternalDataSources, bool copyForm, bool resubmit, SVConfigurationContext theConfigurationContext)
		{
            trace_logger.Entering();
			// Convenience overload: no transaction context and no key/value pairs are passed on.
			FormGetMarkupReturn lRet = this.GetMarkup((SVTransactionContext)null, theFormReferenceId, theReferenceId, theLibraryName, theAssignmentId, theWebUrl, theViewName, theParentProcessId, theFormUpdateType, theFormMsxmlType, theInternalDateFormat, includeExternalDataSources, copyForm, resubmit, theConfigurationContext,(IKeyValuePairCollection)null);
            trace_logger.Exiting();
            return lRet;
		}
		
		/// <summary>
		/// Null or empty XPaths and XPaths that match nothing are skipped quietly, so controls with
		/// unset fields need no special handling.
		/// </summary>
		private void ClearNode(XmlDocument theXmlDocument, XmlNamespaceManager nm, string theXPath) {
			if (theXPath != null && theXPath.Length > 0) {
				XmlNode lNode = theXmlDocument.SelectSingleNode(theXPath, nm);
				if (lNode != null) {
					// Setting InnerText to empty removes all child content of the node, not just
					// its text.
					lNode.InnerText = "";
				}
			}
		}
		
		private void ClearForm(XmlDocument theXmlDocument)
		{
			// Every view is visited, so a node referenced by several views is cleared once per
			// view, which has the same effect as clearing it once.
			FormViewCollection lViewCollection = this.GetViewCollection();
			System.Collections.IEnumerator vce = lViewCollection.GetEnumerator();
			while (vce.MoveNext()) {
				FormView lView = (FormView)vce.Current;
				
				FormZombie lFz = this.GetFormZombie(lView.Viewname);
				ClearForm(theXmlDocument, lFz);
			}
		}
		
		/// <summary>
		/// Clears values tied to the form name, assignment and current user controls of one view;
		/// the namespace manager is built once and shared by every ClearNode call.
		/// </summary>
		private void ClearForm(XmlDocument theXmlDocument, FormZombie fz) {
			XmlNamespaceManager nm = FormUtility.LoadXmlNamespace(theXmlDocument);
			
			foreach (Hashtable formNameControl in fz.FormNameControls) {
                ClearNode(theXmlDocument, nm, (string)formNameControl["FieldName"]);
                ClearNode(theXmlDocument, nm, (string)formNameControl["UrlFieldName"]);
                ClearNode(theXmlDocument, nm, (string)formNameControl["FieldDescription"]);
			}
			
			foreach (Hashtable assignmentControl in fz.AssignmentControls) {
                ClearNode(theXmlDocument, nm, (string)assignmentControl["ActorName"]);
                ClearNode(theXmlDocument, nm, (string)assignmentControl["ActorEmail"]);
                ClearNode(theXmlDocument, nm, (string)assignmentControl["Disposition"]);
                ClearNode(theXmlDocument, nm, (string)assignmentControl["ActorComment"]);
                ClearNode(theXmlDocument, nm, (string)assignmentControl["DueDate"]);
                ClearNode(theXmlDocument, nm, (string)assignmentControl["CompletionDate"]);
			}
			
			foreach (Hashtable currentUserControl in fz.CurrentUserControls) {
                ClearNode(theXmlDocument, nm, (string)currentUserControl["UserName"]);
                ClearNode(theXmlDocument, nm, (string)currentUserControl["LoginName"]);
                ClearNode(theXmlDocument, nm, (string)currentUserControl["EMail"]);
                ClearNode(theXmlDocument, nm, (string)currentUserControl["CurrentDate"]);
                ClearNode(theXmlDocument, nm, (string)currentUserControl["UserNameOnly"]);
			}
		}
	}
}
