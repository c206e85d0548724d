namespace ZenteVex.SVProcess
{
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
	public delegate void getApprovedProcessDataCompletedEventHandler(object sender, getApprovedProcessDataCompletedEventArgs e);
}
