/*
 * Finds parameter values on object controls in a form's view layouts that can change between
 * deployments, and records each one as a DeploymentVariantExecutorXPathUpdateImpl that can later
 * rewrite that value. Both scans read the manifest once for each view mainpane, load that view's
 * layout XSL through the solution model, and select object elements by classid. Scan is driven by
 * the definition text given to the constructor. When that text is null or empty, it hands off to
 * LegacyScan, which looks for one fixed classid and its DataSourceName parameter. Found variants
 * are appended to the caller's list.
 */
using System;
using System.Collections;
using System.Xml;
using System.Xml.XPath;
using Talberen.Solution.Properties;

namespace Talberen.Solution
{
	/// <summary>
	/// Scanner implementation for URLs in Form Controls
	/// </summary>
	class DeploymentVariantScannerFormControlsImpl : IDeploymentVariantScanner
	{
		/// <summary>
		/// Newline-separated control definitions; a null or empty value selects LegacyScan.
		/// </summary>
		string _formControlVariants;

		public DeploymentVariantScannerFormControlsImpl(string theFormControlVariants)
		{
			_formControlVariants = theFormControlVariants;
		}

		/// <summary>
		/// Scans a solution for Form Control URLs
		/// </summary>
		/// <param name="theSolutionModel">Solution to scan</param>
		/// <param name="theVariantContainer">Collection to store discovered variants</param>
		public void Scan(SolutionModel theSolutionModel, ArrayList theVariantContainer)
		{
			if (string.IsNullOrEmpty(_formControlVariants))
			{
				LegacyScan(theSolutionModel, theVariantContainer);
				return;
			}

			// open the views and scan each one
			string manifestPath = theSolutionModel.GetManifestPath().FullName;
			XmlDocument Doc = new XmlDocument();
			Doc = SolutionUtility.LoadXmlDocumentFromFile(manifestPath);
			XmlNamespaceManager nm = SolutionUtility.LoadXmlNamespace(Doc);
			// Each mainpane is one view: its parent view element supplies the caption used in the
			// variant summary, and its transform attribute names the layout XSL to load.
			XmlNodeList nodelist = Doc.SelectNodes("/xsf:xDocumentClass/xsf:views/xsf:view/xsf:mainpane", nm);
			// The definition text is split again for every view, so each definition line is tried
			// against each layout.
			foreach (XmlNode mainPane in nodelist)
			{
				string viewCaption = mainPane.ParentNode.Attributes["caption"].Value;
				string transformFile = mainPane.Attributes["transform"].Value;
				string layoutFilepath = theSolutionModel.GetFormViewLayoutXslPath(transformFile).FullName;
				XmlDocument viewDoc = new XmlDocument();
				viewDoc = SolutionUtility.LoadXmlDocumentFromFile(layoutFilepath);

				// each line: control name|class id|comma separated parameter names
				string variantDefinitions = _formControlVariants.TrimEnd();
				// TrimEnd drops only trailing whitespace, so a "\r\n" file leaves '\r' at the end
				// of each line but the last; it is removed from each line before splitting.
				foreach (string variantLine in variantDefinitions.Split('\n'))
				{
					// Lines with fewer than three '|' parts, such as a blank line, are skipped;
					// for example "Lookup|abc|DataSourceName,Url" gives control name "Lookup",
					// class id "abc" and two parameter names, and selects
					// //object[@classid='clsid:abc'].
					string[] variantParts = variantLine.TrimEnd('\r').Split('|');
					if (variantParts.Length >= 3)
					{
						string controlName = variantParts[0];
						string classId = variantParts[1];
						string[] paramNames = variantParts[2].Split(',');
						string controlXPath = "//object[@classid='clsid:" + classId + "']";
						XmlNodeList controlNodes = viewDoc.SelectNodes(controlXPath);
						foreach (XmlNode controlNode in controlNodes)
						{
							// Only controls with an xd:binding attribute are recorded, since the
							// binding is what lets the executor's XPath single out this control
							// among others of the same class.
							XmlAttribute bindingAttribute = controlNode.Attributes["xd:binding"];
							if (bindingAttribute != null)
							{
								foreach (string paramName in paramNames)
								{
									XmlNode paramNode = controlNode.SelectSingleNode("param[@NAME='" + paramName + "']");
									if (paramNode != null)
									{
										XmlAttribute valueAttribute = paramNode.Attributes["VALUE"];
										// A parameter that is missing or has an empty VALUE
										// produces no variant.
										if (valueAttribute != null && !string.IsNullOrEmpty(valueAttribute.Value))
										{
											// The narrower XPath adds the binding so the executor
											// updates only this control; reassigning controlXPath
											// here does not change controlNodes, which was already
											// selected, and it is rebuilt for the next definition
											// line.
											controlXPath = "//object[@classid='clsid:" + classId + "' and @xd:binding='" + bindingAttribute.Value + "']";
											string paramValue = valueAttribute.Value;
											// Doubled braces are collapsed for display, so
											// "{{site}}" becomes "{site}"; the executor doubles
											// them again when it writes the value back.
											paramValue = paramValue.Replace("{{", "{");
											paramValue = paramValue.Replace("}}", "}");
											// Takes the text after the first colon, so "my:field1"
											// gives "field1"; with no colon IndexOf returns -1 and
											// the whole binding is kept.
											string bindingName = bindingAttribute.Value.Substring(bindingAttribute.Value.IndexOf(":") + 1);
											// The view caption is placed in the summary and, with
											// a leading space, passed as the additional source
											// info.
											DeploymentVariant variant = new DeploymentVariantExecutorXPathUpdateImpl(transformFile,
												controlXPath,
												paramName,
												string.Format(Resources.LookupControlSummary, controlName, paramName, viewCaption + " " + bindingName),
												string.Format(Resources.LookupControlDetail, controlName, paramName, bindingAttribute.Value),
												paramValue, " " + viewCaption);
											theVariantContainer.Add(variant);
										}
									}
								}
							}
						}
					}
				}
			}
		}

        /// <summary>
        /// Legacy method to scan a solution for Form Control URLs
        /// </summary>
        /// <param name="theSolutionModel">Solution to scan</param>
        /// <param name="theVariantContainer">Collection to store discovered variants</param>
        public void LegacyScan(SolutionModel theSolutionModel, ArrayList theVariantContainer)
        {
            // open the views and scan each one
            string manifestPath = theSolutionModel.GetManifestPath().FullName;
            XmlDocument Doc = new XmlDocument();
            Doc = SolutionUtility.LoadXmlDocumentFromFile(manifestPath);
            XmlNamespaceManager nm = SolutionUtility.LoadXmlNamespace(Doc);
            XmlNodeList nodelist = Doc.SelectNodes("/xsf:xDocumentClass/xsf:views/xsf:view/xsf:mainpane", nm);
            foreach (XmlNode mainPane in nodelist)
            {
                String transformFile = mainPane.Attributes["transform"].Value;
                string layoutFilepath = theSolutionModel.GetFormViewLayoutXslPath(transformFile).FullName;
                XmlDocument viewDoc = new XmlDocument();
                viewDoc = SolutionUtility.LoadXmlDocumentFromFile(layoutFilepath);
                // The legacy scan knows only this one classid and reads only its DataSourceName
                // parameter.
                XmlNodeList lookupnodelist = viewDoc.SelectNodes("//object[@classid='clsid:ed8a9c11-ba06-484b-8f87-902d6d002746']");
                foreach (XmlNode lookupNode in lookupnodelist)
                {
                    XmlNode LookupNode = lookupNode.SelectSingleNode("param[@NAME='DataSourceName']");
                    if (LookupNode != null)
                    {
                        if (lookupNode.Attributes["xd:binding"] != null)
                        {
                            XmlAttribute tagAttribute = lookupNode.Attributes["xd:binding"];
                            if (tagAttribute != null)
                            {
                                string TagValue = tagAttribute.Value;
                                tagAttribute = LookupNode.Attributes["VALUE"];
                                // Unlike Scan, an empty VALUE still yields a variant here, and the
                                // summary carries no view location.
                                if (tagAttribute != null)
                                {
                                    string LookupParameter = tagAttribute.Value;
                                    // As in Scan, the executor's XPath pins the control by its
                                    // binding so that SetValue touches only this control.
                                    DeploymentVariant variant = new DeploymentVariantExecutorXPathUpdateImpl(transformFile,
                                        "//object[@classid='clsid:ed8a9c11-ba06-484b-8f87-902d6d002746' and @xd:binding='" + TagValue + "']",
                                        "DataSourceName",
                                        string.Format(Resources.LookupControlSummary, "Lookup","DataSourceName",""),
                                        string.Format(Resources.LookupControlDetail, "Lookup", "DataSourceName",TagValue),
                                        LookupParameter, "");
                                    theVariantContainer.Add(variant);
                                }

                            }
                        }
                    }
                }
            }
        }




    }
}
