/*
 * Callbacks for four process outcomes (approved, completed, rejected and canceled), each receiving
 * the context, the process, a container string and a reference id.
 */
namespace ZenteVex.WorkFlow
{
	public interface IWFDisposition
	{
		void approved(WFContext theContext, WFProcess process,
			string container, string referenceId);

		void completed(WFContext theContext, WFProcess process,
			string container, string referenceId);

		void rejected(WFContext theContext, WFProcess process,
			string container, string referenceId);

		void canceled(WFContext theContext, WFProcess process,
			string container, string referenceId);
	}
}
