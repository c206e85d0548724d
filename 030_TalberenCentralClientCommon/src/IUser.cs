namespace Talberen.Central.Client.Common
{
    /// <summary>
    /// This interface represent the user.
    /// </summary>
    public interface IUser
    {
        /// <summary>
        /// Gets or sets the logon user name
        /// </summary>
        string Name { get; set; }
    }
}
