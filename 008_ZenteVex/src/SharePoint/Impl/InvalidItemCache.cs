/*
 * Keeps, for each user name, three sets of string keys: web GUIDs, list GUIDs and item reference
 * ids. GetInstance creates the shared per-user table on first use and hands out one cache per user
 * name, all under a lock. AddWeb, AddList and AddItem record a key with the value 0. The Get
 * methods return copies of the tables. The Merge methods copy in keys from another table, such as
 * one returned by a Get method, but only those whose value is the int 0.
 */
using System;
using System.Collections;
using System.Reflection;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Impl {
  class InvalidItemCache {
    private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

    /// <summary>
    /// Each table maps a key to a boxed int 0, so only the keys carry meaning. The synchronized
    /// wrappers let adds and merges come from several threads.
    /// </summary>
    private Hashtable webs;
    private Hashtable lists;
    private Hashtable items;
    /// <summary>
    /// Created lazily inside GetInstance and read or written only while instancesLock is held.
    /// </summary>
    private static Hashtable instances;
    private static readonly object instancesLock = new object();

    private InvalidItemCache() {
      this.webs = Hashtable.Synchronized(new Hashtable());
      this.lists = Hashtable.Synchronized(new Hashtable());
      this.items = Hashtable.Synchronized(new Hashtable());
    }

    /// <summary>
    /// The static instances table is created and filled under a lock.
    /// </summary>
    public static InvalidItemCache GetInstance(String theUserName) {
      lock (instancesLock) {
        if (instances == null) {
          instances = new Hashtable();
        }

        // The Hashtable indexer returns null for a missing user, which triggers creation. A null
        // user name throws ArgumentNullException here.
        if (instances[theUserName] == null) {
          instances.Add(theUserName, new InvalidItemCache());
        }

        return (InvalidItemCache) instances[theUserName];
      }
    }

    public Hashtable GetWebs() {
      // Returns a shallow copy, so a caller can enumerate it while other threads keep adding keys
      // to the live table.
      return (Hashtable) this.webs.Clone();
    }

    public Hashtable GetLists() {
      return (Hashtable) this.lists.Clone();
    }

    public Hashtable GetItems() {
      return (Hashtable) this.items.Clone();
    }

    public void AddWeb(String theGuid) {
      trace_logger.Entering();
      
      if (logger.IsDebugEnabled) {
        logger.Debug("GUID: {0}", theGuid);
      }

      // Uses the indexer rather than Add, so recording the same GUID twice just overwrites the
      // entry and never throws.
      this.webs[theGuid] = 0;
      
      trace_logger.Exiting();
    }

    public void AddList(String theGuid) {
      trace_logger.Entering();
      
      if (logger.IsDebugEnabled) {
        logger.Debug("GUID: {0}", theGuid);
      }

      this.lists[theGuid] = 0;
      
      trace_logger.Exiting();
    }

    public void AddItem(String theReferenceId) {
      trace_logger.Entering();
      
      if (logger.IsDebugEnabled) {
        logger.Debug("Reference Id: {0}", theReferenceId);
      }

      this.items[theReferenceId] = 0;
      
      trace_logger.Exiting();
    }

    public void MergeWebs(Hashtable h) {
      trace_logger.Entering();
      
      foreach (string aGuid in h.Keys) {
        // The unboxing cast needs int values. Any other value type throws InvalidCastException,
        // and a null value throws NullReferenceException. Ints other than 0 are skipped; for
        // example {a:0, b:1} merges only a.
        if ((int) h[aGuid] == 0) {
          this.webs[aGuid] = 0;
        }
      }
      
      trace_logger.Exiting();
    }

    public void MergeLists(Hashtable h) {
      trace_logger.Entering();
      
      foreach (string aGuid in h.Keys) {
        if ((int) h[aGuid] == 0) {
          this.lists[aGuid] = 0;
        }
      }

      trace_logger.Exiting();
    }

    public void MergeItems(Hashtable h) {
      trace_logger.Entering();
      
      foreach (string aGuid in h.Keys) {
        if ((int) h[aGuid] == 0) {
          this.items[aGuid] = 0;
        }
      }
      
      trace_logger.Exiting();
    }
  }
}
