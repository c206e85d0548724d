/*
 * A DictionarySet whose backing dictionary is a SortedList, which keeps its keys in sorted order.
 */
using System.Collections;

namespace ZenteVex.SVCore
{
  public class SortedSet : DictionarySet
  {
    public SortedSet ()
    {
      InternalDictionary = new SortedList();
    }

    /// <summary>
    /// Chains to the parameterless constructor first, so the dictionary exists before AddAll runs.
    /// </summary>
    public SortedSet (ICollection initialValues) : this ()
    {
      AddAll (initialValues);
    }
  }
}
