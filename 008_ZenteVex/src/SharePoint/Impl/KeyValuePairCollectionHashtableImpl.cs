/*
 * A multimap from string keys to lists of string values, behind the IKeyValuePairCollection
 * interface. Both constructors fill it through SetValue, which appends a value rather than
 * replacing one. GetValue returns the first value stored for a key, and GetValues returns all of
 * them. GetHashtable hands out the live internal table, whose values are ArrayLists.
 */
using System;
using System.Reflection;
using System.Collections;
using ZenteVex.Core;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Impl {
  public class KeyValuePairCollectionHashtableImpl : IKeyValuePairCollection {
    private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

    private Hashtable hashtable;

    /// <summary>
    /// The foreach casts every key of h to String. Null values are stored as empty strings, so each
    /// key ends up with exactly one value.
    /// </summary>
    public KeyValuePairCollectionHashtableImpl(Hashtable h) {
      trace_logger.Entering();
      
      this.hashtable = new Hashtable();
      
      foreach(String aKey in h.Keys) {
	if (logger.IsDebugEnabled) {
	  logger.Info("Key: {0}, Value: {1}", aKey, 
		      h[aKey] != null ? h[aKey].ToString() : "");
	}

	String aNonNullValue = 
	  h[aKey] != null ? h[aKey].ToString() : "";

	this.SetValue(aKey, aNonNullValue);
      }
                  
      trace_logger.Exiting();
    }

    /// <summary>
    /// Copies multi-valued keys one value at a time. A key whose values array is null or empty
    /// falls back to GetValue, which may store a single null value.
    /// </summary>
    public KeyValuePairCollectionHashtableImpl(IKeyValuePairCollection theCopy) {
      trace_logger.Entering();

      this.hashtable = new Hashtable();

      String[] someKeys = theCopy.GetKeys();

      foreach(String aKey in someKeys) {

	String[] someValues = theCopy.GetValues(aKey);
	if (someValues != null && someValues.Length > 0) {
	  for (int i = 0; i < someValues.Length; i++) {
	    this.SetValue(aKey, someValues[i]);
	  }
	} else {
	  this.SetValue(aKey, theCopy.GetValue(aKey));
	}
      }

      
      trace_logger.Exiting();
    }

    public Hashtable GetHashtable() {
      return this.hashtable;
    }
    
    /// <summary>
    /// Appends to the existing list. For example, SetValue("k","a") followed by SetValue("k","b")
    /// stores ["a","b"], and GetValue("k") then returns "a".
    /// </summary>
    public void SetValue(String theKey, String theValue) {
      ArrayList aValues = (ArrayList) this.hashtable[theKey];

      if (aValues == null) {
	aValues = new ArrayList();
	this.hashtable[theKey] = aValues;
      }

      aValues.Add(theValue);
    }

    /// <summary>
    /// Returns null for an unknown key rather than an empty array.
    /// </summary>
    public String[] GetValues(String theKey) {
      String[] aStringArray = null;
      if (this.hashtable[theKey] != null) {
	aStringArray = 
	  (String[]) ((ArrayList)this.hashtable[theKey]).ToArray(typeof(String));
      }
      return aStringArray;
    }

    public String GetValue(String theKey) {
      String aValue = null;
      if (this.hashtable[theKey] != null) {
	ArrayList anArrayList = (ArrayList) this.hashtable[theKey];
	// Index 0 always exists, because SetValue creates a list and adds a value to it in the same
	// call.
	aValue = (String) anArrayList[0];
      }
      return aValue;
    }

    public string GetFormattedValue(string theKey) {
      return this.GetValue(theKey);
    }

    /// <summary>
    /// The keys come out in Hashtable enumeration order, not in insertion order.
    /// </summary>
    public String[] GetKeys() {
      String[] aKeySet = new string[this.hashtable.Keys.Count];
      int i = 0;
      foreach(Object aKey in this.hashtable.Keys) {
        aKeySet[i++] = aKey.ToString();
      }      
      return aKeySet;
    }
  }
}
