/*
 * Describes how one named script maps to an operation: its description, group, operation name and
 * whether the target is a third-party WSDL, the credentials to use through Username, Password and
 * Domain or the Windows-authentication and credential flags, and whether the mapping repeats and
 * is validated.
 */
namespace Talberen.Composer
{
    public class ScriptMapping
    {
        public string Description { get; set; }
        public string Domain { get; set; }
        public string GroupName { get; set; }
        public bool IsRepeating { get; set; }
        public bool IsThirdPartyWSDL { get; set; }
        public bool IsWindowsAuthentication { get; set; }
        public string Name { get; set; }
        public string OperationName { get; set; }
        public string Password { get; set; }
        public string ScriptName { get; set; }
        public bool UseSAPCredentials { get; set; }
        public string Username { get; set; }
        public bool Validate { get; set; }
    }
}
