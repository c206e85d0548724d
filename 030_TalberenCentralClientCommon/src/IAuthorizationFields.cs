namespace Talberen.Central.Client.Common
{
    /// <summary>
    /// Represents authorization fields
    /// </summary>
    public interface IAuthorizationFields
    {
        /// <summary>
        /// gets or sets table name
        /// </summary>
        string TableName { get; set; }

        /// <summary>
        /// gets or sets object name
        /// </summary>
        string ObjectName { get; set; }

        /// <summary>
        /// gets or sets oield name
        /// </summary>
        string FieldName { get; set; }

        /// <summary>
        /// gets or sets fiels text
        /// </summary>
        string FieldText { get; set; }

        /// <summary>
        /// gets or sets basic table authorization filed text
        /// </summary>
        string AuthoText { get; set; }
    }
}
