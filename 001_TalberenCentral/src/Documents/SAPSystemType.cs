/*
 * SAP system kinds with explicit values: CRM is 0 and ERP is 1.
 */
namespace Talberen.Central.Documents
{
    public enum SAPSystemType
    {
        CRM = 0,
        ERP = 1
    }

}
