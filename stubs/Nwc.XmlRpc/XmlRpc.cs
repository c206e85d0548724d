// Stand-in for the Nwc.XmlRpc library: an XML-RPC method call posted over HTTP and its response read back.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace Nwc.XmlRpc
{
    public class XmlRpcRequest
    {
        public XmlRpcRequest() { Params = new ArrayList(); }

        public string MethodName { get; set; }
        public IList Params { get; private set; }

        public XmlRpcResponse Send(string url)
        {
            var doc = new XmlDocument();
            XmlElement call = doc.CreateElement("methodCall");
            doc.AppendChild(call);
            call.AppendChild(doc.CreateElement("methodName")).InnerText = MethodName;
            XmlElement ps = doc.CreateElement("params");
            call.AppendChild(ps);
            foreach (object p in Params)
                ps.AppendChild(doc.CreateElement("param")).AppendChild(XmlRpcValue.Write(doc, p));

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "text/xml";
            byte[] body = Encoding.UTF8.GetBytes(doc.OuterXml);
            using (Stream s = request.GetRequestStream()) s.Write(body, 0, body.Length);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (Stream s = response.GetResponseStream())
            {
                var answer = new XmlDocument();
                answer.Load(s);
                return XmlRpcResponse.Read(answer);
            }
        }
    }

    public class XmlRpcResponse
    {
        public object Value { get; set; }
        public bool IsFault { get; set; }
        public int FaultCode { get { return IsFault ? Convert.ToInt32(((IDictionary)Value)["faultCode"]) : 0; } }
        public string FaultString { get { return IsFault ? (string)((IDictionary)Value)["faultString"] : null; } }

        internal static XmlRpcResponse Read(XmlDocument doc)
        {
            var result = new XmlRpcResponse();
            XmlNode fault = doc.SelectSingleNode("/methodResponse/fault/value");
            if (fault != null)
            {
                result.IsFault = true;
                result.Value = XmlRpcValue.Read(fault);
            }
            else
            {
                XmlNode value = doc.SelectSingleNode("/methodResponse/params/param/value");
                result.Value = value == null ? null : XmlRpcValue.Read(value);
            }
            return result;
        }
    }

    internal static class XmlRpcValue
    {
        private const string DateFormat = "yyyyMMdd'T'HH':'mm':'ss";

        public static XmlElement Write(XmlDocument doc, object o)
        {
            XmlElement value = doc.CreateElement("value");
            XmlElement typed;
            if (o is string) { typed = doc.CreateElement("string"); typed.InnerText = (string)o; }
            else if (o is int) { typed = doc.CreateElement("i4"); typed.InnerText = ((int)o).ToString(CultureInfo.InvariantCulture); }
            else if (o is bool) { typed = doc.CreateElement("boolean"); typed.InnerText = (bool)o ? "1" : "0"; }
            else if (o is double) { typed = doc.CreateElement("double"); typed.InnerText = ((double)o).ToString("R", CultureInfo.InvariantCulture); }
            else if (o is DateTime) { typed = doc.CreateElement("dateTime.iso8601"); typed.InnerText = ((DateTime)o).ToString(DateFormat, CultureInfo.InvariantCulture); }
            else if (o is byte[]) { typed = doc.CreateElement("base64"); typed.InnerText = Convert.ToBase64String((byte[])o); }
            else if (o is IDictionary)
            {
                typed = doc.CreateElement("struct");
                foreach (DictionaryEntry e in (IDictionary)o)
                {
                    XmlElement member = doc.CreateElement("member");
                    member.AppendChild(doc.CreateElement("name")).InnerText = e.Key.ToString();
                    member.AppendChild(Write(doc, e.Value));
                    typed.AppendChild(member);
                }
            }
            else if (o is IList)
            {
                typed = doc.CreateElement("array");
                XmlElement data = doc.CreateElement("data");
                typed.AppendChild(data);
                foreach (object item in (IList)o) data.AppendChild(Write(doc, item));
            }
            else throw new ArgumentException("XML-RPC cannot carry a " + (o == null ? "null" : o.GetType().FullName));
            value.AppendChild(typed);
            return value;
        }

        public static object Read(XmlNode value)
        {
            XmlElement typed = null;
            foreach (XmlNode n in value.ChildNodes) if (n is XmlElement) { typed = (XmlElement)n; break; }
            if (typed == null) return value.InnerText;
            switch (typed.Name)
            {
                case "string": return typed.InnerText;
                case "i4": case "int": return int.Parse(typed.InnerText, CultureInfo.InvariantCulture);
                case "boolean": return typed.InnerText.Trim() == "1";
                case "double": return double.Parse(typed.InnerText, CultureInfo.InvariantCulture);
                case "dateTime.iso8601": return DateTime.ParseExact(typed.InnerText.Trim(), DateFormat, CultureInfo.InvariantCulture);
                case "base64": return Convert.FromBase64String(typed.InnerText);
                case "struct":
                    var h = new Hashtable();
                    foreach (XmlNode m in typed.SelectNodes("member")) h[m.SelectSingleNode("name").InnerText] = Read(m.SelectSingleNode("value"));
                    return h;
                case "array":
                    var a = new ArrayList();
                    foreach (XmlNode v in typed.SelectNodes("data/value")) a.Add(Read(v));
                    return a;
                default: throw new FormatException("Unknown XML-RPC type " + typed.Name);
            }
        }
    }
}
