/*
 * Holds what a custom resolver returns from Process: a directive and the participant names for a
 * swimlane, both set once in the constructor and exposed through read-only properties.
 */
namespace ZenteVex.Dev
{
    public class CustomWorkflowParticipantProcessReturn
    {
        private CustomWorkflowParticipantDirective directive;
        private string[] participants;

        public CustomWorkflowParticipantProcessReturn(
            CustomWorkflowParticipantDirective theDirective,
            string[] theParticipants)
        {
            directive = theDirective;
            // The array reference is stored as given, so changes to its elements by the caller, or
            // by code reading Participants, show through both.
            participants = theParticipants;
        }

        public CustomWorkflowParticipantDirective Directive
        {
            get { return directive; }
        }

        public string[] Participants
        {
            get { return participants; }
        }
    }
}
