/*
 * Picks an IProcessDefinitionFilter implementation from a type name. The Pluggable attribute
 * registers this factory with StructureMap under its full class name, so a container can supply it
 * wherever IProcessDefinitionFilterFactory is requested.
 */
using System;
using ZenteVex.SVCore;
using StructureMap;

namespace ZenteVex.Model
{
    [Pluggable("ZenteVex.Model.ProcessDefinitionFilterFactoryDefaultImpl", "")]
    public class ProcessDefinitionFilterFactoryDefaultImpl : IProcessDefinitionFilterFactory
    {

        public ProcessDefinitionFilterFactoryDefaultImpl()
        {
        }

        /// <summary>
        /// Matching ignores case: "SiteGroup" gives the site-group filter, while "trivial" or any
        /// unknown name gives the trivial filter, so the result is never null. theType must not be
        /// null, because ToLower is called on it.
        /// </summary>
        public IProcessDefinitionFilter GetFilter(string theType)
        {
            IProcessDefinitionFilter filter = null;
            switch (theType.ToLower())
            {
                case "sitegroup":
                    filter = new ProcessDefinitionFilterSiteGroupImpl();
                    break;
                case "trivial":
                    filter = new ProcessDefinitionFilterTrivialImpl();
                    break;
            }
            if (filter == null)
                filter = new ProcessDefinitionFilterTrivialImpl();

            return filter;
        }
    }
}
