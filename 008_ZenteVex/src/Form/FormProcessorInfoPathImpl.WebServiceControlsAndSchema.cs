using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Resources;
using System.Reflection;
using System.Collections;
using System.Runtime.Serialization.Formatters.Binary;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;

namespace ZenteVex.Form
{
public partial class FormProcessorInfoPathImpl : IFormProcessor
{
	/// <summary>
	/// Process all Talberen Web Service Controls.
	/// </summary>
	/// <param name="theXmlDocument">The output of the xsl transformation.</param>
	/// <param name="theManager">An XmlNamespaceManager referencing theXmlDocument.</param>
	/// <param name="theFormView">The current FormView.</param>
	/// <param name="theXmlPrefix">The current XML prefix.</param>
	/// <param name="theManifest">The xsl that created theXmlDocument.</param>
	private void ProcessTalberenWebServiceControls(XmlDocument theXmlDocument, XmlNamespaceManager theManager, FormView theFormView, string theXmlPrefix, XmlDocument theManifest)
	{
		trace_logger.Entering();
		if (logger.IsDebugEnabled)
		{
			logger.Debug("View Name: {0}", theFormView.Viewname);
			logger.Debug("Xml Prefix: {0}", theXmlPrefix);
		}
		// Only <object> elements with this exact classid are treated as web service controls.
		// SelectNodes returns an empty list rather than null when nothing matches, so the array
		// written below is then simply "[ ]".
		XmlNodeList aTalberenWebServiceControls = theXmlDocument.SelectNodes("//object[@classid='clsid:69ed8d10-26d0-4f5a-9670-28b9b0892e4b']", theManager);
		StringWriter aBuilder = new StringWriter();
		aBuilder.WriteLine("var SVFormInternalFieldChangeTalberenWebServices =");
		aBuilder.WriteLine("[");
		bool aComma = false;
		// The table is rebuilt for every view, so after this call it holds only the controls of
		// the current view. ProcessFormZombie later saves it with the prepared settings for that
		// view.
		talberenWebServiceControls = new Hashtable();
		if (aTalberenWebServiceControls != null)
		{
			logger.Info("BRANCH: Found one or more Talberen Web Service Controls.  About to process.");
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Node Count: {0}", aTalberenWebServiceControls.Count);
			}
			FileInfo aFileInfo = new FileInfo(theFormView.Filename);
			string aViewDirectory = aFileInfo.Directory.ToString();
			string aWhat = null;
			// The view directory is cut back by four backslashes, and everything after the fourth
			// one from the end is kept. For example, "C:\a\b\c\d\e" gives "b\c\d\e". A path with
			// fewer than four separators leaves aWhat null.
			int aPos = aViewDirectory.LastIndexOf("\\");
			if (aPos != -1)
			{
				aPos = aViewDirectory.LastIndexOf("\\", aPos - 1);
				if (aPos != -1)
				{
					aPos = aViewDirectory.LastIndexOf("\\", aPos - 1);
					if (aPos != -1)
					{
						aPos = aViewDirectory.LastIndexOf("\\", aPos - 1);
						if (aPos != -1)
						{
							aWhat = aViewDirectory.Substring(aPos + 1);
						}
					}
				}
			}
			// aWhat is passed into every generated button call, so a directory that does not have
			// the expected depth stops the whole view rather than producing buttons with an empty
			// argument.
			if (aWhat == null)
			{
				throw new System.Exception(rm.GetString("Form.FormDefaultImpl.ViewDirectoryFormatError"));
			}
			foreach (XmlNode aControl in aTalberenWebServiceControls)
			{
				// The control is useless without a non-empty xd:binding, because that binding is
				// the key in talberenWebServiceControls and the XPath handed to the script.
				if(aControl.Attributes["xd:binding"] == null 
					|| aControl.Attributes["xd:binding"].Value == null 
					|| aControl.Attributes["xd:binding"].Value.Length == 0)
				{
					throw new System.Exception(String.Format(rm.GetString("Form.FormDefaultImpl.LookupControlFormatError"), "SAP Web Service"));
				}

				string aBindingProperty = aControl.Attributes["xd:bindingProperty"] == null ? "" : aControl.Attributes["xd:bindingProperty"].Value;
				string aLookupBinding = aControl.Attributes["xd:binding"].Value;
				if(logger.IsDebugEnabled)
				{
					logger.Debug("About to process Talberen Web Service Control with binding '{0}'.", aLookupBinding);
				}
				// A binding property other than "value" is only logged as a warning. Processing
				// continues, and the comparison ignores case.
				if (aBindingProperty.ToLower() != "value")
				{
					string aWarnMsg = string.Format(rm.GetString("Form.FormProcessorInfoPathImpl.BindingPropertyWarning"), aLookupBinding, aBindingProperty, "clsid:ed8a9c11-ba06-484b-8f87-902d6d002746");
					logger.Warn(aWarnMsg);
				}
				// The curly braces make this an attribute value template once the markup is used
				// as XSL. At run time it expands to the SVFormElementId of the bound node.
				string aSvElementId = "{" + aLookupBinding + "/@SVFormElementId}";
				Hashtable aTable = new Hashtable();
				ArrayList aParamNames = new ArrayList();
				aParamNames.Add("WebServiceName");
				aParamNames.Add("WebServiceNameArray");
				aParamNames.Add("ButtonLabel");
				aParamNames.Add("RunWhenButtonPressed");
				aParamNames.Add("RunWhenFormLoads");
				aParamNames.Add("RunWhenFieldChanges");
				aParamNames.Add("AutoRunField");
				aParamNames.Add("Ordinal");
				// A parameter is recorded only when its <param> child exists. A param without a
				// VALUE attribute throws here. Add throws on a duplicate key, but the names in
				// this list are distinct.
				foreach (string aParamName in aParamNames)
				{
					XmlNode aParamNameNode = aControl.SelectSingleNode("param[@NAME='" + aParamName + "']", theManager);
					if (aParamNameNode != null)
					{
						string aParamValue = aParamNameNode.Attributes["VALUE"].Value;
						if (logger.IsDebugEnabled)
						{
							logger.Debug("Key: {0}, Value: {1}", aParamName, aParamValue);
						}
						if (aParamValue != null)
						{
							aTable.Add(aParamName, aParamValue);
						}
					}
				}
				// Values are compared with a case-sensitive match against "True", so "true" or
				// "TRUE" counts as false.
				if ((string)aTable["RunWhenButtonPressed"] == "True")
				{
					// Every argument is script-encoded because it is placed inside single-quoted
					// JavaScript string literals. The trailing "return false" stops the click from
					// also submitting the page.
					string aFunction = "SVFormProcessTalberenWebService('"
						+ SVUtility.ScriptEncode(aLookupBinding)
						+ "', '"
						+ SVUtility.ScriptEncode(aWhat)
						+ "', '"
						+ SVUtility.ScriptEncode(theFormView.Viewname)
						+ "', '"
						+ SVUtility.ScriptEncode(aSvElementId)
						+ "'"
						+ "); return false";
					
					logger.Info("About to create the 'button' element.");
					XmlNode aXmlNode = theXmlDocument.CreateElement("button");
					logger.Info("Created the 'button' element.");
					
					logger.Info("About to create the 'onclick' attribute.");
					XmlAttribute aOnclickAttribute = theXmlDocument.CreateAttribute("onclick");
					logger.Info("Created the 'onclick' attribute.");
					
					logger.Info("About to set the onclick value.");
					aOnclickAttribute.Value = "javascript:" + aFunction + ";";
					logger.Info("Set the onclick value.");
					
					if (logger.IsDebugEnabled)
					{
						logger.Debug("onclick value: {0}", aOnclickAttribute.Value);
					}
					
					logger.Info("About to append the attribute.");
					aXmlNode.Attributes.Append(aOnclickAttribute);
					logger.Info("Appended the attribute.");
					
					logger.Info("About to create the 'onfocus' attribute.");
					XmlAttribute aOnfocusAttribute = theXmlDocument.CreateAttribute("onfocus");
					logger.Info("Created the 'onfocus' attribute.");
					
					logger.Info("About to set the attribute.");
					aOnfocusAttribute.Value = "javascript:SVFormInternalOnSetFocus(this)";
					logger.Info("Set the attribute.");
					
					logger.Info("About to append the attribute.");
					aXmlNode.Attributes.Append(aOnfocusAttribute);
					logger.Info("Appended the attribute.");
					
					logger.Info("About to set the label.");
					string aLabel = (string)aTable["ButtonLabel"];
					// A missing or empty ButtonLabel falls back to "Submit".
					if (aLabel == null || aLabel.Length == 0)
					{
						aLabel = "Submit";
					}
					aXmlNode.InnerText = aLabel;
					logger.Info("Set the label.");
					
					logger.Info("About to create the 'type' attribute.");
					XmlAttribute aTypeAttribute = theXmlDocument.CreateAttribute("type");
					logger.Info("Created the 'type' attribute.");
					
					logger.Info("About to set the attribute.");
					// type="button" keeps the browser from treating the element as a submit
					// button, which is its default type inside a form.
					aTypeAttribute.Value = "button";
					logger.Info("Set the attribute.");
					
					logger.Info("About to append the attribute.");
					aXmlNode.Attributes.Append(aTypeAttribute);
					logger.Info("Appended the attribute.");
					
					logger.Info("About to make the final HTML changes.");
					// Do not fix Composer button
					if (!isComposerForm)
					{
						aControl.ParentNode.ReplaceChild(aXmlNode, aControl);
					}
					logger.Info("Made the final HTML changes.");
				}
				else
				{
					// Controls that do not run on button press are removed from the page entirely.
					// Their settings are still kept for load-time or field-change runs.
					aControl.ParentNode.RemoveChild(aControl);
				}
				if ((string)aTable["RunWhenFieldChanges"] == "True")
				{
					string aField = (string)aTable["AutoRunField"];
					// A field-change entry is written only when AutoRunField is non-empty. The
					// field path is always given the "my:" prefix, whatever theXmlPrefix is.
					if (aField != null && aField.Length > 0)
					{
						// The comma is placed before every entry except the first, so the
						// generated array never ends in a trailing comma.
						if (aComma)
						{
							aBuilder.WriteLine(",");
						}
						aBuilder.Write("\t{ path: '");
						aBuilder.Write("my:" + aField);
						aBuilder.Write("', lookupXPath: '");
						aBuilder.Write(aLookupBinding);
						aBuilder.Write("' }");
						aComma = true;
					}
				}
				logger.Info("About to add the hashtable.");
				// Bindings act as keys. A second control with the same binding overwrites the
				// earlier entry, but both still get their own button or array entry.
				talberenWebServiceControls[aLookupBinding] = aTable;
				logger.Info("Added the hashtable.");
			}
		}
		aBuilder.WriteLine("");
		aBuilder.WriteLine("];");
		aBuilder.Close();
		// The JavaScript is stored even when no controls were found, so the page always declares
		// the array, possibly empty.
		fieldChangeTalberenWebServiceJavascript = aBuilder.ToString();
		trace_logger.Exiting();
	}
	/// <summary>
	/// This code processes custom controls that bind to an XPath and
	/// have a custom set of parameters.
	/// </summary>
	/// <param name="theXmlDocument">The XML Document that was produced by the XSL that was passed into XslCompiledTransform at runtime.</param>
	/// <param name="theManager">An XmlNamespaceManager that represents theXmlDocument.</param>
	/// <param name="theClsId">The class id to look for in the theXmlDocument</param>
	/// <param name="theParamNames">The names of the parameters to search for - these are parameters where the value is known and by looking at the XSL, the XPath that corresponds to the control is known at design time.</param>
	/// <param name="theXPathParamNames">A string array containing the param names that correspond to parameters that are XPaths. The XPaths will be written with the designated prefix.</param>
	/// <param name="theXmlPrefix">The prefix that is used to define the schema of the document that theXmlDocument represents.</param>
	/// <param name="theList">An ArrayList where the result of the processing will be stored.</param>
	/// <returns>The number of controls found.</returns>
	private int ProcessCustomControl(XmlDocument theXmlDocument, XmlNamespaceManager theManager, string theClsId, string[] theParamNames, string[] theXPathParamNames, string theXmlPrefix, ArrayList theList)
	{
		trace_logger.Entering();
		int aCount = 0;
		// theClsId is inserted without its braces and after "clsid:", to match the classid
		// attribute format used in the markup.
		XmlNodeList aCustomControlList = theXmlDocument.SelectNodes("//object[@classid='clsid:" + theClsId + "']", theManager);
		if (aCustomControlList != null)
		{
			foreach (XmlNode aCustomControlNode in aCustomControlList)
			{
				string aBindingProperty = aCustomControlNode.Attributes["xd:bindingProperty"] == null ? "" : aCustomControlNode.Attributes["xd:bindingProperty"].Value;
				string aBinding = aCustomControlNode.Attributes["xd:binding"] == null ? "" : aCustomControlNode.Attributes["xd:binding"].Value;

				// This check is case-sensitive, unlike the web service check above, so "value" in
				// lower case also produces a warning.
				if (aBindingProperty != "Value")
				{
					string aWarnMsg = string.Format(rm.GetString("Form.FormProcessorInfoPathImpl.BindingPropertyWarning"), aBinding, aBindingProperty, "clsid:" + theClsId);
					logger.Warn(aWarnMsg);
				}

				// The count includes controls whose binding is missing. Every matching object adds
				// exactly one table to theList.
				aCount++;
				// Process Params
				Hashtable aTable = new Hashtable();
				if (theParamNames != null)
				{
					foreach (string aParamName in theParamNames)
					{
						if (logger.IsDebugEnabled)
						{
							logger.Debug("About to process parameter: {0}", aParamName);
						}
						XmlNode aParamNode = aCustomControlNode.SelectSingleNode("param[@NAME='" + aParamName + "']", theManager);
						if (aParamNode != null)
						{
							string aParamValue = aParamNode.Attributes["VALUE"].Value;
							if (aParamValue != null)
							{
								if (logger.IsDebugEnabled)
								{
									logger.Debug("Parameter value: {0} = {1}", aParamName, aParamValue);
								}
								aTable.Add(aParamName, aParamValue);
							}
						}
					}
				}
				// Add the binding
				if (aCustomControlNode.Attributes["xd:binding"] != null && aCustomControlNode.Attributes["xd:binding"].Value != null)
				{
					if (logger.IsDebugEnabled)
					{
						logger.Debug("xd:binding = {0}", aCustomControlNode.Attributes["xd:binding"].Value);
					}
					aTable.Add("xd:binding", aCustomControlNode.Attributes["xd:binding"].Value.ToString());
				}

				if (theXPathParamNames != null)
				{
					foreach (string aXPathParamName in theXPathParamNames)
					{
						if (logger.IsDebugEnabled)
						{
							logger.Debug("About to process XPath Parameter: {0}", aXPathParamName);
						}
						XmlNode aXPathParamNode = aCustomControlNode.SelectSingleNode("param[@NAME='" + aXPathParamName + "']", theManager);
						if (aXPathParamNode != null)
						{
							string aXPathParamValue = aXPathParamNode.Attributes["VALUE"].Value;
							if (aXPathParamValue != null && aXPathParamValue.Length > 0)
							{
								if (logger.IsDebugEnabled)
								{
									logger.Debug("Parameter value: {0} = {1}", aXPathParamName, aXPathParamValue);
								}

								// Only the Pool parameter of this one control class may list
								// several comma-separated XPaths. It is stored as a string array,
								// while every other XPath parameter is stored as a string.
								if (theClsId == "04a9296b-e40b-4e09-836a-4fe85c674f9a" && aXPathParamName == "Pool")
								{
									
									string[] multi_pool = aXPathParamValue.Split(',');

									if (multi_pool != null && multi_pool.Length > 0)
									{							
										 for (int pool_xc = 0; pool_xc < multi_pool.Length; pool_xc++) 
										 {

											string one_pool = multi_pool[pool_xc];

											one_pool = one_pool.Trim();

											// A relative name is made absolute. The prefix is
											// added only when no prefix is present. For example,
											// with prefix "my", "Approver" becomes
											// "//my:Approver", "ns:Approver" becomes
											// "//ns:Approver", and "/my:A" stays unchanged.
											if (!one_pool.StartsWith("/"))
											{
												if (one_pool.IndexOf(":") == -1)
												{
													one_pool = theXmlPrefix + ":" + one_pool;
												}

												one_pool = "//" + one_pool;

											}										

											multi_pool[pool_xc] = one_pool;
											 
										}

									}
									else
									{
										multi_pool =  new string[0];
									}

									aTable.Add(aXPathParamName, multi_pool);
								}
								else
								{
									if (!aXPathParamValue.StartsWith("/"))
									{
										if (aXPathParamValue.IndexOf(":") == -1)
										{
											aXPathParamValue = theXmlPrefix + ":" + aXPathParamValue;
										}

										aXPathParamValue = "//" + aXPathParamValue;
									}
									aTable.Add(aXPathParamName, aXPathParamValue);
								}

							}
						}
					}
				}

				theList.Add(aTable);
			}
		}

		trace_logger.Exiting();
		return aCount;
	}
	/// <summary>
	/// This method builds a FormZombie from the processed form data
	/// and then persists it to the zombie file of the given view.
	/// </summary>
	/// <param name="theView">The View whose name identifies the zombie file.</param>
	private void ProcessFormZombie(FormView theView)
	{
		trace_logger.Entering();
		if (timer_logger.IsDebugEnabled)
		{
			SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name);
		}
		if (logger.IsDebugEnabled)
		{
			logger.Debug("View: {0}", theView);
		}
		Hashtable aFormCompletionDelegationHash = null;
		if (formCompletionDelegationControls != null && formCompletionDelegationControls.Count > 0)
		{
			// Only the first form completion delegation control is kept. Any further ones are
			// ignored.
			aFormCompletionDelegationHash = (Hashtable)formCompletionDelegationControls[0];
		}
		FormZombie zombie = new FormZombie(repeatingSections,
			calculatedJavascript,
			actionJavascript,
			customValidationsJavascript,
			currentUserControls,
			formNameControls,
			assignmentControls,
			workflowParticipantControls,
			myPrefix,
			nonBlankFields,
			lookupControls,
			talberenWebServiceControls,
			elements,
			attachmentControls,
			currencyInfo,
			formHierarchyControls,
			formDataExchangeControls,
			commentControls,
			queryControls,
			fieldChangeLookupJavascript,
			fieldChangeTalberenWebServiceJavascript,
			fieldChangeQueryJavascript,
			fieldChangePoolJavascript,
			includeComments,
			includeAssignments,
			includeProcesses,
			includeAttachments,
			dependentFields,
			fields,
			sharePointUsersControls,
			formValidationControls,
			formValidationJavascript,
			attachmentValidationJavascript,
			repeatingSectionCaptions,
			sharePointUserMapControls,
			urlControls,
			historyControls,
			solutionVersion,
			templateXml,
			buttonList,
			aFormCompletionDelegationHash,
			objTalberenF4Help,
			webServiceLookupControls,
			isComposerForm,
			fieldPacks);
		// Each view has its own file, so this must run once per view, after all other processing
		// for that view has filled in the fields.
		string zFileName = FormUtility.FormZombieFileName(directory, theView.Viewname);
		if (logger.IsDebugEnabled)
		{
			logger.Debug("About to open file: {0}", zFileName);
		}
		// OpenWrite does not truncate the file. If the new data is shorter than the existing file,
		// old bytes remain after it. The stream is also not closed if Serialize throws.
		Stream aStream = File.OpenWrite(zFileName);
		BinaryFormatter aBinaryFormatter = new BinaryFormatter();
		aBinaryFormatter.Serialize(aStream, zombie);
		aStream.Close();
		if (timer_logger.IsDebugEnabled)
		{
			SVTimerManager.Stop();
		}
		trace_logger.Exiting();
	}
	/// <summary>
	/// This will copy the sample data file from the current publication
	/// area to some other area where it will be used as a template.
	/// </summary>
	/// <param name="theSampleDataFile">The name of the sample data file.</param>
	private void ProcessSampleFile(string theSampleDataFile)
	{
		// We need to add the xmlns:msxsl to the sample data file so that we can use XPath fns.
		string aFileContent = SVUtility.ReadFile(directory + sampleDataFile);
		// The namespace declaration is inserted before the first ">" in the file. If the file
		// starts with an XML declaration or a comment, it lands there instead of on the root
		// element. A file with no ">" is not written at all.
		int aMyns = aFileContent.IndexOf(">");
		if (aMyns != -1)
		{
			aFileContent = aFileContent.Substring(0, aMyns) + " xmlns:msxsl=\"urn:schemas-microsoft-com:xslt\"" + aFileContent.Substring(aMyns);
			SVUtility.WriteFile(directory + theSampleDataFile, aFileContent);
		}
	}
	/// <summary>
	/// This method runs all xsl modifications on every view and
	/// persists the processed form data of each view.
	/// </summary>
	/// <param name="theManifest">The "form.xml" schema file.</param>
	private void ProcessXslModifications(XmlDocument theManifest, SVConfigurationContext theConfigurationContext, string thePublicPath)
	{
		trace_logger.Entering();
		if (timer_logger.IsDebugEnabled)
		{
			SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name);
		}
		DateTime startTiming = System.DateTime.Now;
		// These two tables are shared across all views, so entries from earlier views stay visible
		// to ProcessXslStructure for later ones.
		Hashtable repeatingSectionList = new Hashtable();
		Hashtable repeatingCaptionPosition = new Hashtable();
		// The steps run in a fixed order for each view. ProcessSchema comes before
		// ProcessXslStructure and the custom controls, and ProcessFormZombie comes last because it
		// saves the fields that the earlier steps filled in.
		foreach (FormView aView in viewFiles)
		{
			if (timer_logger.IsDebugEnabled)
			{
				timer_logger.Debug("Point {1}: {0}", System.DateTime.Now.Subtract(startTiming), aView.Viewname + ": A");
			}
			ProcessXslExpressionBox(aView);
			if (timer_logger.IsDebugEnabled)
			{
				timer_logger.Debug("Point {1}: {0}", System.DateTime.Now.Subtract(startTiming), aView.Viewname + ": A.1");
			}
			ProcessXslTextBox(aView, theManifest);
			if (timer_logger.IsDebugEnabled)
			{
				timer_logger.Debug("Point {1}: {0}", System.DateTime.Now.Subtract(startTiming), aView.Viewname + ": A.2");
			}
			ProcessXslBulletedList(aView, theManifest);
			if (timer_logger.IsDebugEnabled)
			{
				timer_logger.Debug("Point {1}: {0}", System.DateTime.Now.Subtract(startTiming), aView.Viewname + ": B");
			}
			ProcessXslDatePickerTextBox(aView);
			if (timer_logger.IsDebugEnabled)
			{
				timer_logger.Debug("Point {1}: {0}", System.DateTime.Now.Subtract(startTiming), aView.Viewname + ": C");
			}
			ProcessXslRepeatingCaptions(aView, theManifest);
			ProcessXslRepeatingTable(aView, theManifest);
			if (timer_logger.IsDebugEnabled)
			{
				timer_logger.Debug("Point {1}: {0}", System.DateTime.Now.Subtract(startTiming), aView.Viewname + ": D");
			}
			ProcessXslRepeatingSection(aView, theManifest);
			if (timer_logger.IsDebugEnabled)
			{
				timer_logger.Debug("Point {1}: {0}", System.DateTime.Now.Subtract(startTiming), aView.Viewname + ": E");
			}
			ProcessSchema();
			if (timer_logger.IsDebugEnabled)
			{
				timer_logger.Debug("Point {1}: {0}", System.DateTime.Now.Subtract(startTiming), aView.Viewname + ": F");
			}
			ProcessXslStructure(aView, theManifest, repeatingSectionList, repeatingCaptionPosition, theConfigurationContext.svDT.RegionalSettings);
			if (timer_logger.IsDebugEnabled)
			{
				timer_logger.Debug("Point {1}: {0}", System.DateTime.Now.Subtract(startTiming), aView.Viewname + ": G");
			}
			ProcessXslImages(aView, theConfigurationContext, thePublicPath);
			if (timer_logger.IsDebugEnabled)
			{
				timer_logger.Debug("Point {1}: {0}", System.DateTime.Now.Subtract(startTiming), aView.Viewname + ": H");
			}
			ProcessZenteVexCustomControls(aView, theManifest);
			if (timer_logger.IsDebugEnabled)
			{
				timer_logger.Debug("Point {1}: {0}", System.DateTime.Now.Subtract(startTiming), aView.Viewname + ": I");
			}
			ProcessButtonPressHandler(aView);
			if (timer_logger.IsDebugEnabled)
			{
				timer_logger.Debug("Point {1}: {0}", System.DateTime.Now.Subtract(startTiming), aView.Viewname + ": J");
			}
			ProcessUrlControls(aView);
			if (timer_logger.IsDebugEnabled)
			{
				timer_logger.Debug("Point {1}: {0}", System.DateTime.Now.Subtract(startTiming), aView.Viewname + ": K");
			}
			ProcessFormZombie(aView);
			if (timer_logger.IsDebugEnabled)
			{
				timer_logger.Debug("Point {1}: {0}", System.DateTime.Now.Subtract(startTiming), aView.Viewname + ": L");
			}
		}
		if (timer_logger.IsDebugEnabled)
		{
			SVTimerManager.Stop();
		}
		trace_logger.Exiting();
	}
	/// <summary>
	/// This method gets the name of the nearest xsd:element ancestor
	/// of the given node.
	/// </summary>
	/// <param name="theNode">The node whose ancestors are searched.</param>
	private string GetXPathParent(XmlNode theNode)
	{
		string aName = null;
		while (theNode != null)
		{
			// The starting node itself is never checked. If no xsd:element ancestor exists,
			// null is returned.
			theNode = theNode.ParentNode;
			if (theNode != null && theNode.Name == "xsd:element")
			{
				aName = theNode.Attributes["name"].Value;
				break;
			}
		}
		return aName;
	}
	/// <summary>
	/// This method gets an XPath corresponding to the XML file that
	/// created the node when XSL Transformation was last executed.
	/// </summary>
	/// <param name="theXmlDocument">The node containing the schema that created the XSL.</param>
	/// <param name="theNamespaceManager">The namespace manager, used in calls to SelectSingleNode or SelectNodeList.</param>
	/// <param name="thePrefix">The namespace prefix that will appear in the returned XPath.</param>
	/// <param name="theElementNode">The node whose value identifies the control's name in the XSL.</param>
	private string GetXPath(XmlDocument theXmlDocument, XmlNamespaceManager theNamespaceManager, string thePrefix, XmlNode theElementNode)
	{
		string aXPathValue = "";
		string aName = theElementNode.Attributes["name"].Value;
			aXPathValue = thePrefix + ":" + aName;
			// This walks up the chain of element references. For example, if "a" is referenced
			// inside element "b", and "b" is referenced inside element "c", the result is
			// "/my:c/my:b/my:a". Only the first reference is followed at each level, and a cycle
			// in the references would loop forever.
			XmlNode aNode = theXmlDocument.SelectSingleNode("//xsd:element[@ref='" + thePrefix + ":" + aName + "']", theNamespaceManager);
			while (aNode != null)
			{
				string aXPathParentValue = GetXPathParent(aNode);
				if (aXPathParentValue != null)
				{
					aName = aXPathParentValue;
					aXPathValue = thePrefix + ":" + aXPathParentValue + "/" + aXPathValue;
				}
				else
				{
					break;
				}
				aNode = theXmlDocument.SelectSingleNode("//xsd:element[@ref='" + thePrefix + ":" + aName + "']", theNamespaceManager);
			}
			aXPathValue = "/" + aXPathValue;
		return aXPathValue;
	}
	/// <summary>
	/// This method will take the "form.xsd" file and identify
	/// all the XPaths that are required to be present in the form.xml
	/// and load them to a data structure.
	/// </summary>
	private void ProcessSchema()
	{
		trace_logger.Entering();
		if (timer_logger.IsDebugEnabled)
		{
			SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name);
		}
		XmlDocument aXmlDocument = new XmlDocument();
		aXmlDocument.Load(directory + schemaFile);
		XmlNamespaceManager manager = FormUtility.LoadXmlNamespace(aXmlDocument);
		XmlNode rootNode = aXmlDocument.SelectSingleNode("/xsd:schema", manager);
		ArrayList aNonBlankFields = new ArrayList();
		ArrayList aElements = new ArrayList();
		ArrayList aElementTypes = new ArrayList();
		if (rootNode != null)
		{
			string aPrefix = "";
			string aTargetNameSpace = rootNode.Attributes["targetNamespace"].Value;
			for (int i = 0; i < rootNode.Attributes.Count; i++)
			{
				// The prefix is the xmlns alias bound to targetNamespace. If none matches, aPrefix
				// stays empty and the queries below look for ":requiredString".
				if (rootNode.Attributes[i].Name.StartsWith("xmlns:") && rootNode.Attributes[i].Value == aTargetNameSpace)
				{
					aPrefix = rootNode.Attributes[i].Name;
					int aPos = aPrefix.IndexOf(":");
					if (aPos != -1)
					{
						aPrefix = aPrefix.Substring(aPos + 1);
						break;
					}
				}
			}
			// topLevelElement is set only once. It comes from the name on the schema's first
			// child, and "myFields" is used when that child has no name. It keeps its value across
			// views.
			if (topLevelElement == null)
			{
				XmlNode pfNode = rootNode.FirstChild;
				if (pfNode != null && pfNode.Attributes != null && pfNode.Attributes["name"] != null)
				{
					topLevelElement = pfNode.Attributes["name"].Value;
				}
				else
				{
					topLevelElement = "myFields";
				}
			}

			//<xsd:element name="OfficialTittle" type="my:requiredString"/>
			XmlNodeList aRequiredElements = aXmlDocument.SelectNodes("//xsd:element[@type='" + aPrefix + ":requiredString']", manager);
			if (aRequiredElements != null && aRequiredElements.Count > 0)
			{
				for (int i = 0; i < aRequiredElements.Count; i++)
				{
					aNonBlankFields.Add(this.GetXPath(aXmlDocument, manager, aPrefix, aRequiredElements[i]));
				}
			}

			//xsd:duration, xsd:dateTime, xsd:time, xsd:date, xsd:gYearMonth, xsd:gYear, xsd:gMonthDay, xsd:gMonth, xsd:gDay
			aRequiredElements = aXmlDocument.SelectNodes("//xsd:element[@type!='" + aPrefix + ":requiredString' and @type!='xsd:string' and (not(@nillable) or @nillable != 'true')]", manager);
			if (aRequiredElements != null && aRequiredElements.Count > 0)
			{
				for (int i = 0; i < aRequiredElements.Count; i++)
				{					
					aNonBlankFields.Add(this.GetXPath(aXmlDocument, manager, aPrefix, aRequiredElements[i]));
				}
			}
			//<xsd:element name="RuleDescription" form:field="RuleDescription" form:fieldType="text" minOccurs="0"/>
			aRequiredElements = aXmlDocument.SelectNodes("//xsd:element", manager);
			if (aRequiredElements != null && aRequiredElements.Count > 0)
			{
				for (int i = 0; i < aRequiredElements.Count; i++)
				{
					// Elements that only have a ref attribute are skipped, so elements and
					// elementTypes stay aligned by index. A missing type is recorded as "unknown".
					if (aRequiredElements[i].Attributes != null && aRequiredElements[i].Attributes["name"] != null)
					{						
						aElements.Add(aRequiredElements[i].Attributes["name"].Value);
						if (aRequiredElements[i].Attributes["type"] != null)
						{
							aElementTypes.Add(aRequiredElements[i].Attributes["type"].Value);
						}
						else
						{
							aElementTypes.Add("unknown");
						}
					}
				}
			}
		}
		nonBlankFields = (string[])aNonBlankFields.ToArray(typeof(string));
		elements = (string[])aElements.ToArray(typeof(string));
		elementTypes = (string[])aElementTypes.ToArray(typeof(string));
		if (timer_logger.IsDebugEnabled)
		{
			SVTimerManager.Stop();
		}
		trace_logger.Exiting();
	}
}
}
