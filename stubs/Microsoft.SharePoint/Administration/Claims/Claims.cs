// Stand-in for SharePoint: claims encoding of logins ("i:0#.w|domain\user" for Windows accounts).
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration.Claims
{
    public enum SPOriginalIssuerType { Unknown = 0, Windows = 1, TrustedProvider = 2, ClaimProvider = 3, Forms = 4, SecurityTokenService = 5, SharePoint = 6 }

    public static class SPClaimTypes
    {
        public const string UserLogonName = "http://schemas.microsoft.com/sharepoint/2009/08/claims/userlogonname";
        public const string EmailAddress = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress";
    }

    public static class SPOriginalIssuers
    {
        public static string Format(SPOriginalIssuerType type) { return type == SPOriginalIssuerType.Windows ? "Windows" : type.ToString(); }
        public static SPOriginalIssuerType GetIssuerType(string originalIssuer)
        {
            string t = (originalIssuer ?? "").Split(':')[0];
            return Enum.TryParse(t, out SPOriginalIssuerType r) ? r : SPOriginalIssuerType.Unknown;
        }
        public static string GetIssuerIdentifier(string originalIssuer) { int i = (originalIssuer ?? "").IndexOf(':'); return i < 0 ? null : originalIssuer.Substring(i + 1); }
        public static string Format(SPOriginalIssuerType type, string name) { return string.IsNullOrEmpty(name) ? Format(type) : Format(type) + ":" + name; }
    }

    public class SPClaim
    {
        public SPClaim(string claimType, string value, string valueType, string originalIssuer) { ClaimType = claimType; Value = value; ValueType = valueType; OriginalIssuer = originalIssuer; }
        public string ClaimType { get; private set; }
        public string Value { get; private set; }
        public string ValueType { get; private set; }
        public string OriginalIssuer { get; private set; }
        /// <summary>
        /// Always the Windows user prefix here; SharePoint derives it from the claim type and
        /// issuer.
        /// </summary>
        public string ToEncodedString() { return "i:0#.w|" + Value; }
        public override string ToString() { return ToEncodedString(); }
    }

    public class SPClaimProviderManager
    {
        static readonly SPClaimProviderManager local = new SPClaimProviderManager();
        public static SPClaimProviderManager Local { get { return local; } }
        public static bool IsEncodedClaim(string value) { return value != null && value.Length > 4 && (value.StartsWith("i:", StringComparison.Ordinal) || value.StartsWith("c:", StringComparison.Ordinal)) && value.Contains("|"); }
        public SPClaim DecodeClaim(string encodedClaim)
        {
            if (!IsEncodedClaim(encodedClaim)) throw new ArgumentException("The value is not an encoded claim.", "encodedClaim");
            // Every prefix decodes as a Windows logon claim here, unlike SharePoint.
            return new SPClaim(SPClaimTypes.UserLogonName, encodedClaim.Substring(encodedClaim.IndexOf('|') + 1), "http://www.w3.org/2001/XMLSchema#string", SPOriginalIssuers.Format(SPOriginalIssuerType.Windows));
        }
        public string EncodeClaim(SPClaim claim) { return claim.ToEncodedString(); }
        public SPClaim ConvertIdentifierToClaim(string identifier, SPIdentifierTypes type) { return new SPClaim(SPClaimTypes.UserLogonName, identifier, "http://www.w3.org/2001/XMLSchema#string", SPOriginalIssuers.Format(SPOriginalIssuerType.Windows)); }
        public SPClaim ConvertSPUserToClaim(SPUser user) { return ConvertIdentifierToClaim(user.LoginName, SPIdentifierTypes.WindowsSamAccountName); }
    }

    public enum SPIdentifierTypes { WindowsSamAccountName = 0, WindowsSecurityGroupSid = 1, FormsUser = 2, FormsRole = 3, EncodedClaim = 4, WindowsUserSid = 5 }
}
