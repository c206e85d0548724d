/*
 * A read-only user: numeric ID, login name, display name, email, and whether the user is a domain
 * group.
 */
namespace ZenteVex.Model
{
    public interface ISVUser
    {
        // Properties
        int ID
        {
            get;
        }

        bool IsDomainGroup
        {
            get;
        }

        string LoginName
        {
            get;
        }

        string Name
        {
            get;
        }

        string Email
        {
            get;
        }
    }
}
