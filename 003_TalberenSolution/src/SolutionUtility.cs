using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace Talberen.Solution
{
	/// <summary>
	/// File, XML, cabinet and naming helpers shared by the solution model.
	/// </summary>
	public class SolutionUtility
	{
		public static string ReadFile(string theFilename)
		{
			return File.ReadAllText(theFilename);
		}

		public static void WriteFile(string theFilename, string theContents)
		{
			File.WriteAllText(theFilename, theContents);
		}

		public static XmlDocument LoadXmlDocumentFromFile(string theFilename)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(theFilename);
			return doc;
		}

		/// <summary>
		/// True when another process holds the file open, as InfoPath does with an open manifest.
		/// </summary>
		public static bool IsFileLocked(string theFilename)
		{
			try
			{
				using (new FileStream(theFilename, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
				{
				}
				return false;
			}
			catch (IOException)
			{
				return true;
			}
		}

		/// <summary>
		/// A name starts with a letter, goes on with letters, digits, underscores or spaces, and
		/// has at most 127 characters.
		/// </summary>
		public static bool IsNameValid(string theName)
		{
			return Regex.IsMatch(theName, "^[A-Za-z][A-Za-z0-9_ ]{0,126}$");
		}

		/// <summary>
		/// Shows a locale id such as "1033" as its culture name.
		/// </summary>
		public static string GetLocaleDisplayTextFromCode(string theCode)
		{
			return new CultureInfo(int.Parse(theCode)).DisplayName;
		}

		/// <summary>
		/// Central site URLs are kept trimmed with one trailing slash.
		/// </summary>
		public static string UpdateCentralUrl(string theUrl)
		{
			return theUrl.Trim().TrimEnd('/') + "/";
		}

		public static string GetString(XmlNode theNode, bool theIndent)
		{
			StringWriter sw = new StringWriter();
			XmlTextWriter xw = new XmlTextWriter(sw);
			xw.Formatting = theIndent ? Formatting.Indented : Formatting.None;
			theNode.WriteTo(xw);
			xw.Close();
			return sw.ToString();
		}

		/// <summary>
		/// Builds an absolute XPath to the node, adding a [n] position where same-named siblings
		/// come before it and theUseIndexes is set.
		/// </summary>
		public static string GetXPath(XmlNode theNode, bool theUseIndexes)
		{
			if (theNode.ParentNode == null || theNode.ParentNode == theNode.OwnerDocument)
			{
				return "/" + theNode.Name;
			}

			string step = "/" + theNode.Name;
			if (theUseIndexes)
			{
				int count = 0;
				for (XmlNode node = theNode.PreviousSibling; node != null; node = node.PreviousSibling)
				{
					if (node.Name == theNode.Name)
					{
						count++;
					}
				}
				if (count > 0)
				{
					step += "[" + (count + 1) + "]";
				}
			}
			return GetXPath(theNode.ParentNode, theUseIndexes) + step;
		}

		/// <summary>
		/// Registers every prefixed namespace declared on the root element.
		/// </summary>
		public static XmlNamespaceManager LoadXmlNamespace(XmlDocument theDocument)
		{
			XmlNamespaceManager namespaceManager = new XmlNamespaceManager(theDocument.NameTable);
			foreach (XmlAttribute att in theDocument.DocumentElement.Attributes)
			{
				if (att.Name.StartsWith("xmlns:"))
				{
					namespaceManager.AddNamespace(att.Name.Substring(6), att.Value);
				}
			}
			return namespaceManager;
		}

		public static string Serialize(Type theType, object theObject)
		{
			StringWriter writer = new StringWriter();
			new XmlSerializer(theType).Serialize(writer, theObject);
			writer.Close();
			return writer.ToString();
		}

		public static object Deserialize(Type theType, string theXml)
		{
			return new XmlSerializer(theType).Deserialize(new StringReader(theXml));
		}

		/// <summary>
		/// Upper-case hex MD5 of the UTF-8 text.
		/// </summary>
		public static string GetHexSignature(string theString)
		{
			byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(theString));
			StringBuilder sb = new StringBuilder();
			foreach (byte b in hash)
			{
				sb.Append(b.ToString("X2"));
			}
			return sb.ToString();
		}

		/// <summary>
		/// "2012-04-01T11-42-59", the form InfoPath uses in its myXSD namespace.
		/// </summary>
		public static string GetHyphenDateString(DateTime theDate)
		{
			return theDate.ToString("yyyy-MM-dd'T'HH-mm-ss", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// "2012-04-01T11:42:59".
		/// </summary>
		public static string GetColonDateString(DateTime theDate)
		{
			return theDate.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Expands every file of the cabinet into theDirectory, keeping the folders stored in it.
		/// </summary>
		public static void ExpandCab(string theDirectory, string theCabName)
		{
			Process process = new Process();
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.FileName = "expand.exe";
			process.StartInfo.Arguments = "-F:* \"" + new FileInfo(theCabName).FullName + "\" .";
			process.StartInfo.CreateNoWindow = true;
			process.StartInfo.WorkingDirectory = theDirectory;
			process.Start();
			process.StandardOutput.ReadToEnd();
			process.WaitForExit();
		}

		/// <summary>
		/// Packs the files of theDirectory and of its direct subdirectories into
		/// theDirectory\CAB\theCabName.
		/// </summary>
		public static void MakeCab(string theDirectory, string theCabName)
		{
			StringBuilder ddf = new StringBuilder();
			ddf.Append(".OPTION EXPLICIT\r\n");
			ddf.Append(".Set CabinetNameTemplate=" + theCabName + "\r\n");
			ddf.Append(".Set DiskDirectory1=CAB\r\n");
			ddf.Append(".Set CompressionType=MSZIP\r\n");
			ddf.Append(".Set Cabinet=on\r\n");
			ddf.Append(".Set Compress=on\r\n");
			ddf.Append(".Set MaxDiskSize=0\r\n");
			foreach (string file in Directory.GetFiles(theDirectory))
			{
				ddf.Append("\"" + Path.GetFileName(file) + "\"\r\n");
			}
			foreach (string dir in Directory.GetDirectories(theDirectory))
			{
				string name = Path.GetFileName(dir);
				ddf.Append(".Set DestinationDir=" + name + "\r\n");
				foreach (string file in Directory.GetFiles(dir))
				{
					ddf.Append("\"" + name + "\\" + Path.GetFileName(file) + "\"\r\n");
				}
			}

			string ddfFileName = Path.Combine(theDirectory, "dir.ddf");
			File.WriteAllText(ddfFileName, ddf.ToString());

			Process process = new Process();
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.FileName = "makecab.exe";
			process.StartInfo.Arguments = "/f dir.ddf";
			process.StartInfo.CreateNoWindow = true;
			process.StartInfo.WorkingDirectory = theDirectory;
			process.Start();
			process.StandardOutput.ReadToEnd();
			process.WaitForExit();

			File.Delete(ddfFileName);
		}

		/// <summary>
		/// Writes a makecab directive file that packs the top-level files of theFileDirectory into
		/// theOptionsDirectory\theCabFileName, and returns its path.
		/// </summary>
		public static string MakeDDFFile(string theOptionsDirectory, string theFileDirectory, string theCabFileName)
		{
			Directory.CreateDirectory(theOptionsDirectory);
			string ddfFile = Path.Combine(theOptionsDirectory, "options.ddf");
			using (StreamWriter stream = File.CreateText(ddfFile))
			{
				stream.WriteLine(".OPTION EXPLICIT");
				stream.WriteLine(".Set CabinetNameTemplate=" + theCabFileName);
				stream.WriteLine(".Set DiskDirectoryTemplate=" + theOptionsDirectory);
				stream.WriteLine(".Set CompressionType=MSZIP");
				stream.WriteLine(".Set Compress=ON");
				stream.WriteLine(".Set Cabinet=ON");
				foreach (FileInfo file in new DirectoryInfo(theFileDirectory).GetFiles())
				{
					stream.WriteLine("\"" + file.FullName + "\"");
				}
			}
			return ddfFile;
		}
	}
}
