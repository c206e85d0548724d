namespace ZenteVex.WFServices
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
    public delegate void getDocLibMetaDataCompletedEventHandler(object sender, getDocLibMetaDataCompletedEventArgs e);
}
