/*
 * Helpers that load the admin operation catalog from App_Data as JSON converted to XML, read
 * values from XML documents and form collections, serialize to JSON with Json.NET, and title-case
 * text. Paths are resolved through HttpContext.Current, so the catalog methods work only during a
 * request. The catalog file is read again on every call.
 */
namespace WFAdminWeb.Models
{
  using System;
  using System.Collections.Generic;
  using System.Collections.Specialized;
  using System.Data;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Web;
  using System.Xml;
  using System.Xml.Linq;

  using Newtonsoft.Json;
  using Newtonsoft.Json.Converters;


  public class Utility
  {
    /// <summary>
    /// Month and day are not zero-padded.
    /// </summary>
    public const string DATEFORMAT = "M/d/yyyy";

    /// <summary>
    /// Throws NullReferenceException outside a request, where HttpContext.Current is null.
    /// </summary>
    public static HttpServerUtility Server
    {
      get
      {
        return HttpContext.Current.Server;
      }
    }

    [Obsolete("This method has been obsoleted. Please use GetAdminCommandXml().", true)]
    public List<Operation> GetAdminCommandOps()
    {
      var AdminOps = new List<Operation>();
      
      var xmlFilePath = Server.MapPath("~/App_Data/SVAdmOps.xml");
      var doc = XDocument.Load(xmlFilePath, LoadOptions.None);

      AdminOps = doc.Descendants("operation")
                    .Where(op => GetAtributeValue(op, "group") != String.Empty)
                    .OrderBy(op => GetAtributeValue(op, "group"))
                    .Select(op => new Operation
                    {
                      Name = GetAtributeValue(op, "name"),
                      Title = GetAtributeValue(op, "title"),
                      Group = GetAtributeValue(op, "group"),
                      Parameters = op.Descendants("parameter")
                                    .Select(par => new Parameter
                                    {
                                      Name = GetAtributeValue(par, "name"),
                                      Example = GetAtributeValue(par, "example"),
                                      Label = GetAtributeValue(par, "label"),
                                      Required = GetAtributeValue(par, "required"),
                                      Type = GetAtributeValue(par, "type"),
                                      Width = GetAtributeValue(par, "width")
                                    }).ToList()
                    })
                    .ToList();
      return AdminOps;
    }

    /// <summary>
    /// Returns String.Empty for an absent attribute; the group filter above relies on this to drop
    /// ungrouped operations.
    /// </summary>
    private String GetAtributeValue(XElement oElement, String strAttrName)
    {
      String theReturn = String.Empty;
      var attrName = oElement.Attribute(strAttrName);
      if (attrName != null)
      {
        theReturn = oElement.Attribute(strAttrName).Value;
      }

      return theReturn;
    }

    /// <summary>
    /// Returns null when the XPath matches nothing, and otherwise the first match's InnerText,
    /// which may be empty.
    /// </summary>
    public String GetNodeValue(XmlDocument oDocument, String strXPath)
    {
      var oElement = oDocument.SelectSingleNode(strXPath);
      if (oElement == null)
      {
        return null;
      }

      return oElement.InnerText;
    }

    /// <summary>
    /// A missing key and an empty value both give String.Empty, so callers cannot tell them apart.
    /// </summary>
    public String GetFormValue(NameValueCollection oFormKeyValue, String strKey)
    {
      var oValue = oFormKeyValue[strKey];
      if (String.IsNullOrEmpty(oValue))
      {
        return String.Empty;
      }

      return oValue;
    }

    public String GetAdminOpsJsonText()
    {
      var filePath = Server.MapPath("~/App_Data/SVAdmOps.json");
      return File.ReadAllText(filePath);
    }

    public XDocument GetAdminCommandXml()
    {
      var fileData = this.GetAdminOpsJsonText();
      // Wrapping in "Root" gives the XML a single root even when the JSON object has several
      // top-level properties.
      var docJson = JsonConvert.DeserializeXNode(fileData, "Root");

      return docJson;
    }

    /// <summary>
    /// Returns the first availableOperations element whose operationID equals strCommandKey after
    /// ToLower on both, so "Abc" matches "ABC". Returns null when none matches. A null key or an
    /// element without operationID throws NullReferenceException.
    /// </summary>
    public XElement GetAdminCommandKeyXml(String strCommandKey)
    {
      var fileData = this.GetAdminOpsJsonText();
      var docJson = JsonConvert.DeserializeXNode(fileData, "Root");

      var oCommandKeyXmlElement = (from elmt in docJson.Descendants("availableOperations")
                                  where elmt.Element("operationID").Value.ToLower() == strCommandKey.ToLower()
                                  select elmt).FirstOrDefault();

      return oCommandKeyXmlElement;
    }

    public String SerializeXElementToJson(XElement oElement)
    {
      return JsonConvert.SerializeObject(oElement);
    }

    /// <summary>
    /// Unindented output; any converters passed, such as StringEnumConverter, are applied during
    /// serialization.
    /// </summary>
    public static String SerializeObjectToJson(Object oElement, params JsonConverter[] oConverters)
    {
      return JsonConvert.SerializeObject(oElement, Newtonsoft.Json.Formatting.None, oConverters);
    }

    /// <summary>
    /// Uses en-US rules without user overrides, so "hello world" becomes "Hello World". Any
    /// exception, such as ArgumentNullException for null input, returns the input unchanged.
    /// </summary>
    public static string ToTitleCase(string input)
    {
      TextInfo textInfo;
      try
      {
        textInfo = new CultureInfo("en-US", false).TextInfo;
        return textInfo.ToTitleCase(input);
      }
      catch (Exception)
      {
        return input;
      }
    }
  }
}
