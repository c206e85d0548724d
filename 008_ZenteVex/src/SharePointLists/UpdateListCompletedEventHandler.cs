namespace ZenteVex.SharePointLists
{
    /// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
    public delegate void UpdateListCompletedEventHandler(object sender, UpdateListCompletedEventArgs e);

}
