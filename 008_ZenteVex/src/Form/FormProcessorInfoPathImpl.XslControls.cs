using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using ZenteVex.Core;
using ZenteVex.Form;
using ZenteVex.Plugin;
using ZenteVex.SharePoint;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using StructureMap;

namespace ZenteVex.Form
{
	public partial class FormProcessorInfoPathImpl : IFormProcessor
	{
		#region Private Methods
		///<summary>
		/// Checks whether the specified <see cref="theNode"/> node is part of a repeating section.
		///</summary>
		///<param name="theNode">The node to be checked.</param>
		///<returns><c>true</c> if the specified <see cref="theNode"/> is a part of a repeating section; otherwise <c>false</c>.</returns>
		private bool IsContainedInRepeatingSection(XmlNode theNode)
		{
			// Walks from the node itself up through every ancestor, so a node that is itself a
			// RepeatingTable counts as contained. A null node or a document root with no such
			// ancestor yields false.
			bool retVal = false;
			while (theNode != null)
			{
				//This should never happen for a code generated form:
				//but there are cases with hand-written forms where the 
				//RepeatingTable is inside a RepeatingSection.
				//So we check the parents of the RepeatingColumn as well.
				if (theNode.Attributes != null && theNode.Attributes["xd:xctname"] != null && "RepeatingTable" == theNode.Attributes["xd:xctname"].Value)
				{
					retVal = true;
					break;
				}
				theNode = theNode.ParentNode;
			}
			return retVal;
		}
		/// <summary>
		/// Processes the resulting form view to work around issues with XSLT from InfoPath.
		/// </summary>
		/// <param name="theView">The current form view to be processed.</param>
		private void ProcessXslDatePickerTextBox(FormView theView)
		{
			trace_logger.Entering();
			// Each view exists as two stylesheet files, one per MSXML version, and both are
			// rewritten the same way, 3 first and then 6.
			ProcessXslDatePickerTextBox(3, theView);
			ProcessXslDatePickerTextBox(6, theView);
			trace_logger.Exiting();
		}
		/// <summary>
		/// Processes the resulting form view to work around issues with XSLT from InfoPath.
		/// </summary>
		/// <param name="theMsxmlVersion">The MSXML version to use in processing this form view.</param>
		/// <param name="theView">The current form view to be processed.</param>
		private void ProcessXslDatePickerTextBox(int theMsxmlVersion, FormView theView)
		{
			trace_logger.Entering();
			if (timer_logger.IsDebugEnabled)
			{
				SVTimerManager.Start(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
			}
			XmlDocument xmlView = new XmlDocument();
			// This pass starts from the view file on disk rather than from theView.Document, so it
			// must run before the other passes that work on the in-memory documents.
			xmlView.LoadXml(SVUtility.ReadFile(FormUtility.GetViewFilename(theMsxmlVersion, theView.Filename)));
			XmlNamespaceManager nsMgrView = LoadXmlNamespace(xmlView);
			XmlNodeList dateTimePickerContainers = xmlView.SelectNodes("//*[@xd:xctname='DTPicker_DTText']", nsMgrView);
			foreach (XmlNode theNode in dateTimePickerContainers)
			{
				//Add two sibling nodes, before theNode, with the same namespace
				//as theNode uses for the element tag (input and div).
				XmlElement child1 = xmlView.CreateElement("input");
				child1.SetAttribute("type", "hidden");
				XmlElement child2 = xmlView.CreateElement("input");
				child2.SetAttribute("type", "text");
				string datePickerElementId = null;
				string input = theNode.Attributes["xd:binding"].Value;
				// The braces make an XSLT attribute value template, so the id is filled per row at
				// transform time. For example, a binding of my:date gives
				// "SVID_{my:date/@SVFormElementId}".
				datePickerElementId = "SVID_{" + input + "/@SVFormElementId}";
				child2.SetAttribute("id", datePickerElementId);
				child2.SetAttribute("name", datePickerElementId);
				// Captured before any replacement, because once theNode is swapped out its sibling
				// links are gone.
				XmlNode dateTimeNode = theNode.NextSibling;
				child2.SetAttribute("style", theNode.ParentNode.Attributes["style"].Value);
				CopyTextBoxNode(theNode, child1);
				CopyAttributes(theNode, child2);
				// Removing from the collection being enumerated is only allowed because the loop
				// breaks straight after the removal.
				foreach (XmlAttribute attr in child2.Attributes)
				{
					if (attr.Name == "xd:binding")
					{
						child2.Attributes.Remove(attr);
						break;
					}
				}
				XmlNode xslAttribute = theNode.SelectSingleNode(@"xsl:attribute[@name='style']", nsMgrView);
				if (xslAttribute != null)
				{
					child2.AppendChild(xslAttribute.CloneNode(true));
				}
				// Order matters here. After child1 takes theNode's place, child1.NextSibling is
				// the node captured as dateTimeNode. It is replaced by child2 and then re-appended
				// at the end of the parent. The result is hidden input, text input, ..., date
				// node.
				theNode.ParentNode.ReplaceChild(child1, theNode);
				child1.ParentNode.ReplaceChild(child2, child1.NextSibling);
				child1.ParentNode.AppendChild(dateTimeNode);
			}
			dateTimePickerContainers = xmlView.SelectNodes("//*[@xd:xctname='DTPicker_DTButton']", nsMgrView);
			foreach (XmlNode dateTimePickerContainer in dateTimePickerContainers)
			{
				//just set picture on all buttons
				XmlNode input = dateTimePickerContainer.SelectSingleNode(@"img");
				if (input != null)
				{
					input.Attributes["src"].Value = "/_layouts/images/zentevex_calendar.png";
				}
				//to add attributes below
				if (dateTimePickerContainer.Attributes["onclick"] == null)
				{
					XmlAttribute attribtue1 = xmlView.CreateAttribute("onclick");
					dateTimePickerContainer.Attributes.Append(attribtue1);
				}
				if (dateTimePickerContainer.Attributes["onmousedown"] == null)
				{
					XmlAttribute attribtue1 = xmlView.CreateAttribute("onmousedown");
					dateTimePickerContainer.Attributes.Append(attribtue1);
				}
				//only modify the onclick event if the new input is there
				XmlNode textInput = dateTimePickerContainer.PreviousSibling;
				if (textInput.Name == @"input")
				{
					// this.previousSibling is the text input, so the client script receives the
					// field the picker writes to.
					dateTimePickerContainer.Attributes["onclick"].Value = "javascript:SVFormPopDatePicker(this.previousSibling, event); return false;";
					dateTimePickerContainer.Attributes["onmousedown"].Value = "javascript:SVFormInternalButtonMouseDown(this.previousSibling)";
				}
				//set type to button
				if (dateTimePickerContainer.Attributes["type"] == null)
				{
					XmlAttribute attribtue1 = xmlView.CreateAttribute("type");
					attribtue1.Value = @"button";
					dateTimePickerContainer.Attributes.Append(attribtue1);
				}
			}
			// Stores the document under the slot matching the version that was read, so the two
			// variants never overwrite each other.
			if (theMsxmlVersion == 6)
			{
				theView.Document6 = xmlView;
			}
			else
			{
				theView.Document = xmlView;
			}
			if (timer_logger.IsDebugEnabled)
			{
				SVTimerManager.Stop();
			}
			trace_logger.Exiting();
		}
		/// <summary>
		/// Performs the prcessing needed to adapt to working with images in ZenteVex forms.
		/// </summary>
		/// <param name="theView">The <see cref="FormView"/> to be processed.</param>
		/// <param name="theConfigurationContext">The <see cref="SVConfigurationContext"/> to be used in retrieving certain values from the Settings list.</param>
		/// <param name="thePublicPath">The path to where the form is save on disk.</param>
		private void ProcessXslImages(FormView theView, SVConfigurationContext theConfigurationContext, string thePublicPath)
		{
			trace_logger.Entering();
			ProcessXslImages(3, theView, theConfigurationContext, thePublicPath);
			ProcessXslImages(6, theView, theConfigurationContext, thePublicPath);
			trace_logger.Exiting();
		}
		/// <summary>
		/// Performs the prcessing needed to adapt to working with images in ZenteVex forms.
		/// </summary>
		/// <param name="theMsxmlVersion">The version of the Microsoft XML engine to use in processing this form view.</param>
		/// <param name="theView">The <see cref="FormView"/> to be processed.</param>
		/// <param name="theConfigurationContext">The <see cref="SVConfigurationContext"/> to be used in retrieving certain values from the Settings list.</param>
		/// <param name="thePublicPath">The path to where the form is save on disk.</param>
		private void ProcessXslImages(int theMsxmlVersion, FormView theView, SVConfigurationContext theConfigurationContext, string thePublicPath)
		{
			trace_logger.Entering();
			if (timer_logger.IsDebugEnabled)
			{
				SVTimerManager.Start(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
			}
			IConfigurationFactory factory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
			IConfiguration config = factory.GetConfiguration(theConfigurationContext);
			string tempDirectoryServerRelativeUrl = config.GetValue("TempDirectoryServerRelativeUrl", @"/zentevex");
			string publicTempDirectory = config.GetValue("PublicTempDirectory", @"\Inetpub\wwwroot\zentevex");
			// Collapses repeated backslashes so the setting matches the path as it appears in
			// thePublicPath. For example, "\\Inetpub\\\\wwwroot" becomes "\Inetpub\wwwroot".
			while (publicTempDirectory.IndexOf(@"\\") != -1)
			{
				publicTempDirectory = publicTempDirectory.Replace(@"\\", @"\");
			}
			// Guarantees exactly one slash between the URL root and the sub path built below.
			if (!tempDirectoryServerRelativeUrl.EndsWith(@"/"))
			{
				tempDirectoryServerRelativeUrl += "/";
			}
			int index;
			XmlDocument xmlView = null;
			if (theMsxmlVersion == 6)
			{
				xmlView = theView.Document6;
			}
			else
			{
				xmlView = theView.Document;
			}
			XmlNodeList nodeListImage = xmlView.SelectNodes(@"//img");
			foreach (XmlNode node in nodeListImage)
			{
				XmlAttribute attribute = node.Attributes[@"src"];
				// Only a bare file name is rewritten. A src that already contains a slash is left
				// as it is, which also keeps the calendar icon set above unchanged.
				if (attribute != null && attribute.Value != null && attribute.Value.IndexOf("/") == -1)
				{
					// Worked example: thePublicPath "C:\Inetpub\wwwroot\zentevex\abc\" with the
					// default settings is found at index 2. That leaves "\abc\", which is trimmed
					// to "abc", so "pic.png" becomes "/zentevex/abc/pic.png".
					var subPublicPath = thePublicPath;
					index = subPublicPath.IndexOf(publicTempDirectory);
					if (index != -1)
					{
						subPublicPath = subPublicPath.Substring(index + publicTempDirectory.Length);
					}
					else
					{
						subPublicPath = subPublicPath.Substring(publicTempDirectory.Length);
					}
					while (subPublicPath.EndsWith("\\") || subPublicPath.EndsWith("/"))
					{
						subPublicPath = subPublicPath.Substring(0, subPublicPath.Length - 1);
					}
					while (subPublicPath.StartsWith("\\") || subPublicPath.StartsWith("/"))
					{
						subPublicPath = subPublicPath.Substring(1);
					}
					attribute.Value = tempDirectoryServerRelativeUrl + subPublicPath + "/" + attribute.Value;
					// Any backslash left in the path is turned into a URL separator.
					attribute.Value = attribute.Value.Replace(@"\", "/");
				}
			}
			if (theMsxmlVersion == 6)
			{
				theView.Document6 = xmlView;
			}
			else
			{
				theView.Document = xmlView;
			}
			// The string pass below reads the view file, not xmlView, and Update is called before
			// it.
			theView.Update();


			//adding a placeholder image & onclick to linked pictures in a separate loop to avoid influence on previous loop 
			bool wasChanged = false;
			{
				var sOutput = SVUtility.ReadFile(FormUtility.GetViewFilename(theMsxmlVersion, theView.Filename));
				index = 0;
				int pos = 0;
				// Each match of a linked picture is expanded in place. pos moves to the src
				// attribute's position so the next search begins after the current picture.
				while ((index = sOutput.IndexOf(@"class=""xdLinkedPicture", pos)) != -1)
				{
					string s = @"name=""src"">";
					int index2 = sOutput.IndexOf(s, index);
					if (index2 != -1)
					{
						// The prefix runs up to and including name="src">. The original content up
						// to the end of the select tag is then replaced by a choose that shows the
						// stored value, or a placeholder image when the value is empty.
						string sOutputPrefix = sOutput.Substring(0, index2 + s.Length);
						s = @"select=""";
						int index3 = sOutput.IndexOf(s, sOutputPrefix.Length);
						if (index3 != -1)
						{
							int index4 = sOutput.IndexOf(@"""", index3 + s.Length);
							// selectValue is the raw XPath between the quotes of the first select
							// after the src attribute. It is reused verbatim in both generated
							// tests.
							string selectValue = sOutput.Substring(index3 + s.Length, index4 - (index3 + s.Length));
							int index5 = sOutput.IndexOf(@">", index4);
							sOutputPrefix += @"<xsl:choose>" +
								@"<xsl:when test=""string-length(" + selectValue + @") &gt; 0"">" +
								@"<xsl:value-of select=""" + selectValue + @"""/>" +
								@"</xsl:when>" +
								@"<xsl:otherwise>" +
								@"<xsl:text>/_layouts/images/zentevex_insert_picture.png</xsl:text>" +
								@"</xsl:otherwise>" +
								@"</xsl:choose>";
							sOutputPrefix += sOutput.Substring(index5 + 1);
							// Searches from the picture's start in the rebuilt text, so the
							// closing tag found belongs to this picture.
							int index6 = sOutputPrefix.IndexOf(@"</img>", index);
							if (index6 != -1)
							{
								// The onclick is added only while the picture is empty, letting
								// the user pick a file for that field.
								sOutputPrefix = sOutputPrefix.Substring(0, index6) +
									@"<xsl:if test=""string-length(" + selectValue + @") = 0"">" +
									@"<xsl:attribute name=""onclick"">" +
									@"<xsl:text>javascript:SVUpdateLinkedImageName('//" + selectValue + @"')</xsl:text>" +
									@"</xsl:attribute>" +
									@"</xsl:if>" +
									sOutputPrefix.Substring(index6);
							}
							sOutput = sOutputPrefix;
							wasChanged = true;
						}
					}
					pos = index2;
				}
				if (wasChanged)
				{
					// The file is written only when at least one picture was rewritten.
					SVUtility.WriteFile(FormUtility.GetViewFilename(theMsxmlVersion, theView.Filename), sOutput);
					theView.Update();
				}
			}
			if (timer_logger.IsDebugEnabled)
			{
				SVTimerManager.Stop();
			}
			trace_logger.Exiting();
		}
		/// <summary>
		/// Processes the resulting form view to work around issues with XSLT from InfoPath.
		/// </summary>
		/// <param name="theView">The current form view to be processed.</param>
		private void ProcessXslExpressionBox(FormView theView)
		{
			trace_logger.Entering();
			ProcessXslExpressionBox(3, theView);
			ProcessXslExpressionBox(6, theView);
			trace_logger.Exiting();
		}
		/// <summary>
		/// Processes the resulting form view to work around issues with XSLT from InfoPath.
		/// </summary>
		/// <param name="theMsxmlVersion">The MSXML version to use in processing this form view.</param>
		/// <param name="theView">The current form view to be processed.</param>
		private void ProcessXslExpressionBox(int theMsxmlVersion, FormView theView)
		{
			trace_logger.Entering();
			if (timer_logger.IsDebugEnabled)
			{
				SVTimerManager.Start(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
			}
			if (logger.IsDebugEnabled)
			{
				try
				{
					logger.Debug("MXSML Version: {0}", theMsxmlVersion);
					logger.Debug("Form View Name: {0}", theView.Viewname);
					logger.Debug("Form View File Name: {0}", theView.Filename);
				}
				catch (System.Exception) { }
			}
			XmlDocument sampleData = null;
			XmlNamespaceManager nsMgrData = null;
			XmlDocument xmlView = null;
			if (theMsxmlVersion == 6)
			{
				xmlView = theView.Document6;
			}
			else
			{
				xmlView = theView.Document;
			}
			if (logger.IsDebugEnabled)
			{
				try
				{
					logger.Debug("XML Document: {0}", SVUtility.GetString(xmlView));
				}
				catch (System.Exception) { }
			}
			XmlNamespaceManager nsMgrView = LoadXmlNamespace(xmlView);
			logger.Info("About to select the node list.");
			XmlNodeList expressionContainers = xmlView.SelectNodes("//*[@xd:xctname='ExpressionBox']", nsMgrView);
			logger.Info("Selected the node list.");
			foreach (XmlNode expressionContainer in expressionContainers)
			{
				foreach (XmlNode expressionContent in expressionContainer.ChildNodes)
				{
					bool isSuccess = false;
					var select = "";
					// Children that are not a value-of keep select empty and are replaced by an
					// empty xsl:text.
					if (expressionContent.Name.Equals(@"xsl:value-of") && expressionContent.Attributes["select"] != null)
					{
						logger.Info("found value-of.");
						select = expressionContent.Attributes["select"].Value;
						if (logger.IsDebugEnabled)
						{
							logger.Debug("the select: {0}", select);
						}
						XmlNode dataContent = null;
						// The sample data is loaded at most once per call, and only when an
						// expression box needs it.
						if (sampleData == null)
						{
							logger.Info("loading sample data.");
							sampleData = new XmlDocument();
							if (logger.IsDebugEnabled)
							{
								logger.Debug("sample data file: {0}", directory + sampleDataFile);
							}
							sampleData.Load(directory + sampleDataFile);
							nsMgrData = LoadXmlNamespace(sampleData);
							logger.Info("sample data loaded");
						}
						try
						{
							logger.Info("testing raw xpath.");
							// An XPath is kept if it finds a node in the sample data either as
							// written or prefixed with "//". Exceptions from invalid expressions
							// count as not found.
							dataContent = sampleData.SelectSingleNode(select, nsMgrData);
							isSuccess = (dataContent != null);
						}
						catch { }
						if (!isSuccess)
						{
							try
							{
								logger.Info("testing //xpath.");
								dataContent = sampleData.SelectSingleNode("//" + select, nsMgrData);
								isSuccess = (dataContent != null);
							}
							catch { }
						}
					}
					if (isSuccess)
					{
						logger.Info("valid xpath found, no changes.");
					}
					else
					{
						// An expression that matches nothing in the sample data is kept as literal
						// text, so the stylesheet no longer evaluates it.
						logger.Info("not a valid xpath, converting to xsl:text.");
						XmlElement textElement = xmlView.CreateElement(@"xsl:text", @"http://www.w3.org/1999/XSL/Transform");
						textElement.InnerText = select;
						expressionContainer.ReplaceChild(textElement, expressionContent);
					}
				}
			}
			if (theMsxmlVersion == 6)
			{
				theView.Document6 = xmlView;
			}
			else
			{
				theView.Document = xmlView;
			}
			if (logger.IsDebugEnabled)
			{
				logger.Debug("XSL After: {0}", SVUtility.GetString(xmlView, true));
			}
			if (timer_logger.IsDebugEnabled)
			{
				SVTimerManager.Stop();
			}
			trace_logger.Exiting();
		}
		/// <summary>
		/// Processes the resulting form view to work around issues with XSLT from InfoPath.
		/// </summary>
		/// <param name="theView"></param>
		/// <param name="theManifest">The XSF manifest file.</param>
		private void ProcessXslTextBox(FormView theView, XmlDocument theManifest)
		{
			trace_logger.Entering();
			ProcessXslTextBox(3, theView, theManifest);
			ProcessXslTextBox(6, theView, theManifest);
			trace_logger.Exiting();
		}
		/// <summary>
		/// Processes the resulting form view to work around issues with XSLT from InfoPath.
		/// </summary>
		/// <param name="theMsxmlVersion">The MSXML version to use in processing this form view.</param>
		/// <param name="theView"></param>
		/// <param name="theManifest">The XSF manifest file.</param>
		private void ProcessXslTextBox(int theMsxmlVersion, FormView theView, XmlDocument theManifest)
		{
			trace_logger.Entering();
			if (timer_logger.IsDebugEnabled)
			{
				SVTimerManager.Start(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
			}
			if (logger.IsDebugEnabled)
			{
				try
				{
					logger.Debug("MXSML Version: {0}", theMsxmlVersion);
					logger.Debug("Form View Name: {0}", theView.Viewname);
					logger.Debug("Form View File Name: {0}", theView.Filename);
					logger.Debug("Manifest: {0}", SVUtility.GetString(theManifest));
				}
				catch (System.Exception) { }
			}
			XmlDocument xmlView = null;
			if (theMsxmlVersion == 6)
			{
				xmlView = theView.Document6;
			}
			else
			{
				xmlView = theView.Document;
			}
			if (logger.IsDebugEnabled)
			{
				try
				{
					logger.Debug("XML Document: {0}", SVUtility.GetString(xmlView));
				}
				catch (System.Exception) { }
			}
			XmlNamespaceManager nsMgrView = LoadXmlNamespace(xmlView);
			logger.Info("About to select the node list.");
			// Rich text boxes are picked up only when they are editable.
			XmlNodeList textBoxes = xmlView.SelectNodes("//*[@xd:xctname='PlainText' or (@xd:xctname='RichText' and @contentEditable = 'true')]", nsMgrView);
			logger.Info("Selected the node list.");
			bool isMulitline = false;
			bool isReadOnly = false;
			foreach (XmlNode textBox in textBoxes)
			{
				//Disabled may be read-only. This is not covered as there is a user property called "MakeReadOnly" that should be used for this.
				logger.Info("About to process read-only.");
				if (textBox.Attributes[@"xd:disableEditing"] != null && textBox.Attributes[@"xd:disableEditing"].Value == @"yes")
				{
					logger.Info("Text box is read-only.");
					isReadOnly = true;
				}
				logger.Info("Processed read-only.");
				logger.Info("About to process multi-line.");
				if (textBox.Attributes[@"xd:datafmt"] != null && textBox.Attributes[@"xd:datafmt"].Value != null && textBox.Attributes[@"xd:datafmt"].Value.ToString().IndexOf("plainMultiline") != -1 ||
					textBox.Attributes[@"xd:xctname"].Value.ToLower() == "richtext")
				{
					logger.Info("Text box is multi-line.");
					isMulitline = true;
				}
				logger.Info("Processed multi-line.");
				// Read-only single-line boxes are left untouched. Read-only multi-line boxes still
				// become a textarea with the readonly attribute.
				if (isMulitline || !isReadOnly)
				{
					logger.Info("Text box is multi-line or not read-only.");
					XmlElement element;
					if (isMulitline)
					{
						element = xmlView.CreateElement(@"textarea");
					}
					else
					{
						element = xmlView.CreateElement(@"input");
					}
					element.SetAttribute(@"type", @"text");
					if (isReadOnly)
					{
						element.SetAttribute(@"readonly", @"readonly");
					}
					CopyTextBoxNode(textBox, element);
					if (isReadOnly)
					{
						element.SetAttribute(@"class", @"xdTextBoxReadOnly");
					}
					SetMaxLength(element, theManifest, theView.Viewname);
					if (isMulitline)
					{
						// A textarea has no value attribute, so the otherwise branch of the value
						// choose is copied in as the element's content. Three parents up from it
						// is the new element itself.
						XmlNode valueNode = element.SelectSingleNode(@"xsl:attribute[@name='value']/xsl:choose/xsl:otherwise", nsMgrView);
						if (valueNode != null)
						{
							XmlNode theOriginalNode = valueNode.ChildNodes[0];
							if (theOriginalNode != null)
							{
								var theNodeToAdd = theOriginalNode.CloneNode(true);
								XmlNode theParentNode = valueNode.ParentNode.ParentNode.ParentNode;
								theParentNode.AppendChild(theNodeToAdd);
							}
						}
					}
					textBox.ParentNode.ReplaceChild(element, textBox);
				}
				// The flags are per text box and must be reset, or one multi-line box would turn
				// every later box into a textarea.
				isMulitline = false;
				isReadOnly = false;
			}
			if (theMsxmlVersion == 6)
			{
				theView.Document6 = xmlView;
			}
			else
			{
				theView.Document = xmlView;
			}
			if (logger.IsDebugEnabled)
			{
				logger.Debug("XSL After: {0}", SVUtility.GetString(xmlView, true));
			}
			if (timer_logger.IsDebugEnabled)
			{
				SVTimerManager.Stop();
			}
			trace_logger.Exiting();
		}
		/// <summary>
		/// Performs XSLT processing for repeating tables.
		/// </summary>
		/// <param name="theView">The form view to be processed.</param>
		/// <param name="theManifest">The XSF file manifest.</param>
		private void ProcessXslRepeatingTable(FormView theView, XmlDocument theManifest)
		{
			trace_logger.Entering();
			ProcessXslRepeatingTable(3, theView, theManifest);
			ProcessXslRepeatingTable(6, theView, theManifest);
			trace_logger.Exiting();
		}
		/// <summary>
		/// Performs XSLT processing for repeating tables.
		/// </summary>
		/// <param name="theMsxmlVersion">The MSXML version to use in processing this form view.</param>
		/// <param name="theView">The form view to be processed.</param>
		/// <param name="theManifest">The XSF file manifest.</param>
		private void ProcessXslRepeatingTable(int theMsxmlVersion, FormView theView, XmlDocument theManifest)
		{
			trace_logger.Entering();
			if (timer_logger.IsDebugEnabled)
			{
				SVTimerManager.Start(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + System.Reflection.MethodBase.GetCurrentMethod().Name);
			}
			string output = SVUtility.ReadFile(FormUtility.GetViewFilename(theMsxmlVersion, theView.Filename));
			// Workaround for missing xdXDocument:GetNamedNodeProperty and MatchPattern2 in MSXML.
			output = ReplaceMissingFunctions(output);
			// Grab the form xsl template.
			Match m = Regex.Match(output, "<xsl:template match=\\\"([^\"]+)\\\"");
			if (!m.Success)
			{
				var error = String.Format(rm.GetString("Form.FormDefaultImpl.XslFormatError"), theView.Filename);
				throw new System.Exception(error);
			}
			string match = m.Groups[1].Captures[0].Value;
			string tmp = output;
			//Simple text search to find any text boxes, and turn them into what they should be.
			string repeatingTable = @"xd:xctname=""RepeatingTable""";
			var i = output.IndexOf(repeatingTable, System.StringComparison.OrdinalIgnoreCase);
			XmlNamespaceManager nsMgrTmp = FormUtility.LoadXmlNamespace(theManifest);
			while (i != -1)
			{
				// The first select after the RepeatingTable marker is taken as the repeating
				// group's XPath.
				m = Regex.Match(output.Substring(i), "select=\\\"([^\"]+)\\\"");
				if (!m.Success)
				{
					var error = String.Format(rm.GetString("Form.FormDefaultImpl.XslFormatError"), theView.Filename);
					throw new System.Exception(error);
				}
				string select = m.Groups[1].Captures[0].Value;
				string group = select;

				// Pull out the parent groups.
				int index = select.LastIndexOf("/");
				if (index != -1)
				{
					group = group.Substring(index + 1);
				}
				// The manifest is first searched with item "/root/select" and container "/root".
				string xmlToEdit = "/" + match + "/" + select;
				string xmlContainer = "/" + match;
				string xpathMan = "//xsf:view[@name='" + theView.Viewname + "']/xsf:editing/xsf:xmlToEdit[@item='" + xmlToEdit + "' and @container='" + xmlContainer + "']/xsf:editWith/xsf:fragmentToInsert";
				XmlNode toInsert = theManifest.SelectSingleNode(xpathMan, nsMgrTmp);
				// IF NULL
				if (toInsert == null)
				{
					// Load the default XML file.
					var defaultXml = SVUtility.ReadFile(directory + sampleDataFile);
					var tmpDoc = new XmlDocument();
					tmpDoc.LoadXml(defaultXml);
					XmlNamespaceManager nsMgrTmpDoc = FormUtility.LoadXmlNamespace(tmpDoc);
					// Do something here to get the node at select which needs to be turned into an xpath.
					// I.e. remove xdXDocument:GetDom(...) and replace with the real xpath to the node.
					const string xddocGetDom = "xdXDocument:GetDOM";
					// Drops the call text up to its first closing bracket, leaving the path that
					// follows it.
					index = select.IndexOf(xddocGetDom);
					if (index != -1)
					{
						string start = select.Substring(0, index);
						int end = select.IndexOf(@")", index);
						if (end != -1)
						{
							string middle = select.Substring(end + 1);
							select = start + middle;
						}
					}
					// Remove prefix '/' characters from select.
					while (select.StartsWith("/"))
					{
						select = select.Substring(1);
					}
					// The group is looked up anywhere in the sample data, and its full path
					// replaces xmlToEdit.
					XmlNode groupNode = tmpDoc.SelectSingleNode("//" + select, nsMgrTmpDoc);
					// Pull the group from the select, i.e. only the group
					if (groupNode != null)
					{
						xmlToEdit = FormUtility.GetFullPath(groupNode);
						string tmpXmlContainer = xmlToEdit;
						// Now iteratively substring off the last parent one.
						do
						{
							index = tmpXmlContainer.LastIndexOf("/");
							if (index != -1)
							{
								tmpXmlContainer = tmpXmlContainer.Substring(0, index);
								xpathMan = "//xsf:view[@name='" + theView.Viewname + "']/xsf:editing/xsf:xmlToEdit[@item='" + xmlToEdit + "' and @container='" + tmpXmlContainer + "']/xsf:editWith/xsf:fragmentToInsert";
								toInsert = theManifest.SelectSingleNode(xpathMan, nsMgrTmp);
								if (toInsert != null)
								{
									break;
								}
							}
						} while (tmpXmlContainer.IndexOf("/") != -1);
					}
					// Last resort: match on the item alone, ignoring the container.
					if (toInsert == null)
					{
						logger.Debug("xsf:fragmentToInsert node is still null. About to get this node without container attribute.");
						xpathMan = "//xsf:view[@name='" + theView.Viewname + "']/xsf:editing/xsf:xmlToEdit[@item='" + xmlToEdit + "']/xsf:editWith/xsf:fragmentToInsert";
						toInsert = theManifest.SelectSingleNode(xpathMan, nsMgrTmp);
						if (logger.IsDebugEnabled)
						{
							logger.Debug("{0} the xsf:fragmentToInsert node without container attribute.", (toInsert != null) ? "Found" : "Not found");
						}
					}
				}
				// Find the corresponding <tr> in the output.
				int br = output.Substring(i).IndexOf("<tr");
				if (br == -1)
				{
					break;
				}
				br += i;
				tmp = output.Substring(0, br + "<tr".Length);
				string maxOccurance = GetMaxOccurance(group);
				string extraStuffToInclude = "";
				if (toInsert != null)
				{
					// The hover controller, which allows rows to be inserted, is only wired up
					// when the manifest defines a fragment to insert.
					extraStuffToInclude = @" onmouseover=""javascript:SVFormShowController(this, 'SVRepeatingTableControl', '{./@SVFormElementId}');"" onmouseout=""javascript:SVFormHideController();""";
				}
				extraStuffToInclude += @" SVRepeatingContainerId=""{./@SVFormElementId}""";
				// Values from the group name, manifest and captions are HTML-encoded because they
				// are placed inside double-quoted attributes.
				extraStuffToInclude += @" SVGroupName=""" + SPEncode.HtmlEncode(group) + @"""";
				extraStuffToInclude += @" maxoccurance=""" + SPEncode.HtmlEncode(maxOccurance) + @"""";
				// Extra captions.
				if (repeatingSectionCaptions != null && repeatingSectionCaptions[group] != null)
				{
					Hashtable captions = (Hashtable)repeatingSectionCaptions[group];
					string insertBeforeCaption = SVUtility.SafeToString(captions[@"insertBefore"]);
					string insertAfterCaption = SVUtility.SafeToString(captions[@"insertAfter"]);
					string removeCaption = SVUtility.SafeToString(captions[@"remove"]);
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Insert Before Caption: {0}", insertBeforeCaption);
						logger.Debug("Insert After Caption: {0}", insertAfterCaption);
						logger.Debug("Remove Caption: {0}", removeCaption);
					}
					extraStuffToInclude += @" SVInsertBeforeCaption=""" + SPEncode.HtmlEncode(insertBeforeCaption) + @"""";
					extraStuffToInclude += @" SVInsertAfterCaption=""" + SPEncode.HtmlEncode(insertAfterCaption) + @"""";
					extraStuffToInclude += @" SVRemoveCaption=""" + SPEncode.HtmlEncode(removeCaption) + @"""";
				}
				// Add the extra strings to the <tr>.
				tmp += extraStuffToInclude;
				tmp += output.Substring(br + "<tr".Length);
				output = tmp;
				//increment i.
				var j = br + extraStuffToInclude.Length + "<tr".Length;
				//See if we have to go again.
				i = output.IndexOf(repeatingTable, j, System.StringComparison.OrdinalIgnoreCase);
			}
			//save the file.
			SVUtility.WriteFile(FormUtility.GetViewFilename(theMsxmlVersion, theView.Filename), tmp);
			theView.Update();
			if (timer_logger.IsDebugEnabled)
			{
				SVTimerManager.Stop();
			}
			trace_logger.Exiting();
		}
		/// <summary>
		/// Performs XSLT processing for repeating sections.
		/// </summary>
		/// <param name="theView">The form view to be processed.</param>
		/// <param name="theManifest">The XSF file manifest.</param>
		private void ProcessXslRepeatingSection(FormView theView, XmlDocument theManifest)
		{
			trace_logger.Entering();
			ProcessXslRepeatingSection(3, theView, theManifest);
			ProcessXslRepeatingSection(6, theView, theManifest);
			trace_logger.Exiting();
		}
		#region Fixes generated XSLT file based on known patterns
		/// <summary>
		/// Fixes generated XSLT file based on known patterns:
		///		Replace xdXDocument:GetNamedNodeProperty
		///		Replace MatchPattern2
		///		Remove &quot;
		/// </summary>
		/// <param name="theXslContents">The current XSLT file contents to be processed.</param>
		/// <returns>The post-processed XSLT file contents.</returns>
		private string ReplaceMissingFunctions(string theXslContents)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("XSL: {0}", theXslContents);
			}
			// We do less work if we do this beforehand.
			string exp = @"xdXDocument:GetNamedNodeProperty\([^,]+, [^,]+, ([^\)]+)\)";
			theXslContents = Regex.Replace(theXslContents, exp, new MatchEvaluator(ReplaceGetNamedNodeProperty));
			// The quantifier is greedy, so one match spans from the first &quot; to the last
			// &quot;" on the same line.
			exp = @"select=""&quot;(.*)&quot;+""";
			theXslContents = Regex.Replace(theXslContents, exp, new MatchEvaluator(ReplaceSelectQuote));
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Return: {0}", theXslContents);
			}
			trace_logger.Exiting();
			return theXslContents;
		}
		#endregion
	
		#endregion
	}
}
