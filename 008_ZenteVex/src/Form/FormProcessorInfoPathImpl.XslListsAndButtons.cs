/*
 * Rewrites form view XSL stylesheets so controls render with script hooks in the browser:
 * repeating sections, bulleted lists, URL controls, anchors and buttons. The four wrappers here
 * each run their per-version overload for MSXML 3 and then 6, and ProcessXslRepeatingSection takes
 * the version from its caller. The repeating-section, URL and button passes read the view file for
 * one version, edit it, write it back and call theView.Update(). The bulleted-list pass edits
 * theView.Document or Document6 in memory instead. Shared inputs are the fields directory,
 * templateFile, schemaFile, repeatingSectionCaptions and urlControls.
 */
using System;
using StructureMap;
using System.Collections;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml.Xsl;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Utilities;

using ZenteVex.SVRemotable;
using ZenteVex.SVCore;

using ZenteVex.WorkFlow;
using ZenteVex.Form;
using ZenteVex.SharePoint;
using ZenteVex.SharePoint.Impl;
using System.Reflection;
using System.Diagnostics;
namespace ZenteVex.Form
{
	public partial class FormProcessorInfoPathImpl : ZenteVex.Form.IFormProcessor {

		#region XSL Processing - Repeating Sections
		/// <summary>
		/// Works on the raw view text with string searches rather than an XML tree, so every offset
		/// below is a character index into contents. Each template that holds a repeating section
		/// must match a node that exists in the template file, or an exception is thrown.
		/// </summary>
		private void ProcessXslRepeatingSection(int theMsxmlVersion, FormView theView, XmlDocument theManifest)
		{
			trace_logger.Entering();
			string contents = SVUtility.ReadFile(FormUtility.GetViewFilename(theMsxmlVersion, theView.Filename));


			
			contents = this.ReplaceMissingFunctions(contents);	// Replace any InfoPath functions that MSMXML4.0 doesn't know about


			// A view with no xsl:template match attribute at all is rejected as a format error
			// before any editing starts.
			Match match = System.Text.RegularExpressions.Regex.Match(contents, "<xsl:template match=\"([^\"]+)\"");
			if (!(match.Success))
			{
				string error = string.Format(rm.GetString("Form.FormDefaultImpl.XslFormatError"), theView.Filename);
				throw new Exception(error);
			}
			string node = match.Groups[1].Captures[0].Value;

			XmlDocument template_document = new XmlDocument();
			// A null XmlResolver keeps the loader from fetching external DTDs or entities while
			// parsing the template file.
			template_document.XmlResolver = null;
			template_document.LoadXml(SVUtility.ReadFile(directory + this.templateFile));
			// The manager comes from the template document, so prefixes in the template match
			// names taken from the view resolve against the template's own declarations.
			XmlNamespaceManager template_manager = FormUtility.LoadXmlNamespace(template_document);

			string new_view_contents = contents;
			// This class pair marks the opening tag of each repeating section, and the loop below
			// edits every such tag.
			string text = "class=\"xdRepeatingSection xdRepeating\"";
			int repeat_position = contents.IndexOf(text);
			while (repeat_position != -1)
			{
				// Only the text before the marker is searched, so this finds the nearest enclosing
				// template start, whose match attribute names the data node the section repeats.
				int template_first_tag_position = contents.Substring(0, repeat_position).LastIndexOf("<xsl:template");
				if (template_first_tag_position == -1)
				{
					string error = string.Format(rm.GetString("Form.FormDefaultImpl.XslFormatError"), theView.Filename);
					throw new Exception(error);
				}
				// Takes the first match attribute at or after that template tag, so it relies on
				// match being the template's first such attribute.
				match = System.Text.RegularExpressions.Regex.Match(contents.Substring(template_first_tag_position), "match=\"([^\"]+)\"");
				if (!(match.Success))
				{
					string error = string.Format(rm.GetString("Form.FormDefaultImpl.XslFormatError"), theView.Filename);
					throw new Exception(error);
				}
				string node_name = match.Groups[1].Captures[0].Value;
				// For example, a template match of my:item becomes the query //my:item in the
				// template document.
				XmlNode result = template_document.SelectSingleNode("//" + node_name, template_manager);
				if (result == null)
				{
					string error = string.Format(rm.GetString("Form.FormDefaultImpl.TemplateMissingNode"), templateFile, node_name);
					throw new Exception(error);
				}
				string full_path = FormUtility.GetFullPath(result);
				string short_path = full_path;
				// Keeps the last path segment: a full path of /my:root/my:items/my:item gives
				// my:item, and a path with no slash is kept whole.
				int index = full_path.LastIndexOf("/");
				if (index != -1)
				{
					short_path = short_path.Substring(index + 1);
				}

				XmlNamespaceManager manifest_manager = FormUtility.LoadXmlNamespace(theManifest);
				string path = "//xsf:view[@name='" + theView.Viewname + "']/xsf:editing/xsf:xmlToEdit[@item='" + full_path + "']";
				result = theManifest.SelectSingleNode(path, manifest_manager);
				// Finds the '>' closing the opening tag that holds the marker. If there is none,
				// the loop stops and the edits made so far are kept.
				int start = contents.Substring(repeat_position).IndexOf(">");
				if (start == -1)
				{
					break;
				}
				start = start + repeat_position;

				// The new text is the part up to the '>', then the extra attributes, then the
				// rest, so the attributes land inside the opening tag just before it closes.
				new_view_contents = contents.Substring(0, start);
				string extra_data = "";
				// The braces make these XSLT attribute value templates, evaluated per rendered
				// instance, so each section carries its own SVFormElementId at transform time.
				extra_data = (extra_data + " onmouseover=\"javascript:SVFormShowController(this, 'SVRepeatingSectionControl', '{./@SVFormElementId}');\" onmouseout=\"javascript:SVFormHideController();\"");
				extra_data = extra_data + " SVRepeatingContainerId=\"{./@SVFormElementId}\"";
				// The group name is HTML-encoded because it is placed inside a double-quoted
				// attribute value.
				extra_data = extra_data + " SVGroupName=\"" + SPEncode.HtmlEncode(short_path) + "\"";
				// Caption attributes are added only when repeatingSectionCaptions has an entry for
				// this short path. That entry is a Hashtable read through the insertBefore,
				// insertAfter and remove keys.
				if ((this.repeatingSectionCaptions != null) && (this.repeatingSectionCaptions[short_path] != null))
				{
					Hashtable captions = (Hashtable)this.repeatingSectionCaptions[short_path];
					string insert_before = ZenteVex.SharePoint.Impl.SVUtility.SafeToString(captions["insertBefore"]);
					string insert_after = ZenteVex.SharePoint.Impl.SVUtility.SafeToString(captions["insertAfter"]);
					string remove = ZenteVex.SharePoint.Impl.SVUtility.SafeToString(captions["remove"]);
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Insert Before Caption: {0}", insert_before);
						logger.Debug("Insert After Caption: {0}", insert_after);
						logger.Debug("Remove Caption: {0}", remove);
					}
					extra_data = extra_data + " SVInsertBeforeCaption=\"" + SPEncode.HtmlEncode(insert_before) + "\"";
					extra_data = extra_data + " SVInsertAfterCaption=\"" + SPEncode.HtmlEncode(insert_after) + "\"";
					extra_data = extra_data + " SVRemoveCaption=\"" + SPEncode.HtmlEncode(remove) + "\"";
				}
				new_view_contents = new_view_contents + extra_data;
				new_view_contents = new_view_contents + contents.Substring(start);
				contents = new_view_contents;
				// Moves the search start past the inserted text so the same tag is not matched
				// again. For example, if '>' was at 500 and 300 characters were inserted, the
				// search resumes at 800, where that '>' now sits.
				start += extra_data.Length;
				repeat_position = contents.IndexOf(text, start);
			}


			// Because of the way IP creates the xsl to render repeating sections as a table - each <xCollection::insert>
			// element can have more than one dom instance - so we add the insert links around each
			// element of the xslt.
			StringManipulator sm = new StringManipulator(new_view_contents);
			// Each pass moves past the next xCollection::insert and the '>' ending that tag. It
			// inserts an icon link and opens a second link, then closes it before the next '<' so
			// the text in between becomes clickable. The loop ends when no further occurrence is
			// found.
			while(sm.Find("xCollection::insert", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtEnd).Position != -1)
			{
				if (sm.Find(">", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtEnd).Position != -1)
				{
					string replace_string = "<a onmouseover=\"this.style.cursor='pointer'\" onclick=\"javascript:SVFormHandleInsertItem(this);\"><img border=\"0\" src=\"/_layouts/images/zentevex_repeating_table_control_small.png\"/></a>&#160;&#160;<a onmouseover=\"this.style.cursor='pointer'\" onclick=\"javascript:SVFormHandleInsertItem(this);\">";
					sm.Insert(replace_string);
					if (sm.Find("<", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtStart).Position != -1)
					{
						sm.Insert("</a>");
					}
				}
			}

			new_view_contents = sm.Value;

			// The result overwrites the same version-specific file it was read from, and
			// theView.Update() follows the write.
			SVUtility.WriteFile(FormUtility.GetViewFilename(theMsxmlVersion, theView.Filename), new_view_contents);
			theView.Update();
			trace_logger.Exiting();
		}
		#endregion

		#region XSL Processing - Bulleted List
		/// <summary>
		/// Version 3 and version 6 are processed separately because each has its own document on
		/// the view.
		/// </summary>
		private void ProcessXslBulletedList(FormView theView, XmlDocument theManifest)
		{
			trace_logger.Entering();
			ProcessXslBulletedList(3, theView, theManifest);
			ProcessXslBulletedList(6, theView, theManifest);
			trace_logger.Exiting();
		}
		/// <summary>
		/// Edits the parsed view document held on theView rather than the file, and assigns it back
		/// to the same property at the end without calling theView.Update().
		/// </summary>
		private void ProcessXslBulletedList(int theMsxmlVersion, FormView theView, XmlDocument theManifest)
		{
			trace_logger.Entering();
			// The timer Start here and the Stop at the end are guarded by the same condition, so
			// they pair up on a normal return.
			if (timer_logger.IsDebugEnabled)
				ZenteVex.SVCore.SVTimerManager.Start(MethodInfo.GetCurrentMethod().DeclaringType.ToString() + "." + MethodInfo.GetCurrentMethod().Name);

			if (logger.IsDebugEnabled)
			{
				// Failures while writing these debug lines are swallowed so they cannot stop the
				// rewrite.
				try
				{
					logger.Debug("MXSML Version: {0}", theMsxmlVersion);
					logger.Debug("Form View Name: {0}", theView.Viewname);
					logger.Debug("Form View File Name: {0}", theView.Filename);
				}
				catch (Exception)
				{}
			}

			XmlDocument view_document = null;
			if (theMsxmlVersion == 6)
				view_document = theView.Document6;
			else
				view_document = theView.Document;
            
            XmlNamespaceManager manager = LoadXmlNamespace(view_document);
            
            logger.Info("About to select the bullted nodes list.");
            // Every element whose xd:xctname is BulletedList is rewritten into a ul element.
            XmlNodeList list = view_document.SelectNodes("//*[@xd:xctname='BulletedList']", manager);
            logger.Info("Selected the node list.");

			foreach (XmlNode list_node in list)
			{
				// The first child of the list control is taken as the repeating template, and its
				// select attribute names the schema element whose maxOccurs limits
				// the list.
				XmlNode new_element = list_node;

				XmlElement listItems = view_document.CreateElement("ul");

				logger.Info("Going to create an anchor tag for adding new item");
				XmlElement add_anchor = view_document.CreateElement("a");
				add_anchor.SetAttribute("style", "color: #800000; font-size:17px;");
				add_anchor.SetAttribute("onmouseover", "style.cursor='pointer'");
				// The control's first child must carry a select attribute. With maxOccurs 5 the
				// handler becomes InsertNewItem(this,0,5); and with unbounded it becomes
				// InsertNewItem(this,0,'unbounded');
				string max_occurs = GetMaxOccurance(new_element.FirstChild.Attributes["select"].Value);
				add_anchor.SetAttribute("onclick", "javascript:InsertNewItem(this,0," + max_occurs + ");");
				add_anchor.InnerText = "+  ";

				logger.Info("Going to create an anchor tag for removing element");
				XmlElement remove_anchor = view_document.CreateElement("a");
				remove_anchor.SetAttribute("style", "color: #800000; font-size:17px;");
				remove_anchor.SetAttribute("onmouseover", "style.cursor='pointer'");
				remove_anchor.SetAttribute("onclick", "javascript:RemoveThisItem(this);");
				remove_anchor.InnerText = "-  ";

				// Fills listItems with the list control's attributes and a deep copy of its first
				// child, with the text span swapped for an input.
				PrepareBulletedListNode(view_document, new_element, listItems);

				// The first li in the copy must exist. Remove is inserted after the current first
				// child and add before it: li children [input] become [input, -] and then [+,
				// input, -].
				XmlNode list_item = listItems.SelectSingleNode(".//li");
				list_item.InsertAfter(remove_anchor, list_item.FirstChild);
				list_item.InsertBefore(add_anchor, list_item.FirstChild);

				// The ul takes the list control's place in its parent.
				list_node.ParentNode.ReplaceChild(listItems, list_node);
			}
			if (theMsxmlVersion == 6)
				theView.Document6 = view_document;
			else
				theView.Document = view_document;

			if (logger.IsDebugEnabled)
				logger.Debug("XSL After: {0}", SVUtility.GetString(view_document, true));

			if (timer_logger.IsDebugEnabled)
				ZenteVex.SVCore.SVTimerManager.Stop();
			trace_logger.Exiting();
		}

		/// <summary>
		/// Loads the schema file on each call and returns the maxOccurs of the xsd:element whose
		/// ref equals the whole select value. Without a matching element or attribute, or with an
		/// empty name, the result is 'unbounded'.
		/// </summary>
		private string GetMaxOccurance(string pstrFieldName)
		{
			trace_logger.Entering();
			logger.Info("Got the input:" + pstrFieldName);
			string max_occurs = "unbounded";
			if (!string.IsNullOrEmpty(pstrFieldName))
			{
				XmlDocument schema_document = new XmlDocument();
				schema_document.XmlResolver = null;
				schema_document.Load(directory + schemaFile);
				XmlNamespaceManager schema_manager = FormUtility.LoadXmlNamespace(schema_document);
				// The whole select text is compared with @ref, so a select holding a path matches
				// only if some ref equals that exact text.
				XmlNode element_node = schema_document.SelectSingleNode("//xsd:element[@ref='" + pstrFieldName + "']", schema_manager);
				if (element_node != null)
				{
					XmlAttribute max_occurs_attribute = element_node.Attributes["maxOccurs"];
					if (max_occurs_attribute != null)
						max_occurs = max_occurs_attribute.Value;
				}
			}
			// Any casing of unbounded is quoted to become a JavaScript string literal, while a
			// number such as 10 is returned bare.
			if (max_occurs.ToLower().Equals("unbounded"))
				max_occurs = "'" + max_occurs + "'";
			logger.Info("Returning:" + max_occurs);
			trace_logger.Exiting();
			return max_occurs;
		}

		/// <summary>
		/// Copies originalNode's attributes onto newNode, replaces the first span inside
		/// originalNode's first child with a text input, then appends a deep copy of that child.
		/// The first child is changed in place before it is copied, and it must contain a span.
		/// </summary>
		private XmlElement PrepareBulletedListNode(XmlDocument objViewXml, XmlNode originalNode, XmlElement newNode)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
				logger.Debug("Original Node: {0}", SVUtility.GetString(originalNode, true));
			foreach (XmlAttribute att in originalNode.Attributes)
				newNode.Attributes.Append((XmlAttribute)att.Clone());

			XmlNode pNewElement = originalNode.FirstChild;

			XmlElement pNewElementText = (XmlElement)pNewElement.SelectSingleNode(".//span");
			logger.Info("Selected the span node.");

			String strControlID = String.Empty;
			// The control id, tab index and binding are each carried over only when the span has
			// them with a non-empty value.
			if (pNewElementText.Attributes["xd:CtrlId"] != null)
			{
				logger.Info("Going to get control id");
				strControlID = pNewElementText.Attributes["xd:CtrlId"].Value;
				logger.Info("Value of CtrlID:" + strControlID);
			}

			String strTabIndex = String.Empty;
			if (pNewElementText.Attributes["tabIndex"] != null)
			{
				logger.Info("Going to get tab Index Attribute");
				strTabIndex = pNewElementText.Attributes["tabIndex"].Value;
				logger.Info("Value of tabIndex:" + strTabIndex);
			}

			String strBinding = String.Empty;
			if (pNewElementText.Attributes["xd:binding"] != null)
			{
				logger.Info("Going to select binding");
				strBinding = pNewElementText.Attributes["xd:binding"].Value;
				logger.Info("Value of binding:" + strBinding);
			}

			logger.Info("Going to create input element");

			XmlElement objInputElement = objViewXml.CreateElement("input");
			objInputElement.SetAttribute("type", "text");
			objInputElement.SetAttribute("class", "xdTextBox");
			logger.Info("Created input element");

			// Creating the attribute with a namespace URI binds the xd prefix to that namespace in
			// the output, which SetAttribute with a plain name would not do.
			XmlAttribute objNewAttribute = (XmlAttribute)objViewXml.CreateAttribute("xd:xctname", "http://schemas.microsoft.com/office/infopath/2003");
			objNewAttribute.Value = "PlainText";
			objInputElement.Attributes.Append(objNewAttribute);

			objInputElement.SetAttribute("style", "WIDTH: 50%");
			if (!string.IsNullOrEmpty(strControlID))
			{
				objNewAttribute = (XmlAttribute)objViewXml.CreateAttribute("xd:CtrlID", "http://schemas.microsoft.com/office/infopath/2003");
				objNewAttribute.Value = strControlID;
				objInputElement.Attributes.Append(objNewAttribute);
			}
			if (!string.IsNullOrEmpty(strTabIndex))
			{
				objInputElement.SetAttribute("tabIndex", strTabIndex);
			}
			if (!string.IsNullOrEmpty(strBinding))
			{
				objNewAttribute = (XmlAttribute)objViewXml.CreateAttribute("xd:binding", "http://schemas.microsoft.com/office/infopath/2003");
				objNewAttribute.Value = strBinding;
				objInputElement.Attributes.Append(objNewAttribute);
			}

			// The xsl:attribute with value-of select="." sets the input's value at transform time
			// to the string value of the current data node, so each list item shows its own text.
			System.Xml.XmlElement elementNew = (System.Xml.XmlElement)objViewXml.CreateElement("xsl:attribute", "http://www.w3.org/1999/XSL/Transform");
			elementNew.SetAttribute("name", "value");

			System.Xml.XmlElement valueOfNode = (System.Xml.XmlElement)objViewXml.CreateElement("xsl:value-of", "http://www.w3.org/1999/XSL/Transform");
			valueOfNode.SetAttribute("select", ".");

			elementNew.AppendChild(valueOfNode);
			objInputElement.AppendChild(elementNew);
			// The input takes the span's exact place inside the first child, so surrounding markup
			// is kept.
			pNewElementText.ParentNode.ReplaceChild(objInputElement, pNewElementText);

			// A deep clone is appended, so newNode holds its own copy independent of the original
			// list control.
			newNode.AppendChild(pNewElement.CloneNode(true));
			if (logger.IsDebugEnabled)
				logger.Debug("New Node: {0}", SVUtility.GetString(newNode, true));
			trace_logger.Exiting();
			return newNode;
		}
		#endregion

		#region XSL Processing - ZenteVex Custom Controls
		/// <summary>
		/// Replace the template that is used to render the control with our own version
		/// </summary>
		private string ZenteVexControlReplace(string theXslContents, string theSearch, string theReplace)
		{
			trace_logger.Entering();
			// Keeps everything through the '>' closing the tag where theSearch first occurs and
			// drops the body up to the next </xsl:template>, putting theReplace there. For
			// example, <xsl:template match="x"><span/></xsl:template> with replacement <b/>
			// becomes <xsl:template match="x"><b/></xsl:template>. If the search text, '>' or
			// closing tag is not found, the input is returned unchanged.
			int pos = theXslContents.IndexOf(theSearch);
			if (pos != -1)
			{
				// We want to find the close of this element first
				int end_pos = theXslContents.IndexOf(">", pos);
				if (end_pos != -1)
				{
					// Write out the element tag
					System.IO.StringWriter new_contents = new System.IO.StringWriter();
					new_contents.Write(theXslContents.Substring(0, end_pos + 1));

					// Now find the close of the template
					pos = theXslContents.IndexOf("</xsl:template>", end_pos);
					if (pos != -1)
					{
						new_contents.Write(theReplace);
						new_contents.Write(theXslContents.Substring(pos));
						new_contents.Flush();
						theXslContents = new_contents.ToString();
					}
				}
			}
			trace_logger.Exiting();
			return theXslContents;
		}
		/// <summary>
		/// Runs the custom-control pass for MSXML 3 and then 6 on the same view.
		/// </summary>
		private void ProcessZenteVexCustomControls(FormView theView, XmlDocument theManifest)
		{
			trace_logger.Entering();
			ProcessZenteVexCustomControls(3, theView, theManifest);
			ProcessZenteVexCustomControls(6, theView, theManifest);
			trace_logger.Exiting();
		}
		#endregion

		#region XSL Processing - URL Controls
		/// <summary>
		/// Runs the URL-control pass for MSXML 3 and then 6, each on its own view file.
		/// </summary>
		private void ProcessUrlControls(FormView theView)
		{
			trace_logger.Entering();
			ProcessUrlControls(3, theView);
			ProcessUrlControls(6, theView);
			trace_logger.Exiting();
		}
		/// <summary>
		/// Replaces the rendering of the url controls with <a> and <iframe> elements.
		/// </summary>
		private void ProcessUrlControls(int theMsxmlVersion, FormView theView)
		{
			trace_logger.Entering();
			if (timer_logger.IsDebugEnabled)
				ZenteVex.SVCore.SVTimerManager.Start(MethodInfo.GetCurrentMethod().DeclaringType.ToString() + "." + MethodInfo.GetCurrentMethod().Name);

			// Gates the write at the end, so a view with no matching URL control is neither
			// rewritten nor updated.
			bool replaced_something = false;

			string viewXSL = SVUtility.ReadFile(FormUtility.GetViewFilename(theMsxmlVersion, theView.Filename));
			XmlDocument viewXSLXml = new XmlDocument();
			viewXSLXml.XmlResolver = null;
			viewXSLXml.LoadXml(viewXSL);
			XmlNamespaceManager viewManager = FormUtility.LoadXmlNamespace(viewXSLXml);


			// Each entry is a Hashtable keyed Link, Text, Result, NewWindow and ShowInline, and
			// every value is cast to string.
			foreach (Hashtable url_control in this.urlControls)
			{
				logger.Info("About to process a URL Control.");
				string link = (string)url_control["Link"];
				string text = (string)url_control["Text"];
				string result = (string)url_control["Result"];
				string opt_new_window = (string)url_control["NewWindow"];
				string opt_show_inline = (string)url_control["ShowInline"];
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Link: {0}", link);
					logger.Debug("Text: {0}", text);
					logger.Debug("Result: {0}", result);
					logger.Debug("NewWindow: {0}", opt_new_window);
					logger.Debug("ShowInline: {0}", opt_show_inline);
				}

				// Result, Link and Text are required, while NewWindow and ShowInline may be absent
				// and then act as false.
				if ((result == null) || (link == null) || (text == null))
				{
					logger.Error("Required arguments to a URL control are missing.");
					throw new ArgumentException("Required arguments to a URL control are missing.");
				}

				// Only the last path segment of each field is kept: /my:root/my:url becomes
				// my:url, and a value with no slash is kept whole.
				int loc = result.LastIndexOf("/");
				result = result.Substring(loc + 1);

				loc = link.LastIndexOf("/");
				link = link.Substring(loc + 1);

				loc = text.LastIndexOf("/");
				text = text.Substring(loc + 1);

				// contains() only narrows the candidates, and the EndsWith test below keeps
				// bindings that end with the result name.
				string xpath = "//*[contains(@xd:binding,'" + result + "')]";
				XmlNodeList list = viewXSLXml.SelectNodes(xpath, viewManager);

				foreach (XmlNode node in list)
				{
					string binding = node.Attributes["xd:binding"].Value;
					if (binding.EndsWith(result))
					{
						// The prefix is the binding minus the result name, so sibling fields
						// resolve relative to it. Binding my:group/my:url with result my:url gives
						// prefix my:group/, and a link my:link is then selected as
						// my:group/my:link.
						string prefix = binding.Substring(0, (binding.Length - result.Length));
						// Only the exact string -1 counts as set. Inline display replaces the node
						// with an iframe whose src comes from the link field, keeping a non-empty
						// style.
						if (opt_show_inline == "-1")
						{
							string style_string = null;
							if ((node.Attributes["style"] != null) && (node.Attributes["style"].Value != null) && (node.Attributes["style"].Value.Length > 0))
							{
								style_string = node.Attributes["style"].Value;
							}
							XmlNode parent = node.ParentNode;
							XmlElement iframe = viewXSLXml.CreateElement("iframe");

							if (style_string != null)
							{
								XmlAttribute style_attribute = viewXSLXml.CreateAttribute("style");
								style_attribute.Value = style_string;
								iframe.Attributes.Append(style_attribute);
							}

							XmlElement element_attr_node = viewXSLXml.CreateElement("xsl", "attribute", "http://www.w3.org/1999/XSL/Transform");
							XmlAttribute element_attr_name = viewXSLXml.CreateAttribute("name");
							element_attr_name.Value = "src";
							element_attr_node.Attributes.Append(element_attr_name);

							XmlElement value_of_node = viewXSLXml.CreateElement("xsl", "value-of", "http://www.w3.org/1999/XSL/Transform");
							XmlAttribute value_of_attr = viewXSLXml.CreateAttribute("select");
							value_of_attr.Value = prefix + link;
							value_of_node.Attributes.Append(value_of_attr);

							element_attr_node.AppendChild(value_of_node);
							iframe.AppendChild(element_attr_node);

							parent.ReplaceChild(iframe, node);
							replaced_something = true;
						}
						else
						{
							// Otherwise the node becomes an anchor whose href comes from the link
							// field and whose text comes from the text field. With NewWindow set
							// to -1, it also gets target _blank.
							XmlNode parent = node.ParentNode;
							XmlElement anchor = viewXSLXml.CreateElement("a");
							if (opt_new_window == "-1")
							{
								XmlAttribute target_attribute = viewXSLXml.CreateAttribute("target");
								target_attribute.Value = "_blank";
								anchor.Attributes.Append(target_attribute);
							}
							XmlElement href_attr_node = viewXSLXml.CreateElement("xsl", "attribute", "http://www.w3.org/1999/XSL/Transform");
							XmlAttribute href_attr_name = viewXSLXml.CreateAttribute("name");
							href_attr_name.Value = "href";
							href_attr_node.Attributes.Append(href_attr_name);

							XmlElement link_value_node = viewXSLXml.CreateElement("xsl", "value-of", "http://www.w3.org/1999/XSL/Transform");
							XmlAttribute link_value_attr = viewXSLXml.CreateAttribute("select");
							link_value_attr.Value = prefix + link;
							link_value_node.Attributes.Append(link_value_attr);

							href_attr_node.AppendChild(link_value_node);
							anchor.AppendChild(href_attr_node);

							XmlElement text_value_node = viewXSLXml.CreateElement("xsl", "value-of", "http://www.w3.org/1999/XSL/Transform");
							XmlAttribute text_value_attr = viewXSLXml.CreateAttribute("select");
							text_value_attr.Value = prefix + text;
							text_value_node.Attributes.Append(text_value_attr);

							anchor.AppendChild(text_value_node);

							parent.ReplaceChild(anchor, node);
							replaced_something = true;
						}
					}
				}
			}

			// The document is serialized back to text and overwrites the version-specific file
			// only when at least one node was replaced.
			if (replaced_something)
			{
				viewXSL = SVUtility.GetString(viewXSLXml);
				SVUtility.WriteFile(FormUtility.GetViewFilename(theMsxmlVersion, theView.Filename), viewXSL);
				theView.Update();
			}

			if (timer_logger.IsDebugEnabled)
				ZenteVex.SVCore.SVTimerManager.Stop();
			trace_logger.Exiting();
		}
		#endregion

		#region XSL Preprocessing - Button Press Handling (Advanced)
		/// <summary>
		/// Runs the anchor and button pass for MSXML 3 and then 6.
		/// </summary>
		private void ProcessButtonPressHandler(FormView theView)
		{
			trace_logger.Entering();
			ProcessButtonPressHandler(3, theView);
			ProcessButtonPressHandler(6, theView);
			trace_logger.Exiting();
		}
		/// <summary>
		/// Gives every matched a and button element a non-empty id and an onmousedown handler
		/// calling SVFormInternalButtonMouseDown. Ids and handlers that already have a value are
		/// left as they are.
		/// </summary>
		private void ProcessButtonPressHandler(int theMsxmlVersion, FormView theView)
		{
			trace_logger.Entering();
			if (timer_logger.IsDebugEnabled)
				ZenteVex.SVCore.SVTimerManager.Start(MethodInfo.GetCurrentMethod().DeclaringType.ToString() + "." + MethodInfo.GetCurrentMethod().Name);

			bool replaced_something = false;

			string viewXSL = SVUtility.ReadFile(FormUtility.GetViewFilename(theMsxmlVersion, theView.Filename));
			XmlDocument viewXSLXml = new XmlDocument();
			viewXSLXml.XmlResolver = null;
			viewXSLXml.LoadXml(viewXSL);
			XmlNamespaceManager viewManager = FormUtility.LoadXmlNamespace(viewXSLXml);


			// Add "id" and the required attributes to all "<a>" links
			XmlNodeList anchor_node_list = viewXSLXml.SelectNodes("//a", viewManager);
			foreach (XmlNode anchor_node in anchor_node_list)
			{
				// A missing or empty id gets a fresh GUID, so ids are unique within the view but
				// change on each processing run.
				if ((anchor_node.Attributes["id"] == null) || (anchor_node.Attributes["id"].Value.Length == 0))
				{
					if (anchor_node.Attributes["id"]== null)
					{
						XmlAttribute id_attribute = viewXSLXml.CreateAttribute("id");
						id_attribute.Value = System.Guid.NewGuid().ToString();
						anchor_node.Attributes.Append(id_attribute);
					}
					else
					{
						anchor_node.Attributes["id"].Value = System.Guid.NewGuid().ToString();
					}
					replaced_something = true;
				}

                #region Fix for onmousedown anchor tag not firing

                // An existing non-empty onmousedown is kept, so anchors that already have their
                // own handler do not get the internal one.
                if ((anchor_node.Attributes["onmousedown"] == null) || (anchor_node.Attributes["onmousedown"].Value.Length == 0))
                {
                    if (anchor_node.Attributes["onmousedown"] == null)
                    {
                        XmlAttribute onmousedown_attribute = viewXSLXml.CreateAttribute("onmousedown");
                        anchor_node.Attributes.Append(onmousedown_attribute);
                        onmousedown_attribute.Value = "javascript:SVFormInternalButtonMouseDown(this)";
                        anchor_node.Attributes.Append(onmousedown_attribute);
                    }
                    else
                    {
                        anchor_node.Attributes["onmousedown"].Value = "javascript:SVFormInternalButtonMouseDown(this)";
                    }
                    replaced_something = true;
                }

                #endregion

            }

			// Add "id" and the required attributes to all "<button>" links
			XmlNodeList button_node_list = viewXSLXml.SelectNodes("//button", viewManager);
			foreach (XmlNode button_node in button_node_list)
			{
				// Buttons get the same id rule as anchors: a missing or empty id is filled with a
				// new GUID.
				if ((button_node.Attributes["id"] == null) || (button_node.Attributes["id"].Value.Length == 0))
				{
					if (button_node.Attributes["id"]== null)
					{
						XmlAttribute id_attribute = viewXSLXml.CreateAttribute("id");
						id_attribute.Value = System.Guid.NewGuid().ToString();
						button_node.Attributes.Append(id_attribute);
					}
					else
					{
						button_node.Attributes["id"].Value = System.Guid.NewGuid().ToString();
					}
					replaced_something = true;
				}

                #region Fix for onmousedown button tag not firing.
                // As with anchors, only a missing or empty onmousedown is set, and any change sets
                // the flag that triggers the write.
                if ((button_node.Attributes["onmousedown"] == null) || (button_node.Attributes["onmousedown"].Value.Length == 0))
                {
                    if (button_node.Attributes["onmousedown"] == null)
                    {
                        XmlAttribute onmousedown_attribute = viewXSLXml.CreateAttribute("onmousedown");
                        button_node.Attributes.Append(onmousedown_attribute);
                        onmousedown_attribute.Value = "javascript:SVFormInternalButtonMouseDown(this)";
                        button_node.Attributes.Append(onmousedown_attribute);
                    }
                    else
                    {
                        button_node.Attributes["onmousedown"].Value = "javascript:SVFormInternalButtonMouseDown(this)";
                    }
                    replaced_something = true;
                }
                #endregion
            }

			// The file is written back and theView.Update() called only when some id or handler
			// was added.
			if (replaced_something)
			{
				viewXSL = SVUtility.GetString(viewXSLXml);
				SVUtility.WriteFile(FormUtility.GetViewFilename(theMsxmlVersion, theView.Filename), viewXSL);
				theView.Update();
			}

			if (timer_logger.IsDebugEnabled)
				ZenteVex.SVCore.SVTimerManager.Stop();
			trace_logger.Exiting();
		}

		#endregion
    }
}
