/*
 * Indexed collection of scripts, added as objects or from a file path with optional web-service
 * name, description and overwrite flag, found by GUID or by script name, with separate duplicate
 * checks on script names and on web-service names.
 */
namespace Talberen.Solution
{
    using System;

    public interface ITalberenScriptsCollection
    {

        ITalberenScript this[int i] { get; }

        void AddScript(ITalberenScript script);
        ITalberenScript AddScript(string filePath, string webServiceName, string webServiceDescription, bool isOverwriteAllowed);
        ITalberenScript AddScript(string filePath);

        bool RemoveScript(string scriptName);
        ITalberenScript GetScriptByGuid(Guid guid);
        ITalberenScript GetScriptByName(string scriptName);
        int GetScriptsCount();
        bool IsDuplicateScript(string scriptName);
        bool IsDuplicateWebService(string webServiceName);
    }
}
