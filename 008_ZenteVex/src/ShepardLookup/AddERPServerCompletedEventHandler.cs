namespace ZenteVex.ShepardLookup
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    public delegate void AddERPServerCompletedEventHandler(object sender, ZenteVex.ShepardLookup.AddERPServerCompletedEventArgs e);
}
