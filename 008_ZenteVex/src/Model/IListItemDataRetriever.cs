/*
 * Returns XML strings for a site, web, list and view, filtered by moderation types; it can also be
 * enabled or disabled.
 */
using Microsoft.SharePoint;

namespace ZenteVex.Model
{
    public interface IListItemDataRetriever
    {
        string[] GetXmls(string theSiteId, string theWebId, string theListId, string theViewId, int[] theModerationTypes);
        void SetEnabled(bool b);
    }
}
