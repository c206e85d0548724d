/*
 * Orders INode objects so that folders come before files, and otherwise compares them by Name;
 * both arguments are cast to INode, so anything else throws.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace ZenteVex.View
{
	class NodeComparerServerImpl : IComparer
	{
		public int Compare(object x, object y)
		{
			if ( ((INode)x).Type == INode_Fields.FOLDER_TYPE &&
				 ((INode)y).Type == INode_Fields.FILE_TYPE )
				return -1;

			if ( ((INode)y).Type == INode_Fields.FOLDER_TYPE &&
				 ((INode)x).Type == INode_Fields.FILE_TYPE )
				return 1;

			return ((INode)x).Name.CompareTo(((INode)y).Name);
		}
	}
}
