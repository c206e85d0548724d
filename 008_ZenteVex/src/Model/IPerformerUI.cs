/*
 * A performer with completion and resolution checks, a name, a description, actor infos, and
 * markup built through a factory.
 */
namespace ZenteVex.Model
{
    public interface IPerformerUI
    {
        bool IsComplete();
        bool IsResolved();
        string Name { get; }
        string Description { get; }
        ActorInfo[] ActorInfos { get; }
        string GetMarkup(IWorkflowMarkupFactory theFactory);
    }
}
