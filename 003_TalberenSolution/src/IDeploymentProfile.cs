/*
 * Defines a named deployment profile that holds one entry per deployment variant, along with
 * transaction and query scripts that it can refresh, check against the variants, and list.
 */
namespace Talberen.Solution
{
    using System.Collections.Generic;

    public interface IDeploymentProfile : IGuidIdentifiable
    {
        string GetName();
        string GetDescription();
        string GetCentral();
        /// <summary>
        /// Looks up the entry for one variant, which carries its value and disposition.
        /// </summary>
        IDeploymentProfileEntry GetEntry(IDeploymentVariant theVariant);
        DeploymentProfileScript[] GetScripts();
        void UpdateScriptCollection(List<TransactionScript> transactionScripts, List<QueryScript> queryScripts);
        void UpdateScriptVariant(List<TransactionScript> transactionScripts, List<QueryScript> queryScripts, IDeploymentVariant[] theVariants);
        bool Validate(out List<string> pstrErrorList, bool pblnIsEnterpriseMode, IDeploymentVariant[] theVariants);
        bool HasSAPProduction();
    }
}
