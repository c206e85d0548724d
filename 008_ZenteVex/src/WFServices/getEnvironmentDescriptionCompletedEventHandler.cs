namespace ZenteVex.WFServices
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
    public delegate void getEnvironmentDescriptionCompletedEventHandler(object sender, getEnvironmentDescriptionCompletedEventArgs e);
}
