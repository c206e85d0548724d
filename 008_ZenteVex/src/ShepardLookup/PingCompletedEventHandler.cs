namespace ZenteVex.ShepardLookup
{
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    public delegate void PingCompletedEventHandler(object sender, ZenteVex.ShepardLookup.PingCompletedEventArgs e);
}
