using System;

namespace CabinetFile
{
	/// <summary>
	/// The SetupIterateCabinetAction enumeration type defines the action to fill out functions.
	/// </summary>
	public enum SetupIterateCabinetAction : uint
	{
		/// <summary>
		/// The numeric values select either listing or extracting, and must not be renumbered.
		/// </summary>
		Iterate = 0x00,
		Extract = 0x01
	}       

	/// <summary>
	/// The PSP_FILE_CALLBACK callback is a platform-defined callback function.
	///			It receives notifications of various events that occur while copying a file. 
	/// </summary>
	public delegate uint PSP_FILE_CALLBACK (
		uint context,
		uint notification,
		IntPtr param1,
		IntPtr param2
		);

	/// <summary>
	/// The FILEOP enumeration type defines the action to perform on a file in the copy queue.
	/// </summary>
	public enum FILEOP : uint
	{
		/// <summary>
		/// Returned from the file callback to abort, copy or skip the current file. Each value must
		/// keep its number.
		/// </summary>
		FILEOP_ABORT = 0x00,
		FILEOP_DOIT  = 0x01,
		FILEOP_SKIP  = 0x02  
	}; 
}
