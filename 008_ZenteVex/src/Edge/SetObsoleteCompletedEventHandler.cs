using System.ComponentModel;
using System.Xml.Serialization;
using System.CodeDom.Compiler;
using System.Web.Services;

namespace ZenteVex.Edge
{  
    [GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
     public delegate void SetObsoleteCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);
}
