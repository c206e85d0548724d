using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

using Microsoft.SharePoint;

using StructureMap;

using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;


namespace ZenteVex.Form
{
	/// <summary>
	/// A processor that works off of filling in InfoPath xsl files.
	/// </summary>
	[Pluggable("ZenteVex.Form.FormProcessorInfoPathImpl", "")]
	public partial class FormProcessorInfoPathImpl : IFormProcessor
	{
		#region Private Data Members

        /// <summary>
        /// The directory 
        /// </summary>
        private string directory;


        /// <summary>
        /// The schema file 
        /// </summary>
        private string schemaFile;


        /// <summary>
        /// The schema namespace.
        /// </summary>
        private string schemaNamespace;


        /// <summary>
        /// The template file 
        /// </summary>
        private string templateFile;


        /// <summary>
        /// The sample data file 
        /// </summary>
        private string sampleDataFile;


        /// <summary>
        /// The upgrade.xml file 
        /// </summary>
        private string upgradeFile;


        /// <summary>
        /// The default view name 
        /// </summary>
        private string defaultViewName;


        /// <summary>
        /// The top level element 
        /// </summary>
        private string topLevelElement;


        /// <summary>
        /// The view files 
        /// </summary>
        private FormViewCollection viewFiles;


        /// <summary>
        /// Objects that are representaions of data connection objects within an infopath form.
        /// This handles both types of connections (with webservices or databases).
        /// </summary>
        private FormDataObjectCollection formDataObjects;


        /// <summary>
        /// List of actions that this form provides (ie, Save, Cancel, etc).
        /// </summary>
        private string target;
        

        /// <summary>
        /// The javascript that controls the behavior of the talberen fields
        /// </summary>
        private string strTalberenF4HelpJavascript;



        /// <summary>
        /// The calculated javascript 
        /// </summary>
        private string calculatedJavascript;


        /// <summary>
        /// The action javascript 
        /// </summary>
        private string actionJavascript;


        /// <summary>
        /// The dynamic custom validations javascript.
        /// </summary>
        private string customValidationsJavascript;


        /// <summary>
        /// The lookup javascript 
        /// </summary>
        private string fieldChangeLookupJavascript;


        /// <summary>
        /// The pool javascript 
        /// </summary>
        private string fieldChangePoolJavascript;


        /// <summary>
        /// The look up query javascript 
        /// </summary>
        private string fieldChangeQueryJavascript;


        /// <summary>
        /// The form validation javascript 
        /// </summary>
        private string formValidationJavascript;

        
        /// <summary>
        /// The attachment validation javascript 
        /// </summary>
        private string attachmentValidationJavascript;


        /// <summary>
        /// The history control javascript 
        /// </summary>
        private string historyControlJavascript;


        /// <summary>
        /// The field change talberen web service javascript 
        /// </summary>
        private string fieldChangeTalberenWebServiceJavascript;


        /// <summary>
        /// The repeating sections from the infopath file.  Needed to generate script at the right
        /// time to turn them on an off while laying out the form.
        /// </summary>
        private ArrayList repeatingSections;


        /// <summary>
        /// The current user controls 
        /// </summary>
        private ArrayList currentUserControls;


        /// <summary>
        /// The form name controls 
        /// </summary>
        private ArrayList formNameControls;


        /// <summary>
        /// The assignment controls 
        /// </summary>
        private ArrayList assignmentControls;


        /// <summary>
        /// The workflow participant controls 
        /// </summary>
        private ArrayList workflowParticipantControls;


        /// <summary>
        /// The comment controls 
        /// </summary>
        private ArrayList commentControls;


        /// <summary>
        /// The query controls 
        /// </summary>
        private ArrayList queryControls;


        /// <summary>
        /// The form validation controls 
        /// </summary>
        private ArrayList formValidationControls;


        /// <summary>
        /// The attachment controls 
        /// </summary>
        private ArrayList attachmentControls;


        /// <summary>
        /// The form hierarchy controls 
        /// </summary>
        private ArrayList formHierarchyControls;


        /// <summary>
        /// The form data exchange controls 
        /// </summary>
        private ArrayList formDataExchangeControls;


        /// <summary>
        /// The share point users controls 
        /// </summary>
        private ArrayList sharePointUsersControls;


        /// <summary>
        /// The share point user map controls 
        /// </summary>
        private ArrayList sharePointUserMapControls;


        /// <summary>
        /// The URL controls 
        /// </summary>
        private ArrayList urlControls;


        /// <summary>
        /// The history controls 
        /// </summary>
        private ArrayList historyControls;


        /// <summary>
        /// The form completion delegation controls 
        /// </summary>
        private ArrayList formCompletionDelegationControls;


        /// <summary>
        /// The deployment prefix.
        /// </summary>
        private string myPrefix;


        /// <summary>
        /// This is the list of all form inputs that should not be blank upon submission.  This will get written
        /// as a big old javascript array of fields that require a value.  If no values are here, it just never
        /// evaluates to true.
        /// </summary>
        private string[] nonBlankFields;


        /// <summary>
        /// All the elements in the schema file - all of them.  Used to populate the form action forms (print, email choose field, etc).
        /// </summary>		
        private string[] elements;


        /// <summary>
        /// All element types in the schema file - all of them.  Used to populate the form action forms (print, email choose field, etc).
        /// </summary>
        private string[] elementTypes;


        /// <summary>
        /// Names of dependent fields and types.
        /// </summary>
        private string[] dependentFields;


        /// <summary>
        /// The lookup controls 
        /// </summary>
        private Hashtable lookupControls;


        /// <summary>
        /// The talberen web service properties 
        /// </summary>
        private Hashtable talberenWebServiceControls;


        /// <summary>
        /// The currency info 
        /// </summary>
        private Hashtable currencyInfo;


        /// <summary>
        /// A hashtable of the fields with the key being the bindings of the InfoPath form and the value is a FormField object (which details the type, ID, etc).
        /// This is used by EVERYONE, especially the code gen logic for custom editors.
        /// </summary>
        private Hashtable fields;


        /// <summary>
        /// The hashtable of repeating sections with names and captions 
        /// </summary>
        private Hashtable repeatingSectionCaptions;


        /// <summary>
        /// All fields that are talberen F4 aware. key= binding, value = bindingprps object (with various properties).
        /// </summary>
        private Hashtable objTalberenF4Help;


        /// <summary>
        /// A list of fields that can call a web service to write values back to the form, as well as read values already set on the form.
        /// </summary>
        private Hashtable webServiceLookupControls;


        /// <summary>
        /// The field packs 
        /// </summary>
        private Hashtable fieldPacks;


        /// <summary>
        /// The version
        /// </summary>
        private string solutionVersion;


        /// <summary>
        /// The manifest (template.xsn).
        /// </summary>
        private string templateXml;


        /// <summary>
        /// Whether or not comments are included 
        /// </summary>
        private bool includeComments;


        /// <summary>
        /// Whether or not assignments are included 
        /// </summary>
        private bool includeAssignments;


        /// <summary>
        /// Whether or not processes are included 
        /// </summary>
        private bool includeProcesses;


        /// <summary>
        /// Whether or not attachments are included 
        /// </summary>
        private bool includeAttachments;


        /// <summary>
        /// Whether or not this is a composer form.
        /// </summary>
        private bool isComposerForm;


        /// <summary>
        /// The list of buttons 
        /// </summary>
        private ArrayList buttonList;


        /// <summary>
        /// The compatibility level is tied to what version of SharePoint we are expecting.  The maximum
        /// compatibility level is 3, which is Microsoft Office SharePoint Server 2007.
        /// </summary>
        private int compatibilityLevel;

        #endregion

        /// <summary>
        /// AddFile the file found.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The EventArgs e.</param>
        private void CabinetFile_FileFound(object sender, EventArgs e)
        {
            // The event sender is the cabinet entry itself, so this handler only works when the
            // event is raised by a CabinetFile.TFile. Each found entry's full name is appended, so
            // the list keeps extraction order and can hold duplicates.
            CabinetFile.TFile file = (CabinetFile.TFile)sender;
            this.cabinetFileList.Add(file.FullName);
        }

        /// <summary>
        /// Loads the XML namespace.
        /// </summary>
        /// <param name="xmlDoc">The XML doc.</param>
        /// <returns>The xml namespace manager.</returns>
		private XmlNamespaceManager LoadXmlNamespace(XmlDocument xmlDoc)
		{
			return FormUtility.LoadXmlNamespace(xmlDoc);
		}

		/// <summary>
		/// Copies the attributes.
		/// </summary>
		/// <param name="originalNode">The original node.</param>
		/// <param name="newNode">The new node.</param>
		/// <returns>The xml element</returns>
		public static XmlElement CopyAttributes(XmlNode originalNode, XmlElement newNode)
		{
			// Attributes are cloned, not moved, so the original node keeps its attributes.
			// Existing attributes on newNode are left in place.
			trace_logger.Entering();
			foreach (XmlAttribute att in originalNode.Attributes)
			{
				// An attribute already owned by one element cannot be appended to another, so a
				// clone is appended instead.
				newNode.Attributes.Append((XmlAttribute)att.Clone());
			}
			trace_logger.Exiting();
			return newNode;
		}

        /// <summary>
        /// Copies the text box node.
        /// </summary>
        /// <param name="originalNode">The original node.</param>
        /// <param name="newNode">The new node.</param>
        /// <returns>The xml element</returns>
		private XmlElement CopyTextBoxNode(XmlNode originalNode, XmlElement newNode)
		{
			trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                // The whole node is serialized only when debug logging is on, because rendering
                // large view markup costs time.
                logger.Debug("Original Node: {0}", SVUtility.GetString(originalNode, true));
            }

            XmlElement elem;
            XmlElement elem2;

            string XSL_ATTRIBUTE = "xsl:attribute";
            string XSL_VALUE_OF = "xsl:value-of";
            string XSL_CHOOSE = "xsl:choose";
            string XD_NUM = "xd:num";

// First, copy over the attributes
            foreach (XmlAttribute att in originalNode.Attributes)
            {
                // Attributes are cloned for the same reason as in CopyAttributes. The source node
                // is never modified here, except where an xsl:attribute child is changed below.
                newNode.Attributes.Append((XmlAttribute)att.Clone());
            }

// Third, copy in all the remain attributes
			foreach (XmlNode att in originalNode.ChildNodes)
			{
                // format value-of
                if (att.Name.Equals(XSL_VALUE_OF))
                {
                    // A text box's xsl:value-of normally emits element content. Wrapping it in an
                    // xsl:attribute named "value" makes the bound value land in the HTML value
                    // attribute instead.
                    elem = originalNode.OwnerDocument.CreateElement(XSL_ATTRIBUTE, "http://www.w3.org/1999/XSL/Transform");
                    elem.SetAttribute("name", "value");
                    elem.AppendChild(att.CloneNode(true));
                    newNode.AppendChild(elem);

                    continue;
                }


                // format xsl:attribute 
                if (att.Name == XSL_ATTRIBUTE)
                {
                    // An xsl:attribute with no name attribute skips this block and is cloned
                    // unchanged at the end of the loop.
                    if (att.SelectSingleNode("@name") != null)
                    {

                        // An attribute named xd:num is renamed to "value", so the formatted number
                        // is written to the input's value. This changes the source node as well as
                        // the copy.
                        if (att.SelectSingleNode("@name").Value == XD_NUM)
                        {
                            att.SelectSingleNode("@name").Value = "value";
                        }

                        if (att.NextSibling != null && att.NextSibling.Name == XSL_CHOOSE &&
                            (att.SelectSingleNode("@name").Value.ToString() == "style"))
                        {
                            elem2 = originalNode.OwnerDocument.CreateElement(XSL_ATTRIBUTE, "http://www.w3.org/1999/XSL/Transform");
                            elem2.SetAttribute("name", "value");
                            elem2.AppendChild(att.NextSibling.CloneNode(true));
                        }
                        else
                        {
                            if (att.NextSibling != null && att.NextSibling.Name == XSL_CHOOSE)
                            {
                                // ReplaceChild moves the following xsl:choose into this
                                // xsl:attribute in place of its first child. The choose is removed
                                // from its place among the original node's children.
                                att.ReplaceChild(att.NextSibling, att.FirstChild);
                            }
                        }
                        // The attribute is cloned after the changes above, so the copy carries the
                        // renamed name and any moved xsl:choose.
                        newNode.AppendChild(att.CloneNode(true));

                        continue;
                    }
                }

                if (att.Name == XSL_CHOOSE)
                {
                    // A choose whose first branch sets contentEditable is copied as it stands,
                    // because it controls an attribute and not the field's value. Any other
                    // xsl:choose is taken to compute the value and is wrapped in a "value"
                    // attribute.
                    if (att.FirstChild != null && att.FirstChild.Name == "xsl:when" &&
                        att.FirstChild.FirstChild != null && att.FirstChild.FirstChild.Name == "xsl:attribute" &&
                        att.FirstChild.FirstChild.Attributes["name"] != null &&
                        att.FirstChild.FirstChild.Attributes["name"].Value == "contentEditable")
                    {
                        newNode.AppendChild(att.CloneNode(true));
                        continue; 
                    }
                    else
                    {
                        elem = originalNode.OwnerDocument.CreateElement(XSL_ATTRIBUTE, "http://www.w3.org/1999/XSL/Transform");
                        elem.SetAttribute("name", "value");
                        elem.AppendChild(att.CloneNode(true));
                        newNode.AppendChild(elem);
                        continue;
                    }

                }

                // All other children, such as text or plain elements, are copied unchanged.
                newNode.AppendChild(att.Clone());
			}
            if (logger.IsDebugEnabled)
            {
                logger.Debug("New Node: {0}", SVUtility.GetString(newNode, true));
            }

			trace_logger.Exiting();
			return newNode;
		}


		/// <summary>
		/// Looks up the maxlength of a node and adds it to the given element.
		/// This is required due to an infopath/SharePoint problem that causes hashmark
		/// (custom tags) to lose their maxlength attributes (which are needed to pass SharePoint's
		/// html validator).
		/// </summary>
		/// <param name="node">The node.</param>
		/// <param name="xsf">The structure file.</param>
		/// <param name="viewName">Name of the view.</param>
		private void SetMaxLength(XmlElement node, XmlDocument xsf, string viewName)
		{
			trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("View Name: {0}", viewName);
            }

			// The xsf prefix in the XPath below only resolves through this namespace manager.
			XmlNamespaceManager xmlxsfns = LoadXmlNamespace(xsf);
            logger.Info("About to select the nodes.");
            // Only the xmlToEdit entries of the named view are searched. When nothing matches, the
            // method leaves the node untouched.
            XmlNodeList editWithNodes = xsf.SelectNodes("//xsf:view [@name='" + viewName + "']/xsf:editing/xsf:xmlToEdit", xmlxsfns);
            logger.Info("Selected the nodes.");

			if (editWithNodes != null && editWithNodes.Count > 0)
			{
                logger.Info("Node count is non-null and greater than 0.");

				// Find the xmlToEdit node with the same name as the editing node in the XSF.
           		XmlNode editNode = null;
				// Without an xd:binding there is nothing to match, so editNode stays null and no
				// maxlength is set.
				if (node.Attributes != null && node.Attributes["xd:binding"] != null && node.Attributes["xd:binding"].Value != null)
				{
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Node's xd:binding: {0}", node.Attributes["xd:binding"].Value);
                    }

					string binding = node.Attributes["xd:binding"].Value;
					int binding_slash; 

					// Remove any leading /'s
					if ((binding_slash = binding.LastIndexOf("/")) != -1)
                    {
                        logger.Info("Binding has slash.");
						// Only the last step of the binding is kept, for example
						// "my:group/my:amount" becomes "my:amount".
						binding = binding.Substring(binding_slash + 1);
                    }

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Binding: {0}", binding);
                    }

                    logger.Info("About to iterate through the nodes.");
                    foreach (XmlNode curNode in editWithNodes)
					{
						if (curNode.Attributes != null && curNode.Attributes["item"] != null && curNode.Attributes["item"].Value != null)
						{
                            logger.Info("XmlNode item attribute is non-null.");
                            
                            string item = curNode.Attributes["item"].Value;

							// When there is no slash, LastIndexOf returns -1, so the substring
							// starts at 0 and keeps the whole item. For example
							// "/my:fields/my:amount" gives "my:amount".
							string leaf = item.Substring(item.LastIndexOf("/") + 1);

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Item: {0}", item);
                                logger.Debug("Leaf: {0}", leaf);
                                logger.Debug("About to compare binding '{0}' to item '{1}'.", binding, leaf);
                            }

							// The comparison uses leaf names only, so the first xmlToEdit whose
							// last step matches wins, even under a different parent.
							if (binding == leaf)
                            {
                                logger.Info("Match found - breaking.");
								editNode = curNode;
								break;
							}
						}
					}
                    logger.Info("Iterated through the nodes.");

				}

                if (editNode != null)
                {
                    logger.Info("Node is non-null.");

                    XmlNode editWith = editNode.SelectSingleNode("xsf:editWith", xmlxsfns);
                    if (editWith != null && editWith.Attributes != null && editWith.Attributes["maxLength"] != null)
                    {
                        logger.Info("About to set the maxlength.");
                        // The manifest's maxLength is copied to the lower-case HTML attribute
                        // maxlength. An existing maxlength is overwritten.
                        node.SetAttribute("maxlength", editWith.Attributes["maxLength"].Value);
                        logger.Info("Set the maxlength.");
                    }
                }
            }

		    trace_logger.Exiting();
		}

		/// <summary>
		/// Replaces various values in the xsl file to support the serialization capabilities
		/// within SharePoint.  Basically, replaces all the nz( ) functions with something SharePoint
		/// can deal with, and it turns various infopath xsl functions into special zentevex functions
		/// to create the XSF wrapper.
		/// </summary>
		/// <param name="m">The match object.</param>
		/// <returns>The replacement text - whatever is inside the nz() function.</returns>
		private static string ReplaceNzInXsl(Match m)
		{
			// Group 1 holds the argument inside nz(...). Returning it unwrapped drops the nz call
			// and keeps its expression.
			return m.Groups[1].ToString();
		}

		/// <summary>
		/// Replaces dom name calls with XPath that goes off that the XSF wrapper created.
		/// Note:  this is no longer used because we are not processing in the same way we were before (before
		/// we did a more naive string-substitution search and replace).
		/// </summary>
		/// <param name="m">The m.</param>
		/// <returns>The replacement value.</returns>
		private string ReplaceSelectQuote(Match m)
		{
			string word = m.Groups[1].ToString();
			// The captured expression is written back as a select attribute in double quotes.
			return "select=\"" + word + "\"";
		}

		/// <summary>
		/// Replaces dom name calls with XPath that goes off that the XSF wrapper created.
		/// </summary>
		/// <param name="m">The m.</param>
		/// <returns>The replacement value.</returns>
		private string ReplaceGetNamedNodeProperty(Match m)
		{
			return m.Groups[1].ToString();
		}

		/// <summary>
		/// Replaces the get dom.
		/// </summary>
		/// <param name="m">The match object (a match in the regex).</param>
		/// <returns>the replaced value</returns>
		private string ReplaceGetDOM(Match m)
		{
			string word = m.Groups[1].ToString();
			// The DOM call becomes a path to the data connection node under the top-level element.
			// With prefix "my", top element "myFields" and captured "Sales", this gives
			// "/my:myFields/xd:DataConnection[@Name='Sales']". The result depends on myPrefix and
			// topLevelElement being set first.
			return "/" + myPrefix + ":" + topLevelElement + "/xd:DataConnection[@Name='" + word + "']";
		}

        /// <summary>
        /// Replaces the function available.
        /// </summary>
        /// <param name="m">The m.</param>
        /// <returns>The string false()</returns>
		private static string ReplaceFunctionAvailable(Match m)
		{
			// Every function-available test becomes false(), so stylesheet branches guarded by it
			// always take the "not available" path.
			return "false()";
		}

        /// <summary>
        /// Gets the view filename.
        /// </summary>
        /// <param name="theMsxmlVersion">The msxml version.</param>
        /// <param name="theView">The the view.</param>
        /// <returns>The view filename</returns>
		private string GetViewFilename(int theMsxmlVersion, FormView theView)
		{
			return FormUtility.GetViewFilename(theMsxmlVersion, theView.Filename);
		}

        /// <summary>
        /// This is a purely nodetype method - it pulls out the button information for rows and sections to
        /// provide row and section-level captions without changing a user's infopath form.
        /// </summary>
        /// <param name="theView">The the view.</param>
        /// <param name="theManifest">The the manifest.</param>
		private void ProcessXslRepeatingCaptions(FormView theView, XmlDocument theManifest)
		{
			trace_logger.Entering();

			if( timer_logger.IsDebugEnabled )
			{
				// The timer runs only when timing debug is on. The matching Stop below is guarded
				// by the same check, so Start and Stop stay paired.
				SVTimerManager.Start( System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + System.Reflection.MethodBase.GetCurrentMethod().Name );
			}

			// Captions are rebuilt on every call, so the table only ever holds the captions of the
			// last view processed.
			repeatingSectionCaptions = new Hashtable();

			XmlNamespaceManager xmlxsfns = FormUtility.LoadXmlNamespace(theManifest);
			// Only buttons on the structural editing context menu of this view are read. These are
			// the insert and remove entries for repeating rows and sections.
			XmlNodeList nodes = theManifest.SelectNodes("//xsf:view[@name='" + theView.Viewname + "']/xsf:menuArea[@name='msoStructuralEditingContextMenu']/xsf:button", xmlxsfns);
			foreach (XmlNode n in nodes)
			{
				// Find out what the path is to the xmlToEdit
				string xmlToEdit = n.Attributes["xmlToEdit"].Value;
				XmlNode editNode = theManifest.SelectSingleNode("//xsf:view[@name='" + theView.Viewname + "']/xsf:editing/xsf:xmlToEdit[@name='" + xmlToEdit + "']", xmlxsfns);
				if(editNode != null && editNode.Attributes["item"] != null )
				{
					// Now grab the binding
					string bindingName = editNode.Attributes["item"].Value;
					int strokeIndex = bindingName.LastIndexOf("/");
					// Items without a slash are skipped, so only nested repeating items collect
					// captions.
					if(strokeIndex != - 1)
					{
						// Now we have the binding name, so let's whack off all / except the last
						bindingName = bindingName.Substring(strokeIndex + 1);
						Hashtable singleRepeatingSectionCaptions = (Hashtable) repeatingSectionCaptions[bindingName];
						// One inner table is kept per binding leaf. Several buttons for the same
						// section share it.
						if(singleRepeatingSectionCaptions == null)
						{
							singleRepeatingSectionCaptions = new Hashtable();
							repeatingSectionCaptions[bindingName] = singleRepeatingSectionCaptions;
						}
						if(n.Attributes["action"] != null && n.Attributes["caption"] != null)
						{
							string button = n.Attributes["action"].Value;
							strokeIndex = button.IndexOf("::");
							// The action's prefix up to "::" is dropped, for example
							// "xCollection::insert" becomes "insert". That short name is the key
							// for the caption.
							button = button.Substring(strokeIndex + 2);

							// A later button with the same action on the same binding overwrites
							// the earlier caption.
							singleRepeatingSectionCaptions[button] = n.Attributes["caption"].Value;
						}
					}
				}
			}

			if( timer_logger.IsDebugEnabled )
			{
				SVTimerManager.Stop();
			}
			
			trace_logger.Exiting();
		}

        /// <summary>
        /// Processes the XSL structure.
        /// </summary>
        /// <param name="theView">The the view.</param>
        /// <param name="theManifest">The the manifest.</param>
        /// <param name="theViewToDependentFields">The the view to dependent fields.</param>
        /// <param name="theManifestFields">The the manifest fields.</param>
        /// <param name="theRegionalSettings">The the regional settings.</param>
		private void ProcessXslStructure(FormView theView, XmlDocument theManifest, Hashtable theViewToDependentFields, Hashtable theManifestFields, SPRegionalSettings theRegionalSettings)
		{
			trace_logger.Entering();

			// The view file is read once, and the same text feeds both passes below.
			string fileData = SVUtility.ReadFile(theView.Filename);
			// The start time is taken once, so the second timing log shows the total for both
			// passes, not just the second.
			DateTime now = System.DateTime.Now;
            // The view is processed for stylesheet version 3 and then version 6. Each pass works
            // from the same unmodified file text.
            ProcessXslStructure(3, fileData, theView, theManifest, theViewToDependentFields, theManifestFields, theRegionalSettings);
			if( timer_logger.IsDebugEnabled )
			{
				timer_logger.Debug( "Point {1}: {0}", System.DateTime.Now.Subtract(now), "After ProcessXslStructure 3" );
			}
            ProcessXslStructure(6, fileData, theView, theManifest, theViewToDependentFields, theManifestFields, theRegionalSettings);
			if( timer_logger.IsDebugEnabled )
			{
				timer_logger.Debug( "Point {1}: {0}", System.DateTime.Now.Subtract(now), "After ProcessXslStructure 6" );
			}

			trace_logger.Exiting();
		}} }
