namespace ZenteVex.ShepardLookup
{
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    public delegate void RemoveERPServerCompletedEventHandler(object sender, ZenteVex.ShepardLookup.RemoveERPServerCompletedEventArgs e);
}
