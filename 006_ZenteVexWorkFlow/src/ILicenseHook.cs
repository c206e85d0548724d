/*
 * Declares one boolean license check for a site, web, list, item id and process name.
 */
using System;

namespace ZenteVex.WorkFlow
{
    public interface ILicenseHook
    {
        bool CheckLicense(Guid theSiteGuid, Guid theWebGuid, Guid theListGuid,
            int theItemId, string theProcessName);
    }
}
