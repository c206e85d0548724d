namespace ZenteVex.ShepardLookup
{
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    public delegate void GetResultDataCompletedEventHandler(object sender, ZenteVex.ShepardLookup.GetResultDataCompletedEventArgs e);
}
