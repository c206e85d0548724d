/*
 * Pairs a System.Type with an internal field name; both are set only through the constructor and
 * are read back through properties.
 */
using System;

namespace ZenteVex.WorkFlow.Eval
{
	public class EvalSPField
	{	
		// Members
		private System.Type _type;
		private string _internalName;
		
		// Properties
		public System.Type FieldType { get { return _type; } }
		public string SPInternalName { get { return _internalName; } }
		
		// Constructors
		public EvalSPField(System.Type type, string internalName)
		{
			_type = type;
			_internalName = internalName;
		}

	}
}
