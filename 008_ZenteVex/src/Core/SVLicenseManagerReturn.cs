/*
 * Read-only result of a license check: a validity flag and a message, which stays an empty string
 * when only the flag is given.
 */
namespace ZenteVex.Core
{
	public class SVLicenseManagerReturn
	{
		private bool valid;
		private string message = "";

		public SVLicenseManagerReturn( bool theValid )
		{
			valid = theValid;
		}

		public SVLicenseManagerReturn( bool theValid, string theMessage )
		{
			valid = theValid;
			message = theMessage;
		}

		public bool Valid
		{
			get
			{
				return valid;
			}
		}

		public string Message
		{
			get
			{
				return message;
			}
		}
	}
}
