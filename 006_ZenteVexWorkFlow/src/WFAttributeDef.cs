/*
 * Describes an attribute template on a process definition: a name, a type and a default value kept
 * as a string. store inserts one row linked to the owning definition's id, and query builds
 * definitions from the rows of a caller-supplied SQL command. createInstance turns a definition
 * into a new, unsaved WFAttribute that carries the default as its value.
 */
using System;
using System.Data.SqlClient;
using System.Collections;

using ZenteVex.SVCore;

namespace ZenteVex.WorkFlow {

    public class WFAttributeDef {

        private string _name;
        private WFAttributeType _type;
        /// <summary>
        /// Stored as text and passed to WFAttribute.setValue when an instance is created.
        /// </summary>
        private string _default;
        private WFProcessDef _process;

        public WFAttributeDef() {

        }

        internal void setName(string name) {
            _name = name;
        }

        internal void setType(WFAttributeType type) {
            _type = type;
        }

        internal void setDefault(string defaultValue) {
            _default = defaultValue;
        }

        internal void setProcessDef(WFProcessDef procDef) {
            this._process = procDef;
        }

        internal WFProcessDef getProcessDef() {
            return _process;
        }

        internal string getName() {
            return this._name;
        }

        internal WFAttributeType getType() {
            return this._type;
        }

        public string getDefault() {
            return this._default;
        }
        
        public void store(WFContext context) {
            SqlCommand myCommand = null;
            SqlConnection conn = context.getConn();

            String insertStat = "insert into WFATTRIBUTEDEF (Name, Type , DefaultValue, ProcID) " +
                                " VALUES( @Name, @Type, @DefaultValue, @ProcID) ";
            myCommand = new SqlCommand(insertStat, conn);
            myCommand.Transaction = context.getTransaction();
            myCommand.Parameters.Add("@Name", _name);
            myCommand.Parameters.Add("@Type", _type);
            myCommand.Parameters.Add("@DefaultValue", _default);
            myCommand.Parameters.Add("@ProcID", _process.getId());
            myCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Works like WFAttribute.query, except that rows need Name, Type and DefaultValue, and
        /// each definition's process is left unset.
        /// </summary>
        public static Object[] query(WFContext context, String exp) {
            SqlConnection conn = context.getConn();
            ArrayList myArray = new ArrayList();

            SqlCommand myCommand = new SqlCommand(exp, conn);
            if (context.getTransaction() != null) {
                myCommand.Transaction = context.getTransaction();
            }
            SqlDataReader myReader = myCommand.ExecuteReader();

            while (myReader.Read()) {
                WFAttributeDef pAtt = new WFAttributeDef();
                pAtt.loadAttributes(myReader);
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
            // Narrowed from a 32-bit integer to short, then cast to the enum.
            setType((WFAttributeType)(short)myReader.GetInt32(ordinal));
            ordinal = myReader.GetOrdinal("DefaultValue");
            setDefault(myReader.GetString(ordinal));
        }

        /// <summary>
        /// The new attribute is dirty, has id -1 and has no process, so setProcess must be called
        /// before store. A null default leaves its value unset, and a string default such as "true"
        /// passes through setValue unchanged.
        /// </summary>
        public WFAttribute createInstance() {
            WFAttribute attr = new WFAttribute();
            attr.setName(_name);
            attr.setType(_type);
            attr.setValue(_default);
            return attr;
        }

    }
}
