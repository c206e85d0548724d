/*
 * An item that can be routed through workflow. It exposes its participant, name, URL, list and
 * directory, and its history markup either as a property or built from a transaction context.
 */
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;

namespace ZenteVex.Model
{
    public interface IRoutable
    {
        // Properties
        IWorkflowParticipant Participant
        {
            // Methods
            get;
            }
        

        string GetHistoryMarkup(SVTransactionContext theTransactionContext);
        
        /// <summary>
        /// This overload adds a flag for whether attachments are shown in the history markup.
        /// </summary>
        string GetHistoryMarkup(SVTransactionContext theTransactionContext, bool theShowAttachments);

        string HistoryMarkup
        {
            get;
        }

        string ItemName
        {
            get;
        }

        string ItemUrl
        {
            get;
        }

        string ListName
        {
            get;
        }

        string Directory
        {
            get;
        }
    }
}
