/*
 * Tree node with an id, type, name, image, URL, a settable parent, a child list and count, and a
 * string-keyed indexer.
 */
namespace ZenteVex.View
{
	using System;
	using System.Collections;

	public interface INode
	{
		int Id { get; }
		int Type {get;}
		string Name {get;}
		string ImageName {get;}
		string Url {get;}
		INode Parent {get; set;}
		IList Children {get;}
		int ChildCount {get;}
		object this[string theKey] {get;}
	}
}
