namespace ZenteVex.WFServices
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
    public delegate void getAllProcDefCompletedEventHandler(object sender, getAllProcDefCompletedEventArgs e);
}
