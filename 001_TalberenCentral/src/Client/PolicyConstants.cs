namespace Talberen.Central.Client
{
    /// <summary>
    /// Where a policy check is asked from.
    /// </summary>
    public enum EnuServerTypeConstants
    {
        Desktop = 0,
        Web = 1
    }

    /// <summary>
    /// Which kind of script a policy check is for.
    /// </summary>
    public enum EnuQueryType
    {
        Transaction = 1,
        Query = 2
    }

    /// <summary>
    /// AccessType of a policy's access rows.
    /// </summary>
    public enum EnuQueryPolicyAccessType
    {
        Standard = 1,
        Weekly = 2,
        Monthly = 3
    }

    /// <summary>
    /// Licensed product ids that have no ProductID constant.
    /// </summary>
    public enum EnuLicenseType
    {
        RUNSHUTTLE_AUTOMATE = 1005
    }
}
