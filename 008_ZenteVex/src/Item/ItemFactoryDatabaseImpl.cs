/*
 * Creates, reads, deletes and searches items kept in two SQL Server tables: SVItemValue holds each
 * item's text, and SVItemKey holds typed key rows that point at it through ItemValueID. Each
 * method builds its SQL to match the array lengths it is given, binds type, keys and dates as
 * parameters, and runs on the connection and transaction from the WFContext. A multi-step call
 * such as CreateItem is therefore undone only if the caller rolls that transaction back. Query
 * returns ItemDatabaseImpl objects whose key sets are read back through
 * ItemKeyDatabaseImpl.CreateFromReader.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;

using ZenteVex.WorkFlow;
using ZenteVex.SVCore;
using StructureMap;

namespace ZenteVex.Item
{
  /// <summary>
  /// Item implementation based on SQL Server
  /// </summary>
  [PluggableAttribute("ZenteVex.Item.ItemFactoryDatabaseImpl")]
  public class ItemFactoryDatabaseImpl : IItemFactory
  {
    private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

    /// <summary>
    /// Operators that may be written directly into query text; anything else is rejected before any
    /// SQL is built.
    /// </summary>
    private static readonly string[] allowedComparisons = new string[] { "=", "<", ">", "<=", ">=", "<>", "!=" };

    /// <summary>
    /// Trims the operator and checks it against the allowed list, then pads it with spaces because
    /// Query places it between a column name and a parameter. For example, " &gt;=" becomes " &gt;=
    /// ", while "like" throws.
    /// </summary>
    private static string CheckComparison(string theComparison)
    {
      string trimmed = theComparison.Trim();
      if (Array.IndexOf(allowedComparisons, trimmed) < 0)
      {
        logger.Error("Invalid comparison operator.");
        throw new Exception("ItemFactoryDatabaseImpl.Query: Invalid comparison operator.");
      }
      return " " + trimmed + " ";
    }

    /// <summary>
    /// Inserts a value row with no keys and returns its new identity ID; SCOPE_IDENTITY returns a
    /// numeric, which is why the result is unboxed through decimal.
    /// </summary>
    public long CreateItemValue(WFContext theContext, string theValue)
    {
      string s = "INSERT INTO SVItemValue (ItemValue) VALUES (@ItemValue)";
      SqlCommand cmd = new SqlCommand(s, theContext.getConn());
      cmd.Transaction = theContext.getTransaction();
      cmd.Parameters.Add("@ItemValue", theValue);
      int rowsAffected = cmd.ExecuteNonQuery();
      if (rowsAffected < 1)
      {
        logger.Error("Could not insert into SVItemValue.");
        throw new Exception("Could not insert into SVItemValue.");
      }

      cmd.CommandText = "SELECT SCOPE_IDENTITY() AS id";
      object o = cmd.ExecuteScalar();
      if (o == DBNull.Value)
      {
        // see http://msdn.microsoft.com/en-us/library/ms190315.aspx
        cmd.CommandText = "select @@IDENTITY";
        o = cmd.ExecuteScalar();
        if (o == DBNull.Value)
        {
          logger.Error("There was a problem with the database in querying SVItemValue: neither scope_identity nor @@IDENTITY worked.");
          throw new Exception("There was a problem with the database in querying SVItemValue: neither scope_identity nor @@IDENTITY worked.");
        }
      }

      return (long)(decimal)o;
    }

    /// <summary>
    /// Returns null when no SVItemValue row has this ID. The reader is closed in finally so the
    /// connection is free for its next command.
    /// </summary>
    public string GetItemValue(WFContext theContext, long theItemValueId)
    {
      string val = null;
      string s = "SELECT ItemValue FROM SVItemValue WHERE id = @ItemValueId";
      SqlCommand cmd = new SqlCommand(s, theContext.getConn());
      cmd.Transaction = theContext.getTransaction();
      cmd.Parameters.Add("@ItemValueId", theItemValueId);
      SqlDataReader reader = cmd.ExecuteReader();
      try
      {
        if (reader.Read())
        {
          val = reader.GetString(0);
        }
      }
      finally
      {
        reader.Close();
      }
      return val;
    }

    /// <summary>
    /// Removes only the value row; any key rows that reference this ID stay in SVItemKey.
    /// </summary>
    public void DeleteItemValue(WFContext theContext, long theItemValueId)
    {
      string s = "DELETE FROM SVItemValue WHERE id = @ItemValueId";
      SqlCommand cmd = new SqlCommand(s, theContext.getConn());
      cmd.Transaction = theContext.getTransaction();
      cmd.Parameters.Add("@ItemValueId", theItemValueId);
      cmd.ExecuteNonQuery();
    }

    public IItem CreateItem(WFContext theContext, string theType, string[] theKeys, DateTime[] theDates, long[] theValues, string theValue)
    {
      if (theKeys == null || theKeys.Length == 0)
      {
        logger.Error("The key array cannot be empty or null.");
        throw new Exception("ItemFactoryDatabaseImpl.CreateItem: The key array cannot be empty or null.");
      }

      int numKeys = theKeys.Length;
      int numDates = (theDates == null ? 0 : theDates.Length);
      int numValues = (theValues == null ? 0 : theValues.Length);

      string s = "insert into SVItemValue (ItemValue) values (@ItemValue)";
      SqlCommand cmd = new SqlCommand(s, theContext.getConn());
      cmd.Transaction = theContext.getTransaction();
      cmd.Parameters.Add("@ItemValue", theValue);
      int rowsAffected = cmd.ExecuteNonQuery();
      if (rowsAffected < 1)
      {
        logger.Error("Could not insert into SVItemValue.");
        throw new Exception("Could not insert into SVItemValue.");
      }

      cmd.CommandText = "select scope_identity() as id";
      object o = cmd.ExecuteScalar();
      if (o == DBNull.Value)
      {
        // see http://msdn.microsoft.com/en-us/library/ms190315.aspx
        cmd.CommandText = "select @@IDENTITY";
        o = cmd.ExecuteScalar();
        if (o == DBNull.Value)
        {
          logger.Error("There was a problem with the database in querying SVItemValue: neither scope_identity nor @@IDENTITY worked.");
          throw new Exception("There was a problem with the database in querying SVItemValue: neither scope_identity nor @@IDENTITY worked.");
        }
      }

      // The value row's identity; it is bound as the key row's ItemValueID and kept as the
      // returned item's ID.
      long id = (long)(decimal)o;

      StringWriter sw = new StringWriter();
      sw.Write("insert into SVItemKey (Type,ItemValueID,Key0");
      // Key0 is written before the loop, so the loop adds Key1 through the last key.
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
      // The same command is reused with new text, and the @ItemValue parameter is cleared before
      // the key parameters are bound.
      cmd.CommandText = sw.ToString();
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

      rowsAffected = cmd.ExecuteNonQuery();
      if (rowsAffected < 1)
      {
        logger.Error("Could not insert into SVItemKey.");
        throw new Exception("Could not insert into SVItemKey.");
      }

      // Identity is read again, this time for the key row; it becomes the ItemKeyDatabaseImpl ID
      // that Equals and Delete rely on.
      cmd.CommandText = "select scope_identity() as id";
      o = cmd.ExecuteScalar();
      if (o == DBNull.Value)
      {
        // see http://msdn.microsoft.com/en-us/library/ms190315.aspx
        cmd.CommandText = "select @@IDENTITY";
        o = cmd.ExecuteScalar();
        if (o == DBNull.Value)
        {
          logger.Error("There was a problem with the database in querying SVItemKey: neither scope_identity nor @@IDENTITY worked.");
          throw new Exception("There was a problem with the database in querying SVItemKey: neither scope_identity nor @@IDENTITY worked.");
        }
      }

      long idKey = (long)(decimal)o;

      IItemKey key = new ItemKeyDatabaseImpl(idKey, theType, theKeys, theDates, theValues);
      
      return new ItemDatabaseImpl(id, theValue, new IItemKey[] { key });
    }

    /// <summary>
    /// Finds items that have a key row of the given type matching every supplied condition. A null
    /// entry in theKeys skips that Key column, so { "a", null, "c" } filters on Key0 and Key2 only.
    /// All dates share one comparison and all values share another; a null or empty operator means
    /// =. Null arrays add no conditions.
    /// </summary>
    public IItem[] Query(WFContext theContext, string theType, string[] theKeys, DateTime[] theDates, string theDateComparison, long[] theValues, string theValueComparison)
    {
      int numKeys = (theKeys == null ? 0 : theKeys.Length);
      int numDates = (theDates == null ? 0 : theDates.Length);
      if (numDates > 0)
      {
        if (theDateComparison == null || theDateComparison.Length == 0)
        {
          theDateComparison = "=";
        }
        // The operator is checked only when it is used, so an invalid date operator is ignored
        // when no dates are given.
        theDateComparison = CheckComparison(theDateComparison);
      }
      int numValues = (theValues == null ? 0 : theValues.Length);
      if (numValues > 0)
      {
        if (theValueComparison == null || theValueComparison.Length == 0)
        {
          theValueComparison = "=";
        }
        theValueComparison = CheckComparison(theValueComparison);
      }

      ArrayList returnVal = new ArrayList();

      StringWriter sw = new StringWriter();
      // The inner join yields one row per matching key row, so an item with several matching keys
      // appears more than once in this result.
      sw.Write("select SVItemValue.ID, SVItemValue.ItemValue from SVItemValue inner join SVItemKey on SVItemValue.ID = SVItemKey.ItemValueID where ");
      sw.Write("SVItemKey.Type = @Type ");
      for (int i = 0; i < numKeys; i++)
      {
        if (theKeys[i] != null)
        {
          sw.Write(" and ");
          sw.Write("SVItemKey.Key");
          sw.Write(i);
          sw.Write(" = @Key");
          sw.Write(i);
        }
      }
      for (int i = 0; i < numDates; i++)
      {
        sw.Write(" and ");
        sw.Write("SVItemKey.Date");
        sw.Write(i);
        sw.Write(theDateComparison);
        sw.Write("@Date");
        sw.Write(i);
      }
      for (int i = 0; i < numValues; i++)
      {
        sw.Write(" and ");
        sw.Write("SVItemKey.Value");
        sw.Write(i);
        sw.Write(theValueComparison);
        // Values are longs, so they are written into the SQL text as numbers rather than bound as
        // parameters.
        sw.Write(theValues[i]);
      }
      sw.Close();
      SqlCommand cmd = new SqlCommand(sw.ToString(), theContext.getConn());
      cmd.Transaction = theContext.getTransaction();
      cmd.Parameters.Add("@Type", theType);
      // Parameters are added under the same null test as the SQL text, so each placeholder has
      // exactly one binding.
      for (int i = 0; i < numKeys; i++)
      {
        if (theKeys[i] != null)
        {
          cmd.Parameters.Add("@Key" + i, theKeys[i]);
        }
      }
      for (int i = 0; i < numDates; i++)
      {
        cmd.Parameters.Add("@Date" + i, theDates[i]);
      }

      SqlDataReader reader = cmd.ExecuteReader();
      ArrayList ids = new ArrayList();
      ArrayList values = new ArrayList();
      // Records IDs already taken so each item is returned once, in first-seen order; ids and
      // values stay aligned by index.
      Hashtable setOfIds = new Hashtable();
      try
      {
        while (reader.Read())
        {
          int ord = reader.GetOrdinal("ID");
          long id = reader.GetInt64(ord);
          if (setOfIds[id] == null)
          {
            setOfIds[id] = 1;
            ids.Add(id);

            ord = reader.GetOrdinal("ItemValue");
            values.Add(reader.GetString(ord));
          }
        }
      }
      catch (Exception e)
      {
        logger.Error("Exception thrown: {0}", e.ToString());
        throw e;
      }
      finally
      {
        // The reader has to be closed before the command is reused below, because a connection
        // allows only one open reader unless multiple active result sets are enabled.
        reader.Close();
      }

      int count = ids.Count;
      for (int i = 0; i < count; i++)
      {
        long id = (long)ids[i];

        // Get all keys for this value
        cmd.CommandText = "select * from SVItemKey where ItemValueID = " + id;
        SqlDataReader keyReader = cmd.ExecuteReader();
        try
        {
          ItemKeyDatabaseImpl[] keys = ItemKeyDatabaseImpl.CreateFromReader(theContext, keyReader);
          returnVal.Add(new ItemDatabaseImpl(id, (string)values[i], keys));
        }
        catch (Exception e)
        {
          logger.Error("Exception thrown: {0}", e.ToString());
          throw e;
        }
        finally
        {
          keyReader.Close();
        }
      }

      return (IItem[])returnVal.ToArray(typeof(IItem));
    }

    /// <summary>
    /// Returns key rows of the given type whose supplied keys match and whose Value0 is strictly
    /// below theValue. The array must be non-empty, but null entries inside it are skipped as in
    /// Query, so { null } filters on type and Value0 only.
    /// </summary>
    public IItemKey[] QueryKeysLessThan(WFContext theContext, string theType, string[] theKeys, long theValue)
    {
      IItemKey[] returnVal = new IItemKey[0];

      if (theKeys == null || theKeys.Length == 0)
      {
        logger.Error("The key array cannot be empty or null.");
        throw new Exception("ItemFactoryDatabaseImpl.QueryKeysLessThan: The key array cannot be empty or null.");
      }

      int numKeys = theKeys.Length;

      StringWriter sw = new StringWriter();
      sw.Write("select * from SVItemKey where ");
      sw.Write("SVItemKey.Type = @Type ");
      for (int i = 0; i < numKeys; i++)
      {
        if (theKeys[i] != null)
        {
          sw.Write(" and ");
          sw.Write("Key");
          sw.Write(i);
          sw.Write(" = @Key");
          sw.Write(i);
        }
      }
      sw.Write(" and Value0 < ");
      sw.Write(theValue.ToString());
      sw.Close();
      SqlCommand cmd = new SqlCommand(sw.ToString(), theContext.getConn());
      cmd.Transaction = theContext.getTransaction();
      cmd.Parameters.Add("@Type", theType);
      for (int i = 0; i < numKeys; i++)
      {
        if (theKeys[i] != null)
        {
          cmd.Parameters.Add("@Key" + i, theKeys[i]);
        }
      }

      SqlDataReader reader = cmd.ExecuteReader();
      try
      {
        returnVal = ItemKeyDatabaseImpl.CreateFromReader(theContext, reader);
      }
      catch (Exception e)
      {
        logger.Error("Exception thrown: {0}", e.ToString());
        throw e;
      }
      finally
      {
        reader.Close();
      }

      return returnVal;
    }

    /// <summary>
    /// Returns the largest Value0 among key rows of the type that match the non-null keys, or 0
    /// when no row matches, because MAX then yields NULL. The cast expects Value0 to come back as a
    /// long.
    /// </summary>
    public long QueryMax(WFContext theContext, string theType, string[] theKeys)
    {
      long returnVal = 0;

      if (theKeys == null || theKeys.Length == 0)
      {
        logger.Error("The key array cannot be empty or null.");
        throw new Exception("ItemFactoryDatabaseImpl.QueryMax: The key array cannot be empty or null.");
      }

      int numKeys = theKeys.Length;

      StringWriter sw = new StringWriter();
      sw.Write("select max(Value0) from SVItemKey where ");
      sw.Write("SVItemKey.Type = @Type ");
      for (int i = 0; i < numKeys; i++)
      {
        if (theKeys[i] != null)
        {
          sw.Write(" and ");
          sw.Write("Key");
          sw.Write(i);
          sw.Write(" = @Key");
          sw.Write(i);
        }
      }
      sw.Close();
      SqlCommand cmd = new SqlCommand(sw.ToString(), theContext.getConn());
      cmd.Transaction = theContext.getTransaction();
      cmd.Parameters.Add("@Type", theType);
      for (int i = 0; i < numKeys; i++)
      {
        if (theKeys[i] != null)
        {
          cmd.Parameters.Add("@Key" + i, theKeys[i]);
        }
      }

      SqlDataReader reader = cmd.ExecuteReader();
      try
      {
        if (reader.Read())
        {
          object o = reader.GetValue(0);
          if (!(o is DBNull))
          {
            returnVal = (long)o;
          }
        }
      }
      catch (Exception e)
      {
        logger.Error("Exception thrown: {0}", e.ToString());
        throw e;
      }
      finally
      {
        reader.Close();
      }

      return returnVal;
    }
  }
}
