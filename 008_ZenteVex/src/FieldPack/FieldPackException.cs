using System;

namespace ZenteVex.FieldPack
{
	public class FieldPackException : Exception
	{ 
		public FieldPackException(string msg) : base(msg) { }
		public FieldPackException(string msg, Exception cause) : base(msg, cause) { }
	}
}
