namespace Talberen.Central.Components
{
    /// <summary>
    /// Range of License.Edition values of the transaction client editions (the desktop client and
    /// its runner add-ins), for comparison with License.Edition.
    /// </summary>
    public static class EnumEditionNumber
    {
        public const License.EnuCallingApp CompleteEdition_5X = License.EnuCallingApp.transactionSHUTTLE;
        public const License.EnuCallingApp LegacyEnterpriseEdition_7X = License.EnuCallingApp.TxRunnerAddIn2010;
    }
}
