using System.Runtime.InteropServices;

namespace EyeOpen.Imaging
{            
	/// <summary>
	/// The RECT structure defines a rectangle by the coordinates of its upper-left and lower-right corners.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack=4)]
	public struct Rect 
	{
		/// <summary>
		/// Sequential layout with 4-byte packing gives four consecutive ints. The field order must
		/// stay Left, Top, Right, Bottom for native callers.
		/// </summary>
		public int Left; 
		public int Top; 
		public int Right; 
		public int Bottom; 
	} 

}
