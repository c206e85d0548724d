using System;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// Represents an exception thrown by the server when an item does not exist
	/// in a returned collection.
	/// </summary>
	public class ListItemNotFoundException : Exception
	{
		public ListItemNotFoundException( string message ) : base( message )
		{
		}

        /// <summary>
        /// Supplies a fixed message and keeps the original exception as InnerException.
        /// </summary>
        public ListItemNotFoundException( Exception inner ) : base( "List item not found.", inner )
        {
        }
	}
}
