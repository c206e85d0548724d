/*
 * Holds a user name and password, or a flag to use the app pool identity instead.
 */
namespace Talberen.Athena.AthenaEngine.WSQueryFieldList
{
   public class ADCredentials
    {
        public string UserName { set; get; }

        public string Password { set; get; }

        public bool IsAppPoolIdentity { set; get; }
    }
}
