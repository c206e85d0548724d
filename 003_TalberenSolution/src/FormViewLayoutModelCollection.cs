/*
 * Keeps the layouts of one form view, each paired with the indexer values that select it. The list
 * of pairs is the stored state, and two hashtables index it by layout Id and by the signature of
 * the indexer values for direct lookup. AddLayout and both DeleteLayout overloads update all three
 * together. DeserializationSetup rebuilds the two indexes from the list after the list has been
 * loaded.
 */
using System;
using System.Collections;
using System.Xml.Serialization;

namespace Talberen.Solution
{
	public class IndexerCollectionLayoutPair
	{
		private FormViewIndexerValueCollection indexers;
		private FormViewLayoutModel layout;

		public IndexerCollectionLayoutPair()
		{
		}

		public IndexerCollectionLayoutPair(FormViewIndexerValueCollection theIndexers, FormViewLayoutModel theLayout)
		{
			indexers = theIndexers;
			layout = theLayout;
		}

		public FormViewIndexerValueCollection Indexers
		{
			get
			{
				return indexers;
			}
			set
			{
				indexers = value;
			}
		}

		public FormViewLayoutModel Layout
		{
			get
			{
				return layout;
			}
			set
			{
				layout = value;
			}
		}
	}

	/// <summary>
	/// The include attribute lets the XML serializer write and read the pairs held in the untyped
	/// Models list.
	/// </summary>
	[XmlInclude(typeof(Talberen.Solution.IndexerCollectionLayoutPair))]
	public class FormViewLayoutModelCollection
	{
		private string viewName;
		private ArrayList models = new ArrayList();
		private Hashtable idsToModels = new Hashtable();
		private Hashtable signaturesToModels = new Hashtable();

		public FormViewLayoutModelCollection()
		{
		}

		public FormViewLayoutModelCollection(string theViewName)
		{
			viewName = theViewName;
		}

		/// <summary>
		/// Must run after Models has been replaced, because the two hashtables are filled only here
		/// and in AddLayout. Until it runs, lookups by Id or signature return null.
		/// </summary>
		internal void DeserializationSetup()
		{
			foreach (IndexerCollectionLayoutPair pair in models)
			{
				idsToModels[pair.Layout.Id] = pair.Layout;

				signaturesToModels[pair.Indexers.GetSignature()] = pair.Layout;
			}
		}

		public IFormViewLayoutModel[] ToArray()
		{
			IFormViewLayoutModel[] theArray = new IFormViewLayoutModel[models.Count];

			for (int i=0; i<theArray.Length; i++)
			{
				IndexerCollectionLayoutPair pair = (IndexerCollectionLayoutPair) models[i];

				theArray[i] = pair.Layout;
			}

			return theArray;
		}


		public int Count
		{
			get
			{
				return models.Count;
			}
		}

		/// <summary>
		/// Hashtable lookup, so an unknown Id yields null.
		/// </summary>
		internal IFormViewLayoutModel GetFormViewLayoutById(Guid theFormViewLayoutId)
		{
			return (IFormViewLayoutModel) idsToModels[theFormViewLayoutId];
		}

		internal IFormViewLayoutModel GetFormViewLayoutBySignature(string theSignature)
		{
			return (IFormViewLayoutModel) signaturesToModels[theSignature];
		}

		/// <summary>
		/// If another layout already has the same signature, the signature index now points to this
		/// one, while the list keeps both pairs.
		/// </summary>
		internal void AddLayout(FormViewIndexerValueCollection theIndexers, FormViewLayoutModel theLayout)
		{
			models.Add(new IndexerCollectionLayoutPair(theIndexers, theLayout));

			idsToModels[theLayout.Id] = theLayout;

			signaturesToModels[theIndexers.GetSignature()] = theLayout;
		}

		/// <summary>
		/// Linear search using the layout's Equals; returns null when the layout isn't in the
		/// collection.
		/// </summary>
		public FormViewIndexerValueCollection GetFormViewIndexerValueCollection(FormViewLayoutModel theLayout)
		{
			for (int i=0; i<models.Count; i++)
			{
				IndexerCollectionLayoutPair currentLayout = (IndexerCollectionLayoutPair) models[i];

				if (currentLayout.Layout.Equals(theLayout))
				{
					return currentLayout.Indexers;
				}
			}

			return null;
		}

		internal void DeleteLayout(FormViewIndexerValueCollection theIndexers)
		{
			for (int i=0; i<models.Count; i++)
			{
				IndexerCollectionLayoutPair pair = (IndexerCollectionLayoutPair) models[i];

				if (pair.Indexers.GetFormViewIndexers().Equals(theIndexers))
				{
					idsToModels.Remove(pair.Layout.Id);

					signaturesToModels.Remove(pair.Indexers.GetSignature());

					models.RemoveAt(i);

					return;
				}
			}
		}

		/// <summary>
		/// Removes the first pair with this layout Id from the list and both indexes, then stops.
		/// An unknown Id changes nothing.
		/// </summary>
		internal void DeleteLayout(Guid theId)
		{
			for (int i=0; i<models.Count; i++)
			{
				IndexerCollectionLayoutPair pair = (IndexerCollectionLayoutPair) models[i];

				if (pair.Layout.Id == theId)
				{
					idsToModels.Remove(pair.Layout.Id);

					signaturesToModels.Remove(pair.Indexers.GetSignature());

					models.RemoveAt(i);

					return;
				}
			}
		}

		public System.Collections.ArrayList Models
		{
			get
			{
				return models;
			}
			set
			{
				models = value;
			}
		}
	}
}
