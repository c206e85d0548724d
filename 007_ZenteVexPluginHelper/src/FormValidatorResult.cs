/*
 * Carries the outcome of a form validation: a status, an optional message and optional XPaths of
 * the fields in error, all settable after construction.
 */
namespace ZenteVex.PluginHelper
{
	public class FormValidatorResult
	{
		#region Constructor
		/// <summary>
		/// The default result is OK, with a null message and a null field list.
		/// </summary>
		public FormValidatorResult()
		{
			status = FormValidatorStatus.OK;
		}

		public FormValidatorResult(FormValidatorStatus theStatus, string theMessage)
		{
			status = theStatus;
			message = theMessage;
		}

		/// <summary>
		/// The array reference is stored as given, so later changes the caller makes to it show
		/// through ErrorFieldXPaths.
		/// </summary>
		public FormValidatorResult(FormValidatorStatus theStatus, string theMessage, string[] theErrorFieldXPaths)
		{
			status = theStatus;
			message = theMessage;
			errorFieldXPaths = theErrorFieldXPaths;
		}
		#endregion 

		#region Property
		/// <summary>
		///		Get the Status
		/// </summary>
		public FormValidatorStatus Status
		{
			get { return status; }
			set { status = value; }
		}
		FormValidatorStatus status;

		/// <summary>
		///		Get the Message
		/// </summary>
		public string Message
		{
			get { return message; }
			set { message = value; }
		}
		string message;

		public string[] ErrorFieldXPaths
		{
			get { return errorFieldXPaths; }
			set { errorFieldXPaths = value; }
		}
		string[] errorFieldXPaths;
		#endregion

	}
}
