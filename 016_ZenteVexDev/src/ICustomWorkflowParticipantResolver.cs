namespace ZenteVex.Dev
{
    /// <summary>
    /// Stored as a short; Continue is zero, so a default-initialized value means Continue.
    /// </summary>
    public enum CustomWorkflowParticipantDirective : short
    {
        Continue,
        DelegateToDefault
    }

    /// <summary>
    /// Each method returns its own directive alongside its result, so a resolver can handle some
    /// swimlanes and delegate others.
    /// </summary>
    public interface ICustomWorkflowParticipantResolver
    {
        /// <summary>
        /// Querys the custom resolver for a markup string that represents a swimlane.
        /// </summary>
        CustomWorkflowParticipantGetMarkupReturn GetMarkup(
            string theSwimLaneName,
            string theXml,
            string theArguments);

        /// <summary>
        /// Called to get the participants of a given swimlane.
        /// </summary>
        /// <param name="theSwimLaneName">The swimlane whose participants are being queried.</param>
        CustomWorkflowParticipantProcessReturn Process(
            string theSwimLaneName,
            string theXml,
            string theArguments);
    }
}
