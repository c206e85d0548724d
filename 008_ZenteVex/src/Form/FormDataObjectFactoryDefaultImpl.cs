/*
 * Builds a form data object from a data object XML node by looking at its xsf:query child and
 * picking the first adapter it recognises. The order is an xsf:adoAdapter, then an
 * xsf:webServiceAdapter that has an xsf:operation, then a SharePoint list adapter. For the list
 * adapter, the read/write element is tried before the older one. A local processed flag stops
 * later checks once an object has been built. For web services, argument names and values are read
 * from a separate XML file in theDirectory. Returns null when there is no query node or no adapter
 * matches.
 */
#region Namespaces

using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;

using StructureMap;

using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

using ZenteVex.Core;

#endregion

namespace ZenteVex.Form
{
	/// <summary>
	/// Summary description for FormDataObjectFactoryDefaultImpl.
	/// </summary>
	[Pluggable("ZenteVex.Form.FormDataObjectFactoryDefaultImpl", "")]
	public class FormDataObjectFactoryDefaultImpl : IFormDataObjectFactory
	{
		/// <summary>
		/// Three loggers share the class name: a plain one, one prefixed "Trace." for
		/// Entering/Exiting calls, and one prefixed "Timer.".
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		public FormDataObjectFactoryDefaultImpl()
		{
		}

		#region IFormDataObjectFactory Members

		/// <summary>
		/// Passes the command text along with the connection string, so the shared utility can
		/// shape the connection string per command.
		/// </summary>
		private String ProcessConnectionString(String theConnectionString, String theCommand)
		{
			return FormUtility.ProcessConnectionString(theConnectionString, theCommand);
		}


		public IFormDataObject Create(XmlNode theDataObjectNode, XmlNamespaceManager theXmlNamespaceManager, String theDirectory)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Directory: {0}", theDirectory);
			}

			// Stays null unless one of the three adapter branches below succeeds, and that null is
			// what the caller receives.
			IFormDataObject retval = null;

			// this next bit instantiates the query node
			logger.Info("About to query xsf:query.");
			// The xsf prefix must already be registered in theXmlNamespaceManager; an XPath with
			// an unregistered prefix throws rather than returning null.
			System.Xml.XmlNode n = theDataObjectNode.SelectSingleNode(@"xsf:query", theXmlNamespaceManager);
			logger.Info("Queried xsf:query.");
			if (n != null)
			{
				logger.Info("Query of xsf:query returned a node.");

				// In this first case we're testing to see if an ADO data source has been specified
				bool processed = false;
				// Test for the ado adapter
				logger.Info("About to query xsf:adoAdapter.");
				XmlNode m = n.SelectSingleNode(@"xsf:adoAdapter", theXmlNamespaceManager);
				logger.Info("Queried xsf:adoAdapter.");
				if (m != null)
				{
					logger.Info("Query of xsf:adoAdapter returned a node.");
					XmlNode adaptor_node = m;

					// The ADO attributes (name, connectionString, commandText) must all be
					// present, because indexing a missing attribute gives null and reading Value
					// then throws.
					String dataobjectname = theDataObjectNode.Attributes["name"].Value;
					String connectionString = ProcessConnectionString(adaptor_node.Attributes["connectionString"].Value, adaptor_node.Attributes["commandText"].Value);
					String commandText = adaptor_node.Attributes["commandText"].Value;
					String adodataobjectname = adaptor_node.Attributes["name"].Value;

					logger.Info("About to create a FormDataObjectAdoImpl.");
					retval = new FormDataObjectAdoImpl(dataobjectname, connectionString, commandText, adodataobjectname);
					logger.Info("Created a FormDataObjectAdoImpl.");
					processed = true;
				}

				// In this next case we're testing to see if a Web Service data source has been specified
				if (!processed)
				{
					logger.Info("Was not processed.  About to try the Web Service.");
					// Test for web service adaptor
					logger.Info("About to query xsf:webServiceAdapter.");
					// Reuses m, which is null here because the ADO branch did not match.
					m = n.SelectSingleNode(@"xsf:webServiceAdapter", theXmlNamespaceManager);
					logger.Info("Queried xsf:webServiceAdapter.");
					if (m != null)
					{
						logger.Info("Query of xsf:webServiceAdapter return a node.");
						String dataobjectname = theDataObjectNode.Attributes["name"].Value;

						String wsdl = m.Attributes["wsdlUrl"].Value;
						if (logger.IsDebugEnabled)
						{
							logger.Debug("Name: {0}", dataobjectname);
							logger.Debug("WSDL: {0}", wsdl);
						}

						// Now we get the operation
						logger.Info("About to query xsf:operation.");
						XmlNode o = m.SelectSingleNode(@"xsf:operation", theXmlNamespaceManager);
						logger.Info("Queried xsf:operation.");
						// With no xsf:operation, processed stays false and control falls through
						// to the SharePoint checks.
						if (o != null)
						{
							logger.Info("Query of xsf:operation returned a node.");
							String funcName = o.Attributes["name"].Value;


							// Find input node in the data connenction xml
							logger.Info("About to query xsf:input.");
							XmlNode inputNode = o.SelectSingleNode(@"xsf:input", theXmlNamespaceManager);
							logger.Info("Queried xsf:input.");

							// Start empty, so an operation with no xsf:input or an empty source
							// attribute is built with zero arguments.
							object[] argnames = new object[] { };
							object[] argvals = new object[] { };
							if (inputNode != null)
							{
								logger.Info("Query of xsf:input returned a node.");
								if (inputNode.Attributes["source"] != null)
								{
									logger.Info("The source attribute is non-null.");
									string inputSourceFile = inputNode.Attributes["source"].Value;
									if (inputSourceFile != null && inputSourceFile.Length > 0)
									{
										logger.Info("The source attribute is non-zero length.");
										// The directory and file name are joined as plain strings,
										// so theDirectory has to end with a path separator.
										string xmlContent = SVUtility.ReadFile(theDirectory + inputSourceFile);

										// We're going to figure out what prefix is used to qualify the element node tags in
										// the dfs:queryFields, by capturing the first prefix that isn't dfs (since dfs MUST be
										// used for data form solution namespace).

										// Look at the first namespace which isn't the data form solution namespace
										// That will be the prefix used for the repeating group element nodes:
										string elementPrefix = null;

										// Scans the raw text for namespace declarations in textual
										// order and keeps the first prefix other than dfs. For
										// example, with xmlns:dfs="…" then xmlns:tns="…",
										// elementPrefix becomes "tns".
										string pattern = "xmlns:([^=]+)=";
										Match m2 = Regex.Match(xmlContent, pattern);
										while (m2.Success)
										{
											if (m2.Groups[1].Value != "dfs")
											{
												elementPrefix = m2.Groups[1].Value;
												break;
											}
											m2 = m2.NextMatch();
										}

										XmlDocument doc = new XmlDocument();
										doc.LoadXml(xmlContent);

										// The manager built from the loaded document has to know
										// both dfs and elementPrefix for the XPath below to
										// resolve.
										XmlNamespaceManager namespaceManager = FormUtility.LoadXmlNamespace(doc);

										logger.Info("About to query dfs:queryFields.");
										if (logger.IsDebugEnabled)
										{
											logger.Debug("About to query path: //dfs:queryFields/{0}:{1}", elementPrefix, funcName);
										}
										// With prefix "tns" and operation "GetItems", this selects
										// "//dfs:queryFields/tns:GetItems", whose children are the
										// operation's parameters.
										XmlNode fieldsNode = doc.SelectSingleNode(@"//dfs:queryFields/" + elementPrefix + ":" + funcName, namespaceManager);
										logger.Info("Queried dfs:queryFields.");
										ArrayList al = new ArrayList();
										ArrayList al1 = new ArrayList();
										// Builds two parallel lists in document order, so
										// argnames[i] is a child element's name and argvals[i] is
										// its text.
										foreach (XmlNode child in fieldsNode.ChildNodes)
										{
											if (logger.IsDebugEnabled)
											{
												logger.Info("About to add: '{0}' and '{1}'", child.Name, child.InnerText);
											}
											al.Add(child.Name);
											al1.Add(child.InnerText);
										}

										argnames = al.ToArray();
										argvals = al1.ToArray();
									}
								}
							}

							retval = new FormDataObjectWebServiceImpl(dataobjectname, wsdl, funcName, argnames, argvals);
							processed = true;
						}
					}
				}

				// Here we're testing to see if it is a SharePoint source:
				if (!processed)
				{
					String listName = null;

					logger.Info("About to get the query node's parent.");
					// ".." selects the query node's parent, the data object element, whose name
					// becomes the list name.
					XmlNode p = n.SelectSingleNode(@"..", theXmlNamespaceManager);
					logger.Info("Got the query node's parent.");
					if (p != null)
					{
						logger.Info("The dataObject node is non-null.");
						listName = p.Attributes["name"].Value;
						if (logger.IsDebugEnabled)
						{
							logger.Debug("Data object name used as the list name: {0}", listName);
						}
					}

					// Check for a SharePoint adapter:
					// ZenteVex 4.3.1
					const int ZENTEVEX_4_2_CONFIG = 2;
					const int ZENTEVEX_4_3_CONFIG = 3;
					// Use the newest format automatically, with a fall-back
					int configVersion = ZENTEVEX_4_3_CONFIG;
					m = n.SelectSingleNode(@"xsf:sharepointListAdapterRW", theXmlNamespaceManager);
					if (m == null)
					{
						configVersion = ZENTEVEX_4_2_CONFIG;
						m = n.SelectSingleNode(@"xsf:sharepointListAdapter", theXmlNamespaceManager);
					}
					if (m != null)
					{
						XmlNode spadaptor = m;

						if (logger.IsDebugEnabled)
						{
							logger.Debug("Infopath format: {0}", configVersion);
						}
						// The older format names each field twice, as a
						// sharepointName/infopathName pair, and supplies its own site, list GUID
						// and group attributes.
						if (configVersion.Equals(ZENTEVEX_4_2_CONFIG))
						{
							String dataobjectname = theDataObjectNode.Attributes["name"].Value;
							String sitename = spadaptor.Attributes["siteUrl"].Value;
							String listguid = spadaptor.Attributes["sharepointGuid"].Value;
							String ipgroup = spadaptor.Attributes["infopathGroup"].Value;

							ArrayList fieldlist = new ArrayList();
							XmlNodeList nl = spadaptor.SelectNodes(@"xsf:field", theXmlNamespaceManager);
							foreach (XmlNode childNode in nl)
							{
								fieldlist.Add(new String[] { childNode.Attributes["sharepointName"].Value, childNode.Attributes["infopathName"].Value });
							}

							retval = new FormDataObjectSharePointListImpl(dataobjectname, sitename, listguid, listName, ipgroup, fieldlist, configVersion);
							processed = true;
						}
						else if (configVersion.Equals(ZENTEVEX_4_3_CONFIG))
						{
							String dataobjectname = theDataObjectNode.Attributes["name"].Value;
							// The newer format spells the site attribute "siteURL" and the list ID
							// "sharePointListID"; the group is the data object name.
							String sitename = spadaptor.Attributes["siteURL"].Value;
							String listguid = spadaptor.Attributes["sharePointListID"].Value;
							String ipgroup = dataobjectname;

							ArrayList fieldlist = new ArrayList();

							XmlNodeList nl = spadaptor.SelectNodes(@"xsf:field", theXmlNamespaceManager);
							foreach (XmlNode childNode in nl)
							{
								// Only internalName exists here, so it fills both slots of the
								// pair to keep the same two-element shape as the older format.
								fieldlist.Add(new String[] { childNode.Attributes["internalName"].Value, childNode.Attributes["internalName"].Value });
							}

							retval = new FormDataObjectSharePointListImpl(dataobjectname, sitename, listguid, listName, ipgroup, fieldlist, configVersion);
							processed = true;
						}
					}
				}
			}
			// Reached on every path, including the null result.
			trace_logger.Exiting();

			return retval;
		}

		#endregion
	}
}
