/*
 * Logon modes held by SAPLogonType: plain SAP, integrated SSO, or SSO by certificate.
 */
namespace Talberen.Solution
{
    public enum LogonType
    {
        SAP,
        IntegratedLogon_SSO,
        IntegratedSSO_Certificate
    }
}
