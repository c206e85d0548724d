/*
 * Represents one SVItemKey row: its identity ID, its type, and up to five keys, two dates and two
 * long values read from the Key, Date and Value columns. CreateFromReader turns a result set into
 * these objects and closes the reader it is given. Equals and GetHashCode treat two objects as the
 * same key when their row IDs match, and Delete removes the row by that ID.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;

using ZenteVex.SVCore;
using ZenteVex.Util;
using ZenteVex.WorkFlow;

namespace ZenteVex.Item
{
  /// <summary>
  /// Item implementation based on SQL Server
  /// </summary>
  public class ItemKeyDatabaseImpl : IItemKey
  {
    private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
    private long id;
    private string type;
    private string[] keys;
    private DateTime[] dates;
    private long[] longs;

    public ItemKeyDatabaseImpl(long theId, string theType, string[] theKeys, DateTime[] theDates, long[] theLongs)
    {
      id = theId;
      type = theType;
      keys = theKeys;
      dates = theDates;
      longs = theLongs;
    }

    /// <summary>
    /// Reads Key0 through Key4, Date0 and Date1, and Value0 and Value1 for each row, stopping each
    /// group at its first NULL. A row with Key0 and Key1 set and Key2 NULL therefore gets two keys
    /// even if Key3 holds data. GetOrdinal throws IndexOutOfRangeException for a column the result
    /// set lacks, which ends that group without error.
    /// </summary>
    internal static ItemKeyDatabaseImpl[] CreateFromReader(WFContext theContext, SqlDataReader theReader)
    {
      ArrayList returnVal = new ArrayList();
      try
      {
        while (theReader.Read())
        {
          ArrayList keys = new ArrayList();
          ArrayList dates = new ArrayList();
          ArrayList longs = new ArrayList();

          int ord = theReader.GetOrdinal("Type");
          string type = theReader.GetString(ord);

          ord = theReader.GetOrdinal("ID");
          long id = theReader.GetInt64(ord);

          ord = theReader.GetOrdinal("Key0");
          // Key0 is read outside the loop and cannot be NULL, since GetString throws on a NULL
          // column.
          string key = theReader.GetString(ord);
          keys.Add(key);
          try
          {
            for (int i = 1; i < 5; i++)
            {
              ord = theReader.GetOrdinal("Key" + i);
              if (theReader.IsDBNull(ord))
              {
                break;
              }
              key = theReader.GetString(ord);
              keys.Add(key);
            }
          }
          catch (IndexOutOfRangeException)
          {
          }

          try
          {
            for (int i = 0; i < 2; i++)
            {
              ord = theReader.GetOrdinal("Date" + i);
              if (theReader.IsDBNull(ord))
              {
                break;
              }
              DateTime d = theReader.GetDateTime(ord);
              dates.Add(d);
            }
          }
          catch (IndexOutOfRangeException)
          {
          }

          try
          {
            for (int i = 0; i < 2; i++)
            {
              ord = theReader.GetOrdinal("Value" + i);
              if (theReader.IsDBNull(ord))
              {
                break;
              }
              long l = theReader.GetInt64(ord);
              longs.Add(l);
            }
          }
          catch (IndexOutOfRangeException)
          {
          }

          returnVal.Add(new ItemKeyDatabaseImpl(id, type, (string[])keys.ToArray(typeof(string)), (DateTime[])dates.ToArray(typeof(DateTime)), (long[])longs.ToArray(typeof(long))));
        }
      }
      catch (Exception e)
      {
        logger.Error("Exception thrown: {0}", e.ToString());
        throw e;
      }
      finally
      {
        theReader.Close();
      }

      return (ItemKeyDatabaseImpl[])returnVal.ToArray(typeof(ItemKeyDatabaseImpl));
    }

    public override int GetHashCode()
    {
      return id.GetHashCode();
    }

    /// <summary>
    /// Matches only objects of exactly this type, not subclasses, that have the same row ID;
    /// GetHashCode uses the same ID, so the two stay consistent.
    /// </summary>
    public override bool Equals(object o)
    {
      if (o != null && o.GetType() == typeof(ItemKeyDatabaseImpl) && ((ItemKeyDatabaseImpl)o).id == id)
        return true;
      return false;
    }

    public string GetItemType()
    {
      return type;
    }

    /// <summary>
    /// The getters return the held arrays themselves, not copies.
    /// </summary>
    public string[] GetKeys()
    {
      return keys;
    }

    public DateTime[] GetDates()
    {
      return dates;
    }

    public long[] GetLongs()
    {
      return longs;
    }

    /// <summary>
    /// Deletes only this row; the owning item's cached key list is updated by
    /// ItemDatabaseImpl.RemoveKey, not here.
    /// </summary>
    public void Delete(WFContext theContext)
    {
      string s = "delete from SVItemKey where ID = @ID";
      SqlCommand cmd = new SqlCommand(s, theContext.getConn());
      cmd.Transaction = theContext.getTransaction();
      cmd.Parameters.Add("@ID", id);
      cmd.ExecuteNonQuery();
    }
  }
}
