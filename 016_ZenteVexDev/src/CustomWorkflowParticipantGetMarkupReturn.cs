/*
 * Holds what a custom swimlane resolver returns from GetMarkup: a directive, either Continue or
 * DelegateToDefault, and a markup string, both set once in the constructor and only read
 * afterwards.
 */
namespace ZenteVex.Dev
{
    public class CustomWorkflowParticipantGetMarkupReturn
    {
        private CustomWorkflowParticipantDirective directive;
        private string markup;

        public CustomWorkflowParticipantGetMarkupReturn(
            CustomWorkflowParticipantDirective theDirective,
            string theMarkup)
        {
            directive = theDirective;
            // No null check is made, so a null markup is kept and returned as is.
            markup = theMarkup;
        }

        public CustomWorkflowParticipantDirective Directive
        {
            get { return directive; }
        }

        public string Markup
        {
            get { return markup; }
        }
    }
}
