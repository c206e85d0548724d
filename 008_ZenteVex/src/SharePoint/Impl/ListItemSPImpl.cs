using System;

using System.Resources;

using Microsoft.SharePoint;

using ZenteVex.SVCore;

using ZenteVex.View;
using ZenteVex.WorkFlow;
using ZenteVex.Core;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// An object that represents a SharePoint list item.
	/// </summary>
	public class ListItemSPImpl : RoutableCommonImpl
	{
        public ListItemSPImpl(String theReferenceId, WFProcess theProcess, SPListItem theListItem,
            AttachmentDescriptor theAttachmentDescriptor, SVConfigurationContext theConfigurationContext)
            :
            base(theReferenceId, theProcess, theAttachmentDescriptor, theConfigurationContext)
        {
            SPList list = theListItem.ParentList;

            // Via the Directory Page interface, the ZenteVex Admin can now specify
            // what display form is used to show routed items.  This allows the AdminAPI
            // page to be used.
            String displayFormField = SVUtility.GetDisplayForm(list);

            // The following algorithm obtains an appropriate column 
            // of the SPListItem depending on list type, and uses the column name as an indexer of 
            // the item, in order to obtain its value.
            IListDisplayNameMap displayNameMap = (IListDisplayNameMap)InstanceFactory.GetInstance().GetClassInstance(typeof(IListDisplayNameMap));
            // The column is chosen by the parent list's base template. ListMap falls back to
            // "Title" when the template is not mapped.
            string displayNameForList = displayNameMap.GetDisplayName((int)theListItem.ParentList.BaseTemplate);
            // The cast throws if the column holds a non-string value. A missing value becomes an
            // empty string below, so itemName is never null.
            itemName = (String)theListItem[displayNameForList];

            if (itemName == null)
            {
                itemName = "";
            }

            SPWeb web = list.ParentWeb;
            itemUrl = web.Url + "/" + displayFormField + "?ID=" + theListItem.ID;

            listName = theListItem.ParentList.Title;

            // Shouldn't be used; only for workspaces.
            directory = "N/A";
        }

    }
}
