namespace ZenteVex.WFServices
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
    public delegate void obsoleteDesignCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);
}
