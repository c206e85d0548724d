using System;
using System.IO;
using System.Xml;

namespace Talberen.Solution
{
	/// <summary>
	/// Executor implementation for URL in Form Controls
	/// </summary>
	public class DeploymentVariantExecutorXPathUpdateImpl : DeploymentVariantExecutor
	{
		/// <summary>
		/// Transform file name, resolved against the temp or real layout folder when the value is
		/// set.
		/// </summary>
		string filename;
		string path;
		string attribute;


		public DeploymentVariantExecutorXPathUpdateImpl()
		{
		}


		public DeploymentVariantExecutorXPathUpdateImpl(string theFilename, string thePath, string theAttribute,
			string theSummary, string theDetail, string theDefaultValue, string AdditionalSourceInfo)
			: base(theSummary, theDetail, theDefaultValue, DeploymentVariantSource.Form.ToString())
		{
			filename = theFilename;
			path = thePath;
			attribute = theAttribute;
		}


		public string Filename
		{
			get
			{
				return filename;
			}
			set
			{
				filename = value;
			}
		}

		public string Path
		{
			get
			{
				return path;
			}
			set
			{
				path = value;
			}
		}

		public string Attribute
		{
			get
			{
				return attribute;
			}
			set
			{
				attribute = value;
			}
		}

		/// <summary>
		/// Sets a new value for the variant
		/// </summary>
		/// <param name="theValue">New value</param>
		internal override void SetValue(SolutionModel theSolutionModel, string theValue)
		{
			SetValue(theSolutionModel, theValue, true);
		}

        /// <summary>
        /// Sets a new value for the variant
        /// </summary>
        /// <param name="theValue">New value</param>
        internal override void SetValue(SolutionModel theSolutionModel, string theValue, bool isTemp)
        {
	        string filePath = string.Empty;
	        if (isTemp)
	        {
		        // Two-argument SetValue defaults to the temporary layout copy.
		        filePath = theSolutionModel.GetTempFormViewLayoutXslPath(filename).FullName;
	        }
	        else
	        {
		        filePath = theSolutionModel.GetFormViewLayoutXslPath(filename).FullName;
	        }
	        XmlDocument Doc = new XmlDocument();
	        Doc.Load(filePath);
	        XmlNamespaceManager nm = SolutionUtility.LoadXmlNamespace(Doc);

	        XmlNode node = Doc.SelectSingleNode(path, nm);
	        if (node != null)
	        {
		        // Searches descendants, not only direct children, so the first matching param
		        // anywhere under the control is changed.
		        XmlNode srcnode = node.SelectSingleNode("descendant::param[@NAME='" + attribute + "']");
		        if (srcnode != null)
		        {
			        // Braces collapsed during the scan are doubled again so they stay literal.
			        srcnode.Attributes["VALUE"].Value = theValue.Replace("{", "{{").Replace("}", "}}");

			        // re-create the file
			        string newXslFile = SolutionUtility.GetString(Doc, true);
			        File.WriteAllText(filePath, newXslFile);

		        }
	        }
        }

        /// <summary>
        /// Gets a a string that represents a unique uniquely identify the executor and source
        /// </summary>
        /// <returns>String to uniquely identify the executor and source</returns>
        public override string GetSignature()
        {
            // Includes the file name so identical controls in different views stay distinct.
            return SolutionUtility.GetHexSignature(GetSource().ToString() + filename + path + attribute);
        }



	}
}
