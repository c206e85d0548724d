/*
 * Holds one named, typed value that belongs to a workflow process instance and keeps it as a
 * string, converting it to a typed object only when it is read. Every setter except setId marks
 * the object dirty, and setType must run before setValue so that boolean normalisation applies.
 * store writes the attribute through the context's connection and transaction: it inserts when no
 * id is known and reads back the new identity, and it updates otherwise. In both cases it then
 * clears the dirty flag. query turns each row of a caller-supplied SQL command into an attribute
 * that starts out not dirty.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Collections;
using System.Data;
using System.Text;
using System.Data.SqlClient;

using ZenteVex.SVCore;

namespace ZenteVex.WorkFlow {
    public class WFAttribute {

        private string _name;
        private WFAttributeType _type;
        private string _value;
        private WFProcess _process;
        private bool _dirty;
        /// <summary>
        /// A value of -1 means the attribute has not been stored yet; store checks it to choose
        /// between insert and update, and replaces it with the generated identity after an insert.
        /// </summary>
        private long _id = -1;

        /// <summary>
        /// Shared by all instances, this supplies the message text for the identity-retrieval error
        /// in store.
        /// </summary>
        static ResourceManager rm = new ResourceManager("ZenteVex.WorkFlow.WorkFlowDef", Assembly.GetExecutingAssembly());

        public WFAttribute() {
            // A new attribute has never been written, so it starts dirty.
            _dirty = true;
        }

        internal void setName(string name) {
            _name = name;
            _dirty = true;
        }

        internal bool isDirty() {
            return _dirty;
        }

        internal void setType(WFAttributeType type) {
            _type = type;
            _dirty = true;
        }

        internal void setValue(object attrValue) {
            string s = "";
            // A null input returns early, leaving the previous value and the dirty flag as they
            // were.
            if (attrValue == null){
                return;
            }
            WFAttributeType aType = _type;
            if (aType == WFAttributeType.BooleanType) {
                if (attrValue is bool) {
                    if ((bool)attrValue) {
                        s = "true";
                    } else {
                        s = "false";
                    }
                } else if (attrValue is double || attrValue is float || attrValue is int || attrValue is long) {
                    if (Convert.ToDouble(attrValue) == 0.0) {
                        s = "false";
                    } else {
                        s = "true";
                    }
                } else {
                    s = attrValue.ToString();
                }
            } else {
                s = attrValue.ToString();
            }
            _value = s;
            _dirty = true;
        }

        internal void setProcess(WFProcess proc) {
            _process = proc;
            _dirty = true;
        }

        internal WFProcess getProcess() {
            return this._process;
        }

        internal string getName() {
            return this._name;
        }

        internal WFAttributeType getType() {
            return this._type;
        }

        /// <summary>
        /// For boolean and number types, an empty or null string gives null; date and string types
        /// check only for null. A type outside the four cases gives null, and text that does not
        /// parse throws from the Parse call.
        /// </summary>
        internal object getValue() {
            object o = null;
            switch (_type) {
                case WFAttributeType.BooleanType: {
                        if (_value != null && _value.Length > 0) {
                            o = bool.Parse(_value);
                        }
                        break;
                    }
                case WFAttributeType.NumberType: {
                        if (_value != null && _value.Length > 0) {
                            o = double.Parse(_value);
                        }
                        break;
                    }
                case WFAttributeType.DateType: {
                        if (_value != null) {
                            o = DateTime.Parse(_value);
                        }
                        break;
                    }
                case WFAttributeType.StringType: {
                        if (_value != null) {
                            o = _value;
                        }
                        break;
                    }
            }
            return o;
        }

        internal Int64 getId() {
            return _id;
        }

        internal void setId(long id) {
            _id = id;
        }

        internal void setDirty(bool dirty) {
            _dirty = dirty;
        }

        public void store(WFContext context) {
            SqlCommand myCommand = null;
            SqlConnection conn = context.getConn();
            String insertStat = null;
            // The update branch builds the id into the statement text, and its SET list leaves
            // ProcID as it was.
            if (_id == -1) {
                insertStat = "insert into WFATTRIBUTE (Name, Type , AttrValue, ProcID) " + " VALUES( @Name, @Type, @AttrValue, @ProcID) ";
            } else {
                insertStat = "update WFATTRIBUTE set Name = @Name, Type = @Type, AttrValue = @AttrValue "
                             + " where Id =" + getId();
            }
            myCommand = new SqlCommand(insertStat, conn);
            myCommand.Transaction = context.getTransaction();
            myCommand.Parameters.Add("@Name", _name);
            myCommand.Parameters.Add("@Type", _type);
            myCommand.Parameters.Add("@AttrValue", _value);
            // _process must be set before store, because its id is read here even for an update.
            myCommand.Parameters.Add("@ProcID", _process.getId());
            myCommand.ExecuteNonQuery();

            // The identity is read on the same command and transaction: scope_identity first,
            // @@IDENTITY only if that is null, and an exception if both are null.
            if (getId() == -1) {
                long newId = 0;
                myCommand.CommandText = "select scope_identity() as id";
                object idResult = myCommand.ExecuteScalar();

                if (idResult == DBNull.Value) {
                    myCommand.CommandText = "select @@IDENTITY";
                    idResult = myCommand.ExecuteScalar();
                    if (idResult == DBNull.Value) {
                        throw new Exception(rm.GetString("Common.ScopeIdentityError"));
                    }
                }

                // The identity query returns a boxed decimal, so it is unboxed as decimal before
                // narrowing; casting the boxed value straight to long would throw
                // InvalidCastException.
                newId = (long)(decimal)idResult;
                setId(newId);
            }
            setDirty(false);
        }

        /// <summary>
        /// exp is run exactly as given, and the context's transaction is attached only if one
        /// exists. Each row must supply Name, Type, Id and AttrValue columns, and the loaded
        /// attributes have no process set.
        /// </summary>
        public static object[] query(WFContext context, String exp) {
            SqlConnection conn = context.getConn();
            ArrayList myArray = new ArrayList();

            SqlCommand myCommand = new SqlCommand(exp, conn);
            if (context.getTransaction() != null) {
                myCommand.Transaction = context.getTransaction();
            }
            SqlDataReader myReader = myCommand.ExecuteReader();

            while (myReader.Read()) {
                WFAttribute pAtt = new WFAttribute();
                pAtt.loadAttributes(myReader);
                pAtt.setDirty(false);
                myArray.Add(pAtt);
            }
            myReader.Close();
            return (Object[])myArray.ToArray();
        }

        private void loadAttributes(SqlDataReader myReader) {
            int ordinal = 0;
            ordinal = myReader.GetOrdinal("Name");
            setName(myReader.GetString(ordinal));
            ordinal = myReader.GetOrdinal("Type");
            // The column is read as a 32-bit integer, then narrowed to short and then to the enum.
            setType((WFAttributeType)(short)myReader.GetInt32(ordinal));
            ordinal = myReader.GetOrdinal("Id");
            setId(myReader.GetInt64(ordinal));
            ordinal = myReader.GetOrdinal("AttrValue");
            // Because setType has already run, setValue applies its boolean handling here;
            // GetString throws if the column is NULL.
            setValue(myReader.GetString(ordinal));
        }

    }
}
