/*
 * Three email formats; Html is zero and so is the default.
 */
namespace ZenteVex.WorkFlow
{
	public enum WFEmailFormattingType
	{
		Html = 0,
		Text = 1,
        HtmlAndText = 2
    }
}
