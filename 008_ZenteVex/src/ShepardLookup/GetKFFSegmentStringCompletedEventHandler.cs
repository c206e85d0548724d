namespace ZenteVex.ShepardLookup
{
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    public delegate void GetKFFSegmentStringCompletedEventHandler(object sender, ZenteVex.ShepardLookup.GetKFFSegmentStringCompletedEventArgs e);
}
