/*
 * Holds one item stored in SQL Server: the ID and text of its SVItemValue row plus the SVItemKey
 * rows that point at it. Every database call runs on the connection and transaction taken from the
 * WFContext passed in, so the caller decides when changes commit. AddKey and RemoveKey first write
 * to SVItemKey and then rebuild the in-memory key array, so GetKeys reflects changes made through
 * this object. Delete removes the key rows and then the value row.
 */
using System;
using System.IO;
using System.Collections;
using System.Data.SqlClient;

using ZenteVex.Util;
using ZenteVex.WorkFlow;
using ZenteVex.SVCore;

namespace ZenteVex.Item
{
  /// <summary>
  /// Item implementation based on SQL Server
  /// </summary>
  public class ItemDatabaseImpl : IItem
  {
    private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
    /// <summary>
    /// ID of the SVItemValue row; written as ItemValueID into each key row this item adds, and used
    /// to find the rows to delete.
    /// </summary>
    private long id;
    private string val;
    /// <summary>
    /// Key set as last loaded or changed through this object; each change swaps in a new array
    /// instead of editing this one.
    /// </summary>
    private IItemKey[] keys;

    public ItemDatabaseImpl(long theId, string theValue, IItemKey[] theKeys)
    {
      id = theId;
      val = theValue;
      keys = theKeys;
    }

    public string GetValue()
    {
      return val;
    }

    public IItemKey AddKey(WFContext theContext, string theType, string[] theKeys, DateTime[] theDates, long[] theValues)
    {
      if (theKeys == null || theKeys.Length == 0)
      {
        logger.Error("The key array cannot be empty or null.");
        throw new Exception("ItemDatabaseImpl.AddKey: The key array cannot be empty or null.");
      }

      int numKeys = theKeys.Length;
      int numDates = (theDates == null ? 0 : theDates.Length);
      int numValues = (theValues == null ? 0 : theValues.Length);

      StringWriter sw = new StringWriter();
      sw.Write("insert into SVItemKey (Type,ItemValueID,Key0");
      for (int i = 0; i < numKeys - 1; i++)
      {
        sw.Write(","); sw.Write("Key"); sw.Write(i + 1);
      }
      for (int i = 0; i < numDates; i++)
      {
        sw.Write(","); sw.Write("Date"); sw.Write(i);
      }
      for (int i = 0; i < numValues; i++)
      {
        sw.Write(","); sw.Write("Value"); sw.Write(i);
      }
      sw.Write(")");
      sw.Write(" values (@Type,@ItemValueID,@Key0");
      for (int i = 0; i < numKeys - 1; i++)
      {
        sw.Write(","); sw.Write("@Key"); sw.Write(i + 1);
      }
      for (int i = 0; i < numDates; i++)
      {
        sw.Write(","); sw.Write("@Date"); sw.Write(i);
      }
      for (int i = 0; i < numValues; i++)
      {
        sw.Write(","); sw.Write("@Value"); sw.Write(i);
      }
      sw.Write(")");
      sw.Close();
      SqlCommand cmd = new SqlCommand(sw.ToString(), theContext.getConn());
      cmd.Transaction = theContext.getTransaction();
      cmd.Parameters.Clear();
      cmd.Parameters.Add("@Type", theType);
      cmd.Parameters.Add("@ItemValueID", id);
      cmd.Parameters.Add("@Key0", theKeys[0]);
      for (int i = 1; i < numKeys; i++)
      {
        cmd.Parameters.Add("@Key" + i.ToString(), theKeys[i]);
      }
      for (int i = 0; i < numDates; i++)
      {
        cmd.Parameters.Add("@Date" + i.ToString(), theDates[i]);
      }
      for (int i = 0; i < numValues; i++)
      {
        cmd.Parameters.Add("@Value" + i.ToString(), theValues[i]);
      }

      int rowsAffected = cmd.ExecuteNonQuery();
      if (rowsAffected < 1)
      {
        logger.Error("Could not insert into SVItemKey.");
        throw new Exception("Could not insert into SVItemKey.");
      }

      // SCOPE_IDENTITY gives the identity created by the insert above in the same scope;
      // @@IDENTITY is tried only if that comes back NULL.
      cmd.CommandText = "select scope_identity() as id";
      object o = cmd.ExecuteScalar();
      if (o == DBNull.Value)
      {
        cmd.CommandText = "select @@IDENTITY";
        o = cmd.ExecuteScalar();
        if (o == DBNull.Value)
        {
          logger.Error("There was a problem with the database in querying SVItemKey: neither scope_identity nor @@IDENTITY worked.");
          throw new Exception("There was a problem with the database in querying SVItemKey: neither scope_identity nor @@IDENTITY worked.");
        }
      }

      // Both identity functions return a SQL numeric, which arrives as decimal, so it is unboxed
      // as decimal before narrowing to long.
      long newId = (long)(decimal)o;

      IItemKey itemKey = new ItemKeyDatabaseImpl(newId, theType, theKeys, theDates, theValues);
      
      // Copying into an array one element longer leaves arrays already returned by GetKeys with
      // their old contents.
      IItemKey[] backup = keys;
      keys = new IItemKey[backup.Length+1];
      Array.Copy(backup, keys, backup.Length);
      keys[keys.Length - 1] = itemKey;

      return itemKey;
    }

    /// <summary>
    /// Deletes the key's row, then keeps every cached key not equal to it. For ItemKeyDatabaseImpl,
    /// equality is by row ID, so a separately loaded copy of the same row also matches.
    /// </summary>
    public void RemoveKey(WFContext theContext, IItemKey theItemKey)
    {
      theItemKey.Delete(theContext);
      ArrayList newKeys = new ArrayList();
      for (int i = 0; i < keys.Length; i++)
      {
        if (!theItemKey.Equals(keys[i]))
        {
          newKeys.Add(keys[i]);
        }
      }
      keys = (IItemKey[])newKeys.ToArray(typeof(IItemKey));
    }

    /// <summary>
    /// Key rows are deleted first so that no SVItemKey row is left pointing at a removed value ID.
    /// </summary>
    public void Delete(WFContext theContext)
    {
      string s = "delete from SVItemKey where ItemValueID = @ID";
      SqlCommand cmd = new SqlCommand(s, theContext.getConn());
      cmd.Transaction = theContext.getTransaction();
      cmd.Parameters.Add("@ID", id);
      cmd.ExecuteNonQuery();

      cmd.CommandText = "delete from SVItemValue where ID = @ID";
      cmd.Parameters.Clear();
      cmd.Parameters.Add("@ID", id);
      cmd.ExecuteNonQuery();
    }

    public IItemKey[] GetKeys()
    {
      return keys;
    }
  }
}
