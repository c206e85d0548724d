/*
 * Maps a free-text status to a service status code, ignoring case: error words give STATUS_ERROR,
 * completion words give STATUS_COMPLETE, and anything else gives 1.
 */
namespace ZenteVex.Admin.Operation {
	using System;
	
	public class OperationSVServiceCommon {
		
		protected int GetStatusFromString(String theStatus) {
			int status = 1; // In Process
	
			// A null status throws here.
			theStatus = theStatus.ToLower();
			if (theStatus == "error" || theStatus == "exception") {
				status = ZenteVex.Service.SVService.STATUS_ERROR; // Error
			}
			else if (theStatus == "complete" || theStatus == "completed" || theStatus == "finish" || theStatus == "finished") {
				status = ZenteVex.Service.SVService.STATUS_COMPLETE; // Finished
			}
			else {
				status = 1; // In Process
			}
			
			return status;
		}
	}
}
