/*
 * Central contract for an editable solution: its form, views and layouts, deployment profiles and
 * variants, script, web-service and name-template models, file paths, saving and validation.
 * Creating and deleting views, layouts and profiles each come paired with an Is…Creatable or
 * Is…Deletable check that returns false with a reason through an out message, letting a caller
 * test before acting. Deployment profiles are addressed by GUID, and ActiveDeploymentProfileId
 * records which one is selected. Listeners subscribe to SolutionFilesUpdated to learn when the
 * workflow or site should be refreshed.
 */
namespace Talberen.Solution
{
    using System;
    using System.Collections.Generic;

    public interface ISolutionModel
    {
        /// <summary>
        /// This property is used to check if the solution is dirty, if the solution has been modified.
        /// Only commit to disk if solution is dirty
        /// </summary>
        bool isDirty { set;get;}

        bool isServerFile { set; get;}

        LogonType SAPLogonType { get; set; }

        /// <summary>
        /// Holds the GUID of the selected deployment profile, in the same form as the ids that the
        /// profile methods below take.
        /// </summary>
        Guid ActiveDeploymentProfileId { get; set; }

        SolutionType SolutionType { get; set; }

        string CentralFileTitle { get; set; }

        IFormModel GetForm();
        string GetJavaScript();
        void SetJavaScript(string theJavaScript);
        /// <summary>
        /// Returns false with the reason in theMessage; the caller decides through
        /// CheckForDuplicates whether that test runs.
        /// </summary>
        bool IsFormViewCreatable(string theName, out string theMessage, bool CheckForDuplicates);
        IFormViewModel CreateFormView(string theName);
        IFormViewModel GetFormViewById(Guid theFormViewId);
        void SetDefaultFormView(Guid theFormViewId);
        void SetDefaultLayoutInManifest(string strFormViewLayoutName);
        bool IsFormViewDeletable(Guid theFormViewId, out string theMessage);
        void DeleteFormView(Guid theId);
        void RenameFormView(Guid theId, string theNewName);
        bool IsFormViewLayoutCreatable(Guid theFormViewId, FormViewIndexerValue[] theIndexers, out string theMessage);
        IFormViewLayoutModel CreateFormViewLayout(Guid theFormViewId, FormViewIndexerValue[] theIndexers);
        /// <summary>
        /// This overload also takes the new layout's GUID from the caller.
        /// </summary>
        IFormViewLayoutModel CreateFormViewLayout(Guid theFormViewId, Guid theFormViewLayoutId, FormViewIndexerValue[] theIndexers);
        /// <summary>
        /// Takes the same view GUID and indexer values as the create methods, so an existing layout
        /// can be found by the values that would create it.
        /// </summary>
        IFormViewLayoutModel QueryFormViewLayout(Guid theFormViewId, FormViewIndexerValue[] theIndexers);
        string GetFormViewLayoutDisplayName(Guid theFormViewId, Guid theFormViewLayoutId);
        string GetFormViewLayoutIndexerValue(Guid theFormViewId, Guid theFormViewLayoutId, Guid theIndexId);
        void SetDefaultFormViewLayout(Guid theFormViewId, Guid theFormViewLayoutId);
        bool IsFormViewLayoutDeletable(Guid theFormViewLayoutId, out string theMessage);
        void DeleteFormViewLayout(Guid theFormViewLayoutId);

        bool IsDeploymentProfileCreatable(string theName, out string theMessage);
        IDeploymentProfile CreateDeploymentProfile(string theName, string theDescription);
        IDeploymentProfile[] GetDeploymentProfiles();
        IDeploymentProfile GetDeploymentProfileById(Guid theId);
        /// <summary>
        /// Loading takes the variants array, as the profile's own Validate and UpdateScriptVariant
        /// do, while committing needs only the profile GUID.
        /// </summary>
        void LoadDeploymentProfile(Guid theDeploymentProfileId, IDeploymentVariant[] theVariants);
        void CommitDeploymentProfile(Guid theDeploymentProfileId);
        bool IsDeploymentProfileDeletable(Guid theDeploymentProfileId, out string theMessage);
        void DeleteDeploymentProfile(Guid theDeploymentProfileId);
        IDeploymentVariant[] GetDeploymentVariants();

        string GetLaunchableFormPath(Guid theFormViewLayoutId);
        string GetLaunchableWorkflowPath();
        string GetSolutionXMLPath();
        string GetSolutionFormPath();
        void CreateInfoPathFile(string theXSNFile);
        /// <summary>
        /// Takes a profile GUID along with the file name, so each call names the profile to save
        /// with.
        /// </summary>
        void Save(Guid theDeploymentProfileGuid, string theFilename);

        void SetPluginVariantNames(string thePluginVariantNames);
        void SetFormControlVariantNames(string theFormControlVariantNames);
        void SetParticipantResolverVariantNames(string theParticipantResolverVariantNames);
        void Update();

        ThirdPartyWebserviceModel GetThirdPartyWebservicesModel();
        TransactionScriptModel GetTransactionScriptModel();

        QueryScriptModel GetQueryScriptModel();

        NameTemplateModel GetNameTemplateModel();

        /// <summary>
        /// Validate the current solution configuration.
        /// </summary>
        /// <param name="pstrErrorList">The error messages found during validation.</param>
        /// <returns>True if the solution is valid, else false.</returns>
        bool Validate(out List<string> pstrErrorList, bool pblnIsEnterpriseMode);
        string[] GetFormFields();
        bool PushVariantValuesToWorkflow(Guid activeDeploymentProfileGuid);
        /// <summary>
        /// Handlers receive two flags that say whether to refresh the workflow and the site.
        /// </summary>
        event delegateRefreshSolution SolutionFilesUpdated;
        void SyncActiveDeploymentProfile();

    }
}
