/*
 * Exception type that carries only a message, passed straight to the base Exception.
 */
using System;

namespace ZenteVex.Core
{
	public class SVException : Exception
	{
		public SVException( string theMessage ) : base( theMessage )
		{
		}
	}
}
