/*
 * Maps a SharePoint list base template number to the name of the field that identifies its items.
 * Each instance loads the mapping once, from ListMap.xml in the configured ZenteVex directory, and
 * every lookup is delegated to the deserialized ListMap.
 */
using System;
using System.Web;

using StructureMap;

using ZenteVex.Core;
using ZenteVex.View;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Impl
{
    [Pluggable("ZenteVex.SharePoint.Impl.ListDisplayNameMapSPImpl", "")]
    public class ListDisplayNameMapSPImpl : IListDisplayNameMap
    {
        private static SVLogger logger = SVLogManager.GetLogger(
            "ZenteVex.SharePoint.Impl.ListDisplayNameMapSPImpl");

        private ListMap listMapDelegate;

        /// <summary>
        /// Any read or deserialize failure is logged as a warning and rethrown, so an instance
        /// never exists with the map unset.
        /// </summary>
        public ListDisplayNameMapSPImpl()
        {
            try
            {
                IConfigurationFactory cFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                IConfiguration config = cFactory.GetConfiguration(null);

                String configDir = config.GetValue(Constants.ZENTEVEX_CONFIG_DIRECTORY_KEY);
                String path = configDir + "/ListMap.xml";
                String content = SVUtility.ReadFile(path);
                listMapDelegate = (ListMap) SVUtility.Deserialize(typeof(ListMap), content);
            }
            catch (Exception ex)
            {
                logger.Warn("ZenteVex.SharePoint.Impl.ListDisplayNameMapSPImpl threw an exception: " + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Returns whatever ListMap gives for the number; callers use the result as a field key on
        /// list items.
        /// </summary>
        public String GetDisplayName(int theListType)
        {
            return listMapDelegate.GetDisplayName(theListType);
        }
    }
}
