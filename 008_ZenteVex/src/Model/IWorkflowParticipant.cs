using ZenteVex.SVCore;
using ZenteVex.Core;

namespace ZenteVex.Model
{
	/// <summary>
	/// The participants of a routable item (see IRoutable.Participant), rendered as markup.
	/// </summary>
	public interface IWorkflowParticipant
	{
		MarkupInfo GetMarkup(SVConfigurationContext theConfigurationContext);
	}
}
