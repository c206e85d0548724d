/*
 * Keeps a query's field definitions and turns them into the forms other layers use. These are a
 * saved XML string in a one-row DataTable, a WHERE clause string for table queries, criteria
 * DataTables and their XML for infoset and LDB queries, a select string, and rows for the mapper
 * table. There are two lists: the designed list in _listOfFields, and a runtime list cloned from
 * it by SyncCloneWithBaseFieldList. Each GetRunning… method and GetSelectStatementForLDB builds
 * the runtime list on first use and reads from it afterwards, so later edits to the designed list
 * do not reach it until it is cloned again. Saving goes through GetFieldDetailsXElement and its
 * helpers, and loading goes through ReturnFieldDetails and its helpers, which read back the same
 * element names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

using Talberen.Athena.AthenaEngine.AthenaDataTypes;
using Talberen.Athena.AthenaEngine.Resource;
using Talberen.Athena.AthenaEngine.ShuttleQuery;

using log4net;

namespace Talberen.Athena.AthenaEngine.QueryFieldList
{
       /// <summary>
    /// List of fields for every table added in query window
    /// </summary>
    public class FieldList
    {
        #region Private Variables
        /// <summary>
        /// List of fields(FieldDetail object) with mapping and criteria
        /// </summary>
        private FieldBindingList _listOfFields;

        /// <summary>
        /// This is a list which is used at run times for queries
        /// </summary>
        private FieldBindingList _runtimeListOfFields;

        /// <summary>
        /// Used only by ReturnFieldConditions, to record a failed parse of a field's conditions
        /// before it returns null.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(FieldList));

        #endregion

        #region Properties

        /// <summary>
        /// List of fields(FieldDetail object) with mapping and criteria. This property is be used afetr final query design has been created.
        /// </summary>
        public FieldBindingList ListOfFields
        {
            get { return _listOfFields; }
            // Replacing the designed list leaves any runtime list already built in place. Call
            // SyncCloneWithBaseFieldList, or set RunTimeListOfFields to null, so the next run
            // method clones the new list.
            set { _listOfFields = value; }
        }

        /// <summary>
        /// List of fields(FieldDetail object). This is a copy of original _listOfFields with runtime conditions mixed to it. This is created when run query option is selected.
        /// </summary>
        public FieldBindingList RunTimeListOfFields
        {
            get { return _runtimeListOfFields; }
            // Assigning null makes the next run method clone a fresh copy from ListOfFields.
            // Assigning a list makes the run methods use that list as it is, without cloning.
            set { _runtimeListOfFields = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Generate a datatable to save FieldList in XML format.
        /// </summary>
        /// <returns></returns>
        public DataTable GetFieldListDatatable(QueryDatasourceType queryType)
        {
            // The field elements go under one FieldList root. GetFieldDetailsXElement returns null
            // for a null or empty list, and XElement ignores null content, so no fields save as an
            // empty FieldList element that PopulateFieldList reads back as an empty list.
            XElement elements = new XElement("FieldList", GetFieldDetailsXElement(_listOfFields, queryType));
            StringBuilder sb = new StringBuilder();
            TextWriter tw = new StringWriter(sb);
            elements.Save(tw);

            // The whole XML string is stored as the single value of a table with one row and one
            // string column, named after QueryFieldDetails. PopulateFieldList reads back exactly
            // row 0, column 0 of such a table.
            DataTable dtSaveQueryFields = new DataTable(ShuttleQueryTableName.QueryFieldDetails.ToString());
            dtSaveQueryFields.Columns.Add("QueryFields", typeof(string));
            DataRow drRow = dtSaveQueryFields.NewRow();
            drRow[0] = sb.ToString();
            dtSaveQueryFields.Rows.Add(drRow);

            return dtSaveQueryFields;
        }

        /// <summary>
        /// Generate a field list from the XML fetched from the stored table
        /// </summary>
        /// <param name="pdtQueryFields"></param>
        public void PopulateFieldList(DataTable pdtQueryFields, QueryDatasourceType queryType)
        {
            // A table with no rows or no columns leaves ListOfFields as it was instead of clearing
            // it.
            if (pdtQueryFields.Rows.Count > 0 && pdtQueryFields.Columns.Count > 0)
            {
                // Only the first cell is read, and any further rows are ignored.
                string strXMLContent = pdtQueryFields.Rows[0][0].ToString();

                // Pass the same query type that was used when saving. ReturnFieldDetails reads the
                // LDB and infoset elements only for those types, and for LDB the Low, High and
                // Multi elements are then required.
                XElement root = XElement.Load(XmlReader.Create(new StringReader(strXMLContent)));

                this.ListOfFields = FieldBindingList.ToBindingList(ReturnFieldDetails(root, queryType));
            }
        }

        /// <summary>
        /// Generates a where clause string from Fieldlist to run on app server for tables
        /// </summary>
        /// <returns></returns>
        public string GetRunningWhereClauseForTableQuery()
        {
            // The runtime clone is built only on first use. Later calls reuse it, including any
            // runtime conditions already merged into it.
            if (this._runtimeListOfFields == null)
            {
                SyncCloneWithBaseFieldList();
            }

            FieldDetail objFieldDetail = null;
            string strRunningQuery = string.Empty; ;
            string strAndString = string.Empty;

            // Only database rows flagged as criteria contribute. Each non-empty clause from
            // GetFieldWhereClause is followed by " AND ", and an empty clause adds nothing.
            for (int intFieldCount = 0; intFieldCount < _runtimeListOfFields.Count; intFieldCount++)
            {
                objFieldDetail = _runtimeListOfFields[intFieldCount];
                if (objFieldDetail.TypeOfRow == RowType.DatabaseRow && objFieldDetail.Criteria)
                {
                    strAndString = objFieldDetail.GetFieldWhereClause();
                    if (strAndString.Length > 0)
                        strAndString += " AND ";

                    strRunningQuery += strAndString;
                }
            }

            if (strRunningQuery.Length > 0)
            {
                // Cuts the trailing " AND ", which is five characters. For example, clauses A and
                // B build "A AND B AND ", which becomes " WHERE A AND B". With no clauses the
                // result stays an empty string rather than a bare WHERE.
                strRunningQuery = strRunningQuery.Substring(0, strRunningQuery.Length - 5);
                strRunningQuery = " WHERE " + strRunningQuery;
            }

            return strRunningQuery;
        }

        /// <summary>
        /// Generates a where clause string from Fieldlist to run on app server for infoset
        /// </summary>
        /// <returns></returns>
        public DataTable GetRunningWhereClauseForInfosetQuery()
        {
            // Output fields get one row each, and criteria fields get one row per condition. For
            // an output field, the first condition is written into the field's own output row, and
            // each further condition gets a new row repeating the field's columns. A database row
            // with neither output nor conditions still gets one row, so every database row yields
            // at least one row, and other row types yield none. The AndOr column is never filled
            // here.
            bool blnOrWhereConditionJoin = false;

            if (this._runtimeListOfFields == null)
            {
                SyncCloneWithBaseFieldList();
            }

            IEnumerable<FieldCondition> itrOrConditionJoins;

            FieldDetail objFieldDetail = null;
            DataTable dtCriteriaTable = CreateQueryCriteriaTableColumns();

            for (int intFieldCount = 0; intFieldCount < _runtimeListOfFields.Count; intFieldCount++)
            {
                objFieldDetail = _runtimeListOfFields[intFieldCount];

                // Reset for every field, so an OR join found on one field cannot relax the
                // required-value check on the next field.
                blnOrWhereConditionJoin = false;

                if (objFieldDetail.TypeOfRow == RowType.DatabaseRow)
                {
                    DataRow drNewCriteriaRow = null;

                    // An output field gets a row prepared with name, size, type, SapType and the
                    // Output flag. The row is added to the table only further down, once its
                    // selection columns are set.
                    if (objFieldDetail.Output)
                    {
                        drNewCriteriaRow = dtCriteriaTable.NewRow();

                        drNewCriteriaRow[InfosetCriteriaFields.Name.ToString()] = objFieldDetail.FieldName;
                        drNewCriteriaRow[InfosetCriteriaFields.Size.ToString()] = objFieldDetail.FieldSize;
                        drNewCriteriaRow[InfosetCriteriaFields.Type.ToString()] = objFieldDetail.FieldType;
                        drNewCriteriaRow[InfosetCriteriaFields.SapType.ToString()] = objFieldDetail.FieldSapType;
                        drNewCriteriaRow[InfosetCriteriaFields.Output.ToString()] = objFieldDetail.Output;
                    }

                    if (objFieldDetail.Criteria && objFieldDetail.Conditions != null && objFieldDetail.Conditions.Count > 0)
                    {
                        if (drNewCriteriaRow != null)
                        {
                            // The field counts as OR-joined when any of its conditions has an Or
                            // join. On this output path, an OR-joined required field may then
                            // carry an empty criteria string without throwing.
                            itrOrConditionJoins = HasOrConditionJoin(objFieldDetail);

                            blnOrWhereConditionJoin = itrOrConditionJoins.Count() > 0 ? true : false;

                            FieldCondition objCondition = null;
                            for (int intConditionIndex = 0; intConditionIndex < objFieldDetail.Conditions.Count; intConditionIndex++)
                            {
                                objCondition = objFieldDetail.Conditions[intConditionIndex];

                                // Index 0 reuses the output row prepared above, and later indexes
                                // start a fresh row. For example, an output field with three
                                // conditions yields three rows, each with Output true, the first
                                // being that prepared row.
                                if (intConditionIndex != 0)
                                {
                                    drNewCriteriaRow = dtCriteriaTable.NewRow();

                                    drNewCriteriaRow[InfosetCriteriaFields.Name.ToString()] = objFieldDetail.FieldName;
                                    drNewCriteriaRow[InfosetCriteriaFields.Size.ToString()] = objFieldDetail.FieldSize;
                                    drNewCriteriaRow[InfosetCriteriaFields.Type.ToString()] = objFieldDetail.FieldType;
                                    drNewCriteriaRow[InfosetCriteriaFields.SapType.ToString()] = objFieldDetail.FieldSapType;
                                    drNewCriteriaRow[InfosetCriteriaFields.Output.ToString()] = objFieldDetail.Output;
                                }

                                drNewCriteriaRow[InfosetCriteriaFields.Selection.ToString()] = objFieldDetail.Criteria;
                                drNewCriteriaRow[InfosetCriteriaFields.NotOperator.ToString()] = objCondition.NotOperator;
                                drNewCriteriaRow[InfosetCriteriaFields.Operator.ToString()] = objCondition.Operator;
                                drNewCriteriaRow[InfosetCriteriaFields.Criteria.ToString()] = objFieldDetail.GetConditionWhereClauseForInfoSetQuery(objCondition);
                                drNewCriteriaRow[InfosetCriteriaFields.Kind.ToString()] = objFieldDetail.ParameterType;
                                // Operator precedence makes this (IsOutputAllowed &&
                                // FieldDetailType != InfoSetQuerySelectionRow) ? false : true. The
                                // flag is therefore false only for a field that allows output and
                                // is not an infoset selection row. A selection row always gets
                                // true, and so does any field with IsOutputAllowed false.
                                drNewCriteriaRow[InfosetCriteriaFields.IsExistingSelection.ToString()] = objFieldDetail.IsOutputAllowed && objFieldDetail.FieldDetailType.Equals(FieldDetailType.InfoSetQuerySelectionRow) == false ? false : true;

                                // A required field must yield a non-empty criteria string from
                                // GetConditionWhereClauseForInfoSetQuery unless it is OR-joined.
                                // Otherwise the whole build stops with the IDM_FillRequiredField
                                // message, and no table is returned.
                                if (objFieldDetail.Required && !blnOrWhereConditionJoin && string.IsNullOrEmpty(drNewCriteriaRow[InfosetCriteriaFields.Criteria.ToString()].ToString()))
                                {
                                    //Throw a message to user if not have any value
                                    throw new Exception(AthenaEngineResource.IDM_FillRequiredField);
                                }

                                dtCriteriaTable.Rows.Add(drNewCriteriaRow);
                            }
                        }
                        else
                        {
                            // A criteria field without output gets one complete row per condition.
                            // Here the required check does not look at OR joins, so any empty
                            // criterion on a required field throws.
                            FieldCondition objCondition = null;
                            for (int intConditionIndex = 0; intConditionIndex < objFieldDetail.Conditions.Count; intConditionIndex++)
                            {
                                objCondition = objFieldDetail.Conditions[intConditionIndex];

                                drNewCriteriaRow = dtCriteriaTable.NewRow();

                                drNewCriteriaRow[InfosetCriteriaFields.Name.ToString()] = objFieldDetail.FieldName;
                                drNewCriteriaRow[InfosetCriteriaFields.Size.ToString()] = objFieldDetail.FieldSize;
                                drNewCriteriaRow[InfosetCriteriaFields.Type.ToString()] = objFieldDetail.FieldType;
                                drNewCriteriaRow[InfosetCriteriaFields.SapType.ToString()] = objFieldDetail.FieldSapType;
                                drNewCriteriaRow[InfosetCriteriaFields.Output.ToString()] = objFieldDetail.Output;
                                drNewCriteriaRow[InfosetCriteriaFields.Selection.ToString()] = objFieldDetail.Criteria;
                                drNewCriteriaRow[InfosetCriteriaFields.NotOperator.ToString()] = objCondition.NotOperator;
                                drNewCriteriaRow[InfosetCriteriaFields.Operator.ToString()] = objCondition.Operator;
                                drNewCriteriaRow[InfosetCriteriaFields.Criteria.ToString()] = objFieldDetail.GetConditionWhereClauseForInfoSetQuery(objCondition);
                                drNewCriteriaRow[InfosetCriteriaFields.Kind.ToString()] = objFieldDetail.ParameterType;
                                drNewCriteriaRow[InfosetCriteriaFields.IsExistingSelection.ToString()] = objFieldDetail.IsOutputAllowed && objFieldDetail.FieldDetailType.Equals(FieldDetailType.InfoSetQuerySelectionRow) == false ? false : true;

                                if (objFieldDetail.Required && string.IsNullOrEmpty(drNewCriteriaRow[InfosetCriteriaFields.Criteria.ToString()].ToString()))
                                {
                                    //Throw a message to user if not have any value
                                    throw new Exception(AthenaEngineResource.IDM_FillRequiredField);
                                }

                                dtCriteriaTable.Rows.Add(drNewCriteriaRow);
                            }
                        }
                    }
                    else if (drNewCriteriaRow != null)
                    {
                        // An output field without criteria conditions keeps its output row, adding
                        // only the selection flag, Kind and the existing-selection flag.
                        // NotOperator, Operator and Criteria stay DBNull.
                        drNewCriteriaRow[InfosetCriteriaFields.Selection.ToString()] = objFieldDetail.Criteria;
                        drNewCriteriaRow[InfosetCriteriaFields.Kind.ToString()] = objFieldDetail.ParameterType;
                        drNewCriteriaRow[InfosetCriteriaFields.IsExistingSelection.ToString()] = objFieldDetail.IsOutputAllowed && objFieldDetail.FieldDetailType.Equals(FieldDetailType.InfoSetQuerySelectionRow) == false ? false : true;

                        dtCriteriaTable.Rows.Add(drNewCriteriaRow);
                    }
                    else
                    {
                        // A field with neither output nor conditions is still sent, marked Output
                        // false and Selection true whatever its Criteria flag is.
                        drNewCriteriaRow = dtCriteriaTable.NewRow();

                        drNewCriteriaRow[InfosetCriteriaFields.Name.ToString()] = objFieldDetail.FieldName;
                        drNewCriteriaRow[InfosetCriteriaFields.Size.ToString()] = objFieldDetail.FieldSize;
                        drNewCriteriaRow[InfosetCriteriaFields.Type.ToString()] = objFieldDetail.FieldType;
                        drNewCriteriaRow[InfosetCriteriaFields.SapType.ToString()] = objFieldDetail.FieldSapType;
                        drNewCriteriaRow[InfosetCriteriaFields.Output.ToString()] = false;
                        drNewCriteriaRow[InfosetCriteriaFields.Selection.ToString()] = true;
                        drNewCriteriaRow[InfosetCriteriaFields.Kind.ToString()] = objFieldDetail.ParameterType;
                        drNewCriteriaRow[InfosetCriteriaFields.IsExistingSelection.ToString()] = objFieldDetail.IsOutputAllowed && objFieldDetail.FieldDetailType.Equals(FieldDetailType.InfoSetQuerySelectionRow) == false ? false : true;

                        dtCriteriaTable.Rows.Add(drNewCriteriaRow);
                    }
                }
            }

            return dtCriteriaTable;
        }

        /*
        <QueryCriteriaTable>
        <Name>MARA~MSTAE</Name>        
        <Size>2</Size>
        <Type>PackedString</Type>
        <Criteria>3</Criteria>
        </QueryCriteriaTable>
        <QueryCriteriaTable>
            <Name>MARA~MSTAE</Name>
            <Size>2</Size>
            <Type>PackedString</Type>
            <SapType>CHAR</SapType>
            <Criteria>  LIKE '%4'</Criteria>
            <NotOperator>false</NotOperator>
            <Operator>LIKE</Operator>            
            <Selection>1</Selection>
            <Output>1</Output>
            <AndOr>O</AndOr>
        </QueryCriteriaTable>
        */
        public string GetRunningWhereClauseForInfosetQueryAsXML()
        {
            // WriteSchema puts the column definitions into the XML, so
            // GetDataTableFromXMLForInfosetQuery can rebuild typed columns. A table with no rows
            // gives an empty string, which that reader turns into an empty table with the standard
            // columns.
            DataTable dtWhereConditionInfoSet = GetRunningWhereClauseForInfosetQuery();

            if (dtWhereConditionInfoSet != null && dtWhereConditionInfoSet.Rows.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                StringWriter sw = new StringWriter(sb);
                dtWhereConditionInfoSet.WriteXml(sw, XmlWriteMode.WriteSchema);
                return sb.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Generates a datatable from Fieldlist to run LDB query on app server
        /// </summary>
        /// <returns></returns>
        public DataTable GetRunningWhereClauseForLDB()
        {
            // Built on first use, as in the other run methods.
            if (this._runtimeListOfFields == null)
            {
                SyncCloneWithBaseFieldList();
            }

            DataTable dtLDBCriteriaTable = CreateLDBCriteriaTableColumns();

            // Only LDB selection rows become criteria here; output fields are listed by
            // GetSelectStatementForLDB instead. Each condition adds zero, one or several rows,
            // depending on its operator and values.
            IEnumerable<FieldDetail> itrSelectionFields = _runtimeListOfFields.Where(e => e.FieldDetailType == FieldDetailType.LDBSelectionRow);
            // These two are shared across loop passes. Every path below either sets them before
            // calling AddRowToLDBCriteriaTable or skips the condition.
            string strValue1 = string.Empty;
            string strValue2 = string.Empty;

            bool blnOrWhereConditionJoin = false;

            foreach (FieldDetail itrSelectionField in itrSelectionFields)
            {
                blnOrWhereConditionJoin = false;

                // A field whose Conditions is null adds no rows, even when it is required.
                if (itrSelectionField.Conditions != null)
                {
                    IEnumerable<FieldCondition> itrOrConditionJoins = HasOrConditionJoin(itrSelectionField);

                    blnOrWhereConditionJoin = itrOrConditionJoins.Count() > 0 ? true : false;

                    foreach (FieldCondition condition in itrSelectionField.Conditions)
                    {
                        // The operator is matched ignoring case. A continue in any case below
                        // skips to the next condition of the same field, not to the next field.
                        switch (condition.Operator.ToUpperInvariant())
                        {
                            case "IN":
                                {
                                    // IN with a null or empty value list adds no rows. It throws
                                    // only for a required field with no OR-joined condition.
                                    if (condition.Values == null)
                                    {
                                        if (itrSelectionField.Required && !blnOrWhereConditionJoin)
                                        {
                                            throw new Exception(AthenaEngineResource.IDM_FillRequiredField);
                                        }
                                    }
                                    else
                                    {
                                        if (condition.Values.Count > 0)
                                        {
                                            String strValues = string.Empty;

                                            DataValueType dataValueType = condition.GetValueType(false);
                                            // For a file value, only the first value is read: its
                                            // runnable value is treated as a comma-separated list,
                                            // and each piece becomes its own EQ row. For example,
                                            // "10,20,30" yields three rows with Low 10, 20 and 30,
                                            // signed I, or E when NotOperator is set. Pieces are
                                            // not trimmed, and an empty piece still adds a row.
                                            if (dataValueType == DataValueType.FileValue)
                                            {
                                                strValues = string.Empty;
                                                strValues = condition.Values[0].GetRunnableValue(false, condition.DoPadding);
                                                var strValueArray = strValues.Split(new Char[] { ',' });
                                                if (strValueArray.Length > 0)
                                                {
                                                    foreach (string strValue in strValueArray)
                                                    {
                                                        AddRowToLDBCriteriaTable(dtLDBCriteriaTable, strValue, string.Empty, "=", condition.NotOperator, itrSelectionField);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Otherwise each listed value becomes one EQ row, so
                                                // IN is sent as a set of equality rows that share
                                                // the field's sign.
                                                foreach (BaseDataType objDataType in condition.Values)
                                                {
                                                    AddRowToLDBCriteriaTable(dtLDBCriteriaTable, objDataType.GetRunnableValue(false, condition.DoPadding), string.Empty, "=", condition.NotOperator, itrSelectionField);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (itrSelectionField.Required && !blnOrWhereConditionJoin)
                                            {
                                                throw new Exception(AthenaEngineResource.IDM_FillRequiredField);
                                            }
                                        }
                                    }

                                    break;
                                }
                            case "BETWEEN":
                                {
                                    // BETWEEN needs exactly two values, both with non-empty data.
                                    // Anything else adds no row and throws only for a required,
                                    // non-OR-joined field. For example, values 1 and 9 give one
                                    // row with Operator BT, Low 1 and High 9.
                                    if (condition.Values != null && condition.Values.Count == 2)
                                    {
                                        if (condition.Values[0] != null && !string.IsNullOrEmpty(condition.Values[0].Value))
                                            strValue1 = condition.Values[0].GetRunnableValue(false, condition.DoPadding);
                                        else
                                        {
                                            if (itrSelectionField.Required && !blnOrWhereConditionJoin)
                                            {
                                                throw new Exception(AthenaEngineResource.IDM_FillRequiredField);
                                            }

                                            continue;
                                        }

                                        if (condition.Values[1] != null)
                                        {
                                            if (string.IsNullOrEmpty(condition.Values[1].Value))
                                            {
                                                if (itrSelectionField.Required && !blnOrWhereConditionJoin)
                                                {
                                                    throw new Exception(AthenaEngineResource.IDM_FillRequiredField);
                                                }

                                                continue;
                                            }
                                            else
                                            {
                                                strValue2 = condition.Values[1].GetRunnableValue(false, condition.DoPadding);
                                            }
                                        }
                                        else
                                        {
                                            if (itrSelectionField.Required && !blnOrWhereConditionJoin)
                                            {
                                                throw new Exception(AthenaEngineResource.IDM_FillRequiredField);
                                            }

                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        if (itrSelectionField.Required && !blnOrWhereConditionJoin)
                                        {
                                            throw new Exception(AthenaEngineResource.IDM_FillRequiredField);
                                        }

                                        continue;
                                    }

                                    AddRowToLDBCriteriaTable(dtLDBCriteriaTable, strValue1, strValue2, "BETWEEN", condition.NotOperator, itrSelectionField);

                                    break;
                                }
                            case "IS NULL":
                                {
                                    AddRowToLDBCriteriaTable(dtLDBCriteriaTable, string.Empty, string.Empty, "=", false, itrSelectionField);
                                    break;
                                }
                            case "IS NOT NULL":
                                {
                                    AddRowToLDBCriteriaTable(dtLDBCriteriaTable, string.Empty, string.Empty, "=", true, itrSelectionField);
                                    break;
                                }
                            default:
                                {
                                    // Any other operator uses only the first value. A missing or
                                    // empty first value skips the condition, and throws only for a
                                    // required, non-OR-joined field.
                                    if (condition.Values != null && condition.Values.Count >= 1 && condition.Values[0] != null)
                                    {
                                        if (string.IsNullOrEmpty(condition.Values[0].Value))
                                        {
                                            if (itrSelectionField.Required && !blnOrWhereConditionJoin)
                                            {
                                                throw new Exception(AthenaEngineResource.IDM_FillRequiredField);
                                            }

                                            continue;
                                        }
                                        else
                                        {
                                            strValue1 = condition.Values[0].GetRunnableValue(false, condition.DoPadding);

                                            // For LIKE, each % becomes *, and ConvertToLDBOperator
                                            // maps LIKE to CP. So "AB%" is sent as Low "AB*" with
                                            // operator CP.
                                            if (condition.Operator.ToUpperInvariant().Equals("LIKE"))
                                            {
                                                strValue1 = strValue1.Replace("%", "*");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (itrSelectionField.Required && !blnOrWhereConditionJoin)
                                        {
                                            throw new Exception(AthenaEngineResource.IDM_FillRequiredField);
                                        }

                                        continue;
                                    }

                                    AddRowToLDBCriteriaTable(dtLDBCriteriaTable, strValue1, string.Empty, condition.Operator, condition.NotOperator, itrSelectionField);

                                    break;
                                }
                        }
                    }
                }
            }

            return dtLDBCriteriaTable;
        }

        /*
            <LDBCriteriaTable>
            <ParameterName>BIBLIOGRAPHY</ParameterName>
            <Low>DVD_DVD_AOD</Low>
            <Sign>I</Sign>
            <Operator>EQ</Operator>
            <FieldType>SelectionOption</FieldType>
            </LDBCriteriaTable>
            <LDBCriteriaTable>
               <ParameterName>MATERIAL_TYPE</ParameterName>
               <Low></Low>
               <Sign></Sign>
               <Operator></Operator>
               <FieldType>Output</FieldType>
            </LDBCriteriaTable>
            <LDBCriteriaTable>
               <ParameterName>STOCK</ParameterName>
               <Low></Low>
               <Sign></Sign>
               <Operator></Operator>
               <FieldType>Output</FieldType>
            </LDBCriteriaTable>
            <LDBCriteriaTable>
               <ParameterName>FISCAL-YEAR</ParameterName>
               <Low></Low>
               <Sign></Sign>
               <Operator></Operator>
               <FieldType>Output</FieldType>
            </LDBCriteriaTable>
            <LDBCriteriaTable>
               <ParameterName>BUDAT</ParameterName>
               <Low>01.01.2013</Low>
               <High>30.01.2013</High>
               <Sign>I</Sign>
               <Operator>BT</Operator>
               <FieldType>RANG_DEFAULT_SIGN</FieldType>
            </LDBCriteriaTable>
            <LDBCriteriaTable>
               <ParameterName>FROM_POSTING_DATE</ParameterName>
               <Low>20130101</Low>
               <Sign>I</Sign>
               <Operator>EQ</Operator>
               <FieldType>SelectionOption</FieldType>
            </LDBCriteriaTable>
            <LDBCriteriaTable>
               <ParameterName>IGNORE_VALUE_DATE_RANGE</ParameterName>
               <Low>X</Low>
               <Sign>I</Sign>
               <Operator>EQ</Operator>
               <FieldType>SelectionOption</FieldType>
            </LDBCriteriaTable>
            <LDBCriteriaTable>
               <ParameterName>NUM_DOCS</ParameterName>
               <Low>10</Low>
               <Sign>I</Sign>
               <Operator>EQ</Operator>
               <FieldType>SelectionOption</FieldType>
            </LDBCriteriaTable>
         */
        public string GetRunningWhereClauseForLDBAsXML()
        {
            // Same scheme as the infoset XML: the schema is embedded for
            // GetDataTableFromXMLForLDBQuery, and a table with no rows gives an empty string.
            DataTable dtWhereConditionInfoSet = GetRunningWhereClauseForLDB();

            if (dtWhereConditionInfoSet != null && dtWhereConditionInfoSet.Rows.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                StringWriter sw = new StringWriter(sb);
                dtWhereConditionInfoSet.WriteXml(sw, XmlWriteMode.WriteSchema);
                return sb.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets a DataTable object from XML string having the criteria for running a query on Appserver
        /// </summary>
        /// <param name="pstrWhereClauseXML"></param>
        /// <returns></returns>
        public static DataTable GetDataTableFromXMLForInfosetQuery(string pstrWhereClauseXML)
        {
            // Blank or whitespace-only XML returns a fresh empty table with the standard infoset
            // columns. Otherwise ReadXml rebuilds the table, using the schema written by
            // GetRunningWhereClauseForInfosetQueryAsXML. A null string throws at Trim.
            if (pstrWhereClauseXML.Trim().Length > 0)
            {
                StringReader srXMLReader = new StringReader(pstrWhereClauseXML);

                DataTable dtXMLContent = new DataTable("QueryCriteriaTable");
                dtXMLContent.ReadXml(srXMLReader);

                return dtXMLContent;
            }
            else
            {
                return CreateQueryCriteriaTableColumns();
            }
        }

        /// <summary>
        /// Gets a DataTable object from XML string having the criteria for running a query on Appserver
        /// </summary>
        /// <param name="pstrWhereClauseXML"></param>
        /// <returns></returns>
        public static DataTable GetDataTableFromXMLForLDBQuery(string pstrWhereClauseXML)
        {
            // Mirrors the infoset reader. Blank input gives the six empty LDB columns, and
            // anything else is read through its embedded schema.
            if (pstrWhereClauseXML.Trim().Length > 0)
            {
                StringReader srXMLReader = new StringReader(pstrWhereClauseXML);

                DataTable dtXMLContent = new DataTable("LDBCriteriaTable");
                dtXMLContent.ReadXml(srXMLReader);

                return dtXMLContent;
            }
            else
            {
                return CreateLDBCriteriaTableColumns();
            }
        }

        /// <summary>
        /// Generates a select statement from Fieldlist to run on app server
        /// </summary>
        /// <returns></returns>
        public string GetSelectStatementForLDB()
        {
            if (this._runtimeListOfFields == null)
            {
                SyncCloneWithBaseFieldList();
            }

            // Every output field of the runtime list, of any row type, is written as
            // TableDisplayName~FieldName, separated by single spaces. For example, F1 of T1 and F2
            // of T2 give "T1~F1 T2~F2", and no output fields give an empty string.
            IEnumerable<FieldDetail> itrOutputFields = _runtimeListOfFields.Where(e => e.Output);
            string strSelectString = string.Empty;

            foreach (FieldDetail itrOutputField in itrOutputFields)
            {
                strSelectString = strSelectString + itrOutputField.TableDisplayName + "~" + itrOutputField.FieldName + " ";
            }

            strSelectString = strSelectString.Trim();

            return strSelectString;
        }

        /// <summary>
        /// Replaces the runtime list with a fresh clone of the designed list, dropping any runtime
        /// conditions merged into the previous one. The run methods call it only when the runtime
        /// list is null.
        /// </summary>
        public void SyncCloneWithBaseFieldList()
        {
            this._runtimeListOfFields = FieldBindingList.ToBindingList(Clone());
        }

        /// <summary>
        /// Sync complete results to the mapper result from backup mapperdata table.
        /// </summary>
        /// <param name="pdtMapperData"></param>
        /// <param name="pblnSyncCompleteMapperData"></param>
        public void SyncMapperDataToFieldList(DataTable pdtMapperData, bool pblnSyncCompleteMapperData)
        {
            // Each mapper row is matched to a field through its Expression "Table.Field", and the
            // row's position becomes that field's MappedColumnNumber. The counter also advances
            // for rows that match nothing, so numbers follow row positions. For example, if row 0
            // matches nothing and row 1 matches T.F, then T.F gets 1. Fields without a matching
            // row keep their old number.
            FieldDetail objField = null;

            int intCounter = 0;

            foreach (DataRow drRow in pdtMapperData.Rows)
            {
                objField = GetFieldDetailForExpression(drRow[MapperDataFields.Expression.ToString()].ToString());

                if (objField != null)
                {
                    // A full sync also copies names, types, mapping, evaluated-column and sort
                    // settings from the row. FieldSize, ClearEvaluatedColumn, Sorting and SortType
                    // are cast directly, so DBNull in those columns throws.
                    if (pblnSyncCompleteMapperData)
                    {
                        objField.ExcelExpression = drRow[MapperDataFields.ExcelExpression.ToString()].ToString();
                        objField.FieldDescription = drRow[MapperDataFields.FieldDesc.ToString()].ToString();
                        objField.FieldName = drRow[MapperDataFields.FieldName.ToString()].ToString();
                        objField.FieldSapType = drRow[MapperDataFields.FieldSapType.ToString()].ToString(); ;
                        objField.FieldSize = Convert.ToInt32(drRow[MapperDataFields.FieldSize.ToString()]);
                        objField.FieldType = BaseDataType.ConvertToQsDataType(drRow[MapperDataFields.FieldType.ToString()].ToString());
                        objField.MappedToColumn = drRow[MapperDataFields.MappedColumn.ToString()].ToString();
                        objField.RowKey = drRow[MapperDataFields.RowKey.ToString()].ToString();
                        objField.EvaluatedColumn = drRow[MapperDataFields.EvaluatedColumn.ToString()].ToString();
                        objField.ClearEvaluatedColumn = (bool)drRow[MapperDataFields.ClearEvaluatedColumn.ToString()];
                        objField.EvaluatedColumnDescription = drRow[MapperDataFields.EvaluatedColumnDescription.ToString()].ToString();
                        objField.MappedColumnNumber = intCounter;
                        objField.IsSortField = (bool)drRow[MapperDataFields.Sorting.ToString()];
                        objField.FieldSortType = (SortType)drRow[MapperDataFields.SortType.ToString()];
                    }
                    else
                    {
                        objField.MappedColumnNumber = intCounter;
                    }
                }

                intCounter++;
            }
        }

        /// <summary>
        /// Populates the mapper table with columns in order of the field list
        /// </summary>
        /// <param name="pdtMapperData"></param>
        public void PopulateMapperDataTable(DataTable pdtMapperData)
        {
            // The copy keeps the stored per-column settings while the original table is cleared
            // and rebuilt. The sync with false only renumbers fields, so the rebuilt order follows
            // the stored row order.
            DataTable dtStored = pdtMapperData.Copy();

            SyncMapperDataToFieldList(dtStored, false);

            // Keeps output database rows and all mapper rows, ordered by MappedColumnNumber.
            // OrderBy is stable, so fields that share a number stay in list order. For example,
            // stored rows T.B then T.A put T.A after T.B even if T.A comes first in the field
            // list.
            IEnumerable<FieldDetail> itrSortedColumns = this._listOfFields.OrderBy(e => e.MappedColumnNumber).Where(e => (e.Output && (e.TypeOfRow == RowType.DatabaseRow)) || e.TypeOfRow == RowType.MapperRow);

            pdtMapperData.Rows.Clear();

            foreach (FieldDetail objFiedDetail in itrSortedColumns)
            {
                // Each new row starts from the field's own values, with Expression built as
                // TableDisplayName.FieldName. ExpressionAlias is always emptied.
                DataRow drNewRow = pdtMapperData.NewRow();

                drNewRow[MapperDataFields.FieldName.ToString()] = objFiedDetail.FieldName;
                drNewRow[MapperDataFields.Expression.ToString()] = objFiedDetail.TableDisplayName + "." + objFiedDetail.FieldName;
                drNewRow[MapperDataFields.ExpressionAlias.ToString()] = string.Empty;
                drNewRow[MapperDataFields.FieldDesc.ToString()] = objFiedDetail.FieldDescription;
                drNewRow[MapperDataFields.FieldType.ToString()] = objFiedDetail.FieldType.ToString();
                drNewRow[MapperDataFields.FieldSize.ToString()] = objFiedDetail.FieldSize;
                drNewRow[MapperDataFields.MappedColumn.ToString()] = objFiedDetail.MappedToColumn;
                drNewRow[MapperDataFields.FieldSapType.ToString()] = objFiedDetail.FieldSapType;
                drNewRow[MapperDataFields.ExcelExpression.ToString()] = objFiedDetail.ExcelExpression;
                drNewRow[MapperDataFields.RowKey.ToString()] = objFiedDetail.RowKey;
                drNewRow[MapperDataFields.EvaluatedColumn.ToString()] = objFiedDetail.EvaluatedColumn;
                drNewRow[MapperDataFields.ClearEvaluatedColumn.ToString()] = objFiedDetail.ClearEvaluatedColumn;
                drNewRow[MapperDataFields.EvaluatedColumnDescription.ToString()] = objFiedDetail.EvaluatedColumnDescription;
                drNewRow[MapperDataFields.Sorting.ToString()] = objFiedDetail.IsSortField;
                drNewRow[MapperDataFields.SortType.ToString()] = objFiedDetail.FieldSortType;

                // Finds the stored row with the same Expression. Single quotes are doubled so that
                // a name such as O'K stays a valid filter literal. The same DefaultView is
                // refiltered for every field.
                DataView dvquerydetail = dtStored.DefaultView;
                dvquerydetail.RowFilter = MapperDataFields.Expression.ToString() + " = '" + (objFiedDetail.TableDisplayName + "." + objFiedDetail.FieldName).Replace("'", "''") + "'";

                DataRow drStored = null;

                if (dvquerydetail.Count > 0)
                {
                    // When a stored row is found, its mapping, Excel expression, row key,
                    // evaluated-column and sort settings override the field's values, so settings
                    // held in the mapper table survive the rebuild. Fields new to the mapper keep
                    // their own values.
                    drStored = dvquerydetail.ToTable().Rows[0];

                    drNewRow[MapperDataFields.MappedColumn.ToString()] = drStored[MapperDataFields.MappedColumn.ToString()];
                    drNewRow[MapperDataFields.ExcelExpression.ToString()] = drStored[MapperDataFields.ExcelExpression.ToString()];
                    drNewRow[MapperDataFields.RowKey.ToString()] = drStored[MapperDataFields.RowKey.ToString()];
                    drNewRow[MapperDataFields.EvaluatedColumn.ToString()] = drStored[MapperDataFields.EvaluatedColumn.ToString()];
                    drNewRow[MapperDataFields.ClearEvaluatedColumn.ToString()] = drStored[MapperDataFields.ClearEvaluatedColumn.ToString()];
                    drNewRow[MapperDataFields.EvaluatedColumnDescription.ToString()] = drStored[MapperDataFields.EvaluatedColumnDescription.ToString()];
                    drNewRow[MapperDataFields.Sorting.ToString()] = drStored[MapperDataFields.Sorting.ToString()];
                    drNewRow[MapperDataFields.SortType.ToString()] = drStored[MapperDataFields.SortType.ToString()];
                }

                pdtMapperData.Rows.Add(drNewRow);
            }
        }

        /// <summary>
        /// Clones the query field list. Done to make it reusable.
        /// </summary>
        /// <returns></returns>
        public List<FieldDetail> Clone()
        {
            // Each field is copied through its own Clone into a new list. What the copy and the
            // original still share depends on FieldDetail.Clone.
            List<FieldDetail> lstClonedFields = new List<FieldDetail>();

            foreach (FieldDetail objField in _listOfFields)
            {
                lstClonedFields.Add((FieldDetail)objField.Clone());
            }

            return lstClonedFields;
        }

        /// <summary>
        /// Gets the string representation of the complete where clause. Used when the user needs to see all the conditions he has added.
        /// </summary>
        /// <returns></returns>
        public string GetDisplayableWhereClauseForTableQuery()
        {
            // Mirrors GetRunningWhereClauseForTableQuery, but reads the designed list rather than
            // the runtime clone and uses GetFieldWhereClauseForDisplay. It joins with " And ",
            // which is also five characters long, matching the trim below.
            FieldDetail objFieldDetail = null;
            string strWhereClause = string.Empty;
            string strAndString = string.Empty;

            for (int intFieldCount = 0; intFieldCount < _listOfFields.Count; intFieldCount++)
            {
                objFieldDetail = _listOfFields[intFieldCount];
                if (objFieldDetail.TypeOfRow == RowType.DatabaseRow && objFieldDetail.Criteria)
                {
                    strAndString = objFieldDetail.GetFieldWhereClauseForDisplay();
                    if (strAndString.Length > 0)
                        strAndString += " And ";

                    strWhereClause += strAndString;
                }
            }

            if (strWhereClause.Length > 0)
            {
                strWhereClause = strWhereClause.Substring(0, strWhereClause.Length - 5);
                strWhereClause = " WHERE " + strWhereClause;
            }

            return strWhereClause;
        }

        /// <summary>
        /// Gets all the Runtime Selection Criteria Field of the uery in a list
        /// </summary>
        /// <returns></returns>
        public List<FieldDetail> GetRunTimeCriteriaFields()
        {
            // Unlike the run methods, this does not build the runtime list.
            // SyncCloneWithBaseFieldList or a run method must have been called first, because
            // Where on a null list throws.
            IEnumerable<FieldDetail> RunTimeCriteriaFields = _runtimeListOfFields.Where(e => e.FieldSelectionType == SelectionType.RunTime && e.Criteria == true);

            return new List<FieldDetail>(RunTimeCriteriaFields);
        }

        /// <summary>
        /// Collects the data of the first value of each file-valued condition on criteria fields of
        /// the designed list, skipping values marked UseResultFileForInCriteria. Duplicates are
        /// kept, with one entry per condition.
        /// </summary>
        public ArrayList GetInputFilesPathList()
        {
            ArrayList arlFilesPath = new ArrayList();

            foreach (FieldDetail fdCurrentField in _listOfFields)
            {
                if (fdCurrentField.Criteria && fdCurrentField.Conditions != null && fdCurrentField.Conditions.Count > 0)
                {
                    foreach (FieldCondition objFieldCondition in fdCurrentField.Conditions)
                    {
                        if (objFieldCondition.Values != null && objFieldCondition.Values.Count > 0 && objFieldCondition.GetValueType(false) == DataValueType.FileValue)
                        {
                            if (objFieldCondition.Values[0].UseResultFileForInCriteria == false)
                                arlFilesPath.Add(objFieldCondition.Values[0].Value);
                        }
                    }
                }
            }

            return arlFilesPath;
        }

        /// <summary>
        /// Use this method while sending a query to another application (suppose wherever criteria)
        /// This will change the file paths in the Fieldlist with proper paths in the App Services folder. (only for file inputs)
        /// </summary>
        /// <param name="pstrOldPath"></param>
        /// <param name="pstrNewPath"></param>
        public void ReplaceFilePaths_Eshuttle(string pstrOldPath, string pstrNewPath)
        {
            foreach (FieldDetail fdCurrentField in _listOfFields)
            {
                if (fdCurrentField.Criteria && fdCurrentField.Conditions != null && fdCurrentField.Conditions.Count > 0)
                {
                    foreach (FieldCondition objFieldCondition in fdCurrentField.Conditions)
                    {
                        // Only the first value of a file condition is compared with the old path,
                        // ignoring case, so "IN.TXT" matches "in.txt". A match is replaced through
                        // SetValueInCondition as a file value. Only the designed list changes.
                        if (objFieldCondition.Values != null && objFieldCondition.Values.Count > 0 && objFieldCondition.GetValueType(false) == DataValueType.FileValue && string.Compare(objFieldCondition.Values[0].Value, pstrOldPath, true) == 0)
                        {
                            objFieldCondition.SetValueInCondition(pstrNewPath, DataValueType.FileValue, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites every field description of the designed list into a unique name made only of
        /// letters, digits, underscore and hyphen. A null list is left alone.
        /// </summary>
        public void ChangeDescriptionsForWS()
        {
            if (this._listOfFields != null)
            {
                FieldDetail objFieldDetail = null;
                StringCollection strCountDescriptions = new StringCollection();

                string strDescriptionGot = string.Empty;

                for (int intFieldCount = 0; intFieldCount < _listOfFields.Count; intFieldCount++)
                {
                    objFieldDetail = _listOfFields[intFieldCount];

                    // A blank description falls back to the field name, and either way the table
                    // display name and an underscore come first. For example, table T with
                    // description "Net Qty" gives "T_Net Qty".
                    strDescriptionGot = string.IsNullOrEmpty(objFieldDetail.FieldDescription.Trim()) ? objFieldDetail.TableDisplayName + "_" + objFieldDetail.FieldName : objFieldDetail.TableDisplayName + "_" + objFieldDetail.FieldDescription;

                    // Each disallowed character becomes one underscore, so "T_Net Qty" becomes
                    // "T_Net_Qty".
                    strDescriptionGot = Regex.Replace(strDescriptionGot, @"[^a-zA-Z0-9_\-]", "_"); // English chars, digits, underscore and hyphen are allowed only

                    // A name that starts with a digit or a hyphen gets a leading underscore, so a
                    // table displayed as "9X" yields "_9X_…".
                    strDescriptionGot = Regex.IsMatch(strDescriptionGot, @"^[\d\-]") ? "_" + strDescriptionGot : strDescriptionGot;

                    // Names are compared case-sensitively, and a repeat gets the lowest free
                    // suffix. For example, three fields that all become "T_Qty" end as "T_Qty",
                    // "T_Qty_1" and "T_Qty_2".
                    if (!strCountDescriptions.Contains(strDescriptionGot))
                    {
                        strCountDescriptions.Add(strDescriptionGot);
                    }
                    else
                    {
                        int i;

                        // The loop body is empty; the loop only searches for the first suffix
                        // number not yet taken.
                        for (i = 1; strCountDescriptions.Contains(strDescriptionGot + "_" + i.ToString()); i++) ;

                        string strTemp = strDescriptionGot + "_" + i.ToString();

                        strCountDescriptions.Add(strTemp);
                        strDescriptionGot = strTemp;
                    }

                    // The new name is written onto the designed field itself, replacing its
                    // description.
                    objFieldDetail.FieldDescription = strDescriptionGot;
                }
            }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Returns a lazy filter over the field's conditions that have an Or join; callers only
        /// test whether it is empty. Conditions must not be null. The LDB caller checks this, and
        /// the infoset caller has already tested its Count.
        /// </summary>
        private IEnumerable<FieldCondition> HasOrConditionJoin(FieldDetail objFieldDetail)
        {
            return objFieldDetail.Conditions.Where(orConditionJoin => orConditionJoin.ConditionJoin == ConditionJoinType.Or);
        }

        private FieldDetail GetFieldDetailForExpression(string pstrFieldExpression)
        {
            // The expression is split at its last dot, so "A.B.C" gives table "A.B" and field "C".
            // An expression without a dot throws, because LastIndexOf returns -1. The first field
            // in list order matching both names is returned, or null if none matches.
            string strTableName = pstrFieldExpression.Substring(0, pstrFieldExpression.LastIndexOf("."));
            string strFieldName = pstrFieldExpression.Substring(pstrFieldExpression.LastIndexOf(".") + 1);

            IEnumerable<FieldDetail> itrMapperData = _listOfFields.Where(e => e.TableDisplayName == strTableName && e.FieldName == strFieldName);
            if (itrMapperData != null && itrMapperData.ToArray().Length > 0)
            {
                return itrMapperData.ToArray()[0];
            }
            else
                return null;
        }

        /// <summary>
        /// Shared by the infoset builder and the blank-input reader. It has twelve columns, with
        /// Size as an int and NotOperator, Selection, Output and IsExistingSelection as booleans.
        /// The same table name is used when XML is read back.
        /// </summary>
        private static DataTable CreateQueryCriteriaTableColumns()
        {
            DataTable dt = new DataTable("QueryCriteriaTable");

            dt.Columns.Add(InfosetCriteriaFields.Name.ToString(), typeof(string));
            dt.Columns.Add(InfosetCriteriaFields.Size.ToString(), typeof(int));
            dt.Columns.Add(InfosetCriteriaFields.Type.ToString(), typeof(string));
            dt.Columns.Add(InfosetCriteriaFields.SapType.ToString(), typeof(string));
            dt.Columns.Add(InfosetCriteriaFields.Criteria.ToString(), typeof(string));
            dt.Columns.Add(InfosetCriteriaFields.NotOperator.ToString(), typeof(bool));
            dt.Columns.Add(InfosetCriteriaFields.Operator.ToString(), typeof(string));
            dt.Columns.Add(InfosetCriteriaFields.Selection.ToString(), typeof(bool));
            dt.Columns.Add(InfosetCriteriaFields.Output.ToString(), typeof(bool));
            dt.Columns.Add(InfosetCriteriaFields.AndOr.ToString(), typeof(string));
            dt.Columns.Add(InfosetCriteriaFields.Kind.ToString(), typeof(string));
            dt.Columns.Add(InfosetCriteriaFields.IsExistingSelection.ToString(), typeof(bool));

            return dt;
        }

        /// <summary>
        /// Six string columns shared by the LDB builder and the blank-input reader, under the same
        /// table name used when reading XML.
        /// </summary>
        private static DataTable CreateLDBCriteriaTableColumns()
        {
            DataTable dt = new DataTable("LDBCriteriaTable");

            dt.Columns.Add(LDBCriteriaFields.ParameterName.ToString(), typeof(string));
            dt.Columns.Add(LDBCriteriaFields.FieldType.ToString(), typeof(string));
            dt.Columns.Add(LDBCriteriaFields.Sign.ToString(), typeof(string));
            dt.Columns.Add(LDBCriteriaFields.Operator.ToString(), typeof(string));
            dt.Columns.Add(LDBCriteriaFields.Low.ToString(), typeof(string));
            dt.Columns.Add(LDBCriteriaFields.High.ToString(), typeof(string));

            return dt;
        }

        private static void AddRowToLDBCriteriaTable(DataTable pdtCriteriaTable, string pstrValue1, string pstrValue2, string pstrOperator, bool pblnNotOperator, FieldDetail pobjFieldDetail)
        {
            DataRow drNewRow = pdtCriteriaTable.NewRow();
            drNewRow[LDBCriteriaFields.ParameterName.ToString()] = pobjFieldDetail.ParameterName;
            drNewRow[LDBCriteriaFields.FieldType.ToString()] = pobjFieldDetail.ParameterType.ToString();
            drNewRow[LDBCriteriaFields.Operator.ToString()] = FieldList.ConvertToLDBOperator(pstrOperator);

            string strNotOperator = pblnNotOperator ? "E" : "I";

            drNewRow[LDBCriteriaFields.Sign.ToString()] = strNotOperator;
            drNewRow[LDBCriteriaFields.Low.ToString()] = pstrValue1;
            if (!string.IsNullOrEmpty(pstrValue2))
            {
                drNewRow[LDBCriteriaFields.High.ToString()] = pstrValue2;
            }

            pdtCriteriaTable.Rows.Add(drNewRow);
        }

        /// <summary>
        /// Maps comparison operators, ignoring case, to two-letter codes. For example, "&lt;="
        /// gives LE and "like" gives CP. Any other operator, IN included, falls back to EQ.
        /// </summary>
        private static string ConvertToLDBOperator(string pstrOperator)
        {
            switch (pstrOperator.ToUpperInvariant())
            {
                case "=":
                    return "EQ";
                case "<>":
                    return "NE";
                case "<":
                    return "LT";
                case "<=":
                    return "LE";
                case ">":
                    return "GT";
                case ">=":
                    return "GE";
                case "LIKE":
                    return "CP";
                case "BETWEEN":
                    return "BT";
                default:
                    return "EQ";
            }
        }

        /// <summary>
        /// Gets a XML representation for a list of FieldDetails object.
        /// </summary>
        /// <param name="plstFieldDetails">List of fields for which the XML is required</param>
        /// <returns></returns>
        private static XElement[] GetFieldDetailsXElement(FieldBindingList plstFieldDetails, QueryDatasourceType queryType)
        {
            // A null or empty list yields null, which the XElement constructor ignores, so no
            // FieldDetail elements are written.
            if (plstFieldDetails == null || plstFieldDetails.Count == 0)
            {
                return null;
            }

            // One element per field in list order, which ReturnFieldDetails reproduces when
            // reading back.
            XElement[] lstXElements = new XElement[plstFieldDetails.Count];

            for (int intLoop = 0; intLoop < plstFieldDetails.Count; intLoop++)
            {
                FieldDetail objFieldDetail = plstFieldDetails[intLoop];
                // Conditions and lookup values are always wrapped in FieldConditions and
                // LookupValues elements, even when empty. The loaders call Elements on these
                // wrappers without checking for null.
                XElement FieldConditionsXElement = new XElement("FieldConditions", GetFieldConditionsXElement(plstFieldDetails[intLoop].Conditions));
                XElement LookUpValuesXElement = new XElement("LookupValues", GetFieldValuesXElement(plstFieldDetails[intLoop].LookUpValues));
                XElement[] arrLDBInfosetElements = GetLDBInfosetElements(objFieldDetail, queryType);

                // These element names must match the names ReturnFieldDetails reads, since it
                // reads each by name. Element order is free, but renaming one side alone breaks
                // loading. Null slots in arrLDBInfosetElements are skipped.
                lstXElements[intLoop] =
                    new XElement("FieldDetail",
                             new XElement("Output", objFieldDetail.Output),
                             new XElement("Criteria", objFieldDetail.Criteria),
                             new XElement("FieldDetailType", objFieldDetail.FieldDetailType),
                             new XElement("TableDisplayName", objFieldDetail.TableDisplayName),
                             new XElement("TableActualName", objFieldDetail.TableActualName),
                             new XElement("FieldName", objFieldDetail.FieldName),
                             new XElement("FieldDesc", objFieldDetail.FieldDescription),
                             new XElement("MappedToColumn", objFieldDetail.MappedToColumn),
                             new XElement("ExcelExpression", objFieldDetail.ExcelExpression),
                             new XElement("FieldSapType", objFieldDetail.FieldSapType),
                             new XElement("FieldType", objFieldDetail.FieldType),
                             new XElement("FieldSize", objFieldDetail.FieldSize),
                             new XElement("Required", objFieldDetail.Required),
                             new XElement("SelectionType", objFieldDetail.FieldSelectionType),
                             new XElement("LookupType", objFieldDetail.FieldLookUpType),
                             new XElement("PrimaryOrIndex", objFieldDetail.IsPrimaryOrIndex),
                             new XElement("TypeOfRow", objFieldDetail.TypeOfRow),
                             new XElement("RowKey", objFieldDetail.RowKey),
                              new XElement("EvaluatedColumn", objFieldDetail.EvaluatedColumn),
                            new XElement("ClearEvaluatedColumn", objFieldDetail.ClearEvaluatedColumn),
                              new XElement("EvaluatedColumnDescription", objFieldDetail.EvaluatedColumnDescription),
                             new XElement("MappedColumnNumber", objFieldDetail.MappedColumnNumber),
                             new XElement("IsSortField", objFieldDetail.IsSortField),
                             new XElement("FieldSortType", objFieldDetail.FieldSortType),
                             arrLDBInfosetElements,
                             LookUpValuesXElement,
                             FieldConditionsXElement
                            );
            }
            return lstXElements;
        }

        private static XElement[] GetLDBInfosetElements(FieldDetail pobjFieldDetail, QueryDatasourceType queryType)
        {
            XElement[] arrLDBInfosetElements = null;

            // Only LDB and infoset queries get extra elements; any other type returns null, so
            // nothing extra is written. Slots 0 to 2 hold the three shared elements, and for LDB
            // slots 3 to 7 hold the five LDB-only ones.
            if (queryType == QueryDatasourceType.LDB || queryType == QueryDatasourceType.InfoSetQuery)
            {
                if (queryType == QueryDatasourceType.LDB)
                {
                    arrLDBInfosetElements = new XElement[8]; //3 + 5 = 8
                    arrLDBInfosetElements[3] = new XElement("ParameterName", pobjFieldDetail.ParameterName);
                    arrLDBInfosetElements[4] = new XElement("LDBSelectionFieldType", pobjFieldDetail.LDBSelectionFieldType);
                    arrLDBInfosetElements[5] = new XElement("Low", pobjFieldDetail.Low);
                    arrLDBInfosetElements[6] = new XElement("High", pobjFieldDetail.High);
                    arrLDBInfosetElements[7] = new XElement("Multi", pobjFieldDetail.Multi);
                }
                else
                {
                    arrLDBInfosetElements = new XElement[3];
                }

                arrLDBInfosetElements[0] = new XElement("IsObligatory", pobjFieldDetail.IsObligatory);
                arrLDBInfosetElements[1] = new XElement("ParameterType", pobjFieldDetail.ParameterType);
                arrLDBInfosetElements[2] = new XElement("IsOutputAllowed", pobjFieldDetail.IsOutputAllowed);
            }

            return arrLDBInfosetElements;
        }

        /// <summary>
        /// Gets a XML representation for a list of FieldCondition object.
        /// </summary>
        /// <param name="plstConditions">List of conditions for which the XML is required</param>
        /// <returns></returns>
        private static XElement[] GetFieldConditionsXElement(List<FieldCondition> plstConditions)
        {
            // Each condition writes its operator, NOT flag, join, padding flag and a Values
            // wrapper. The wrapper is present even when empty, since ReturnFieldValues reads it
            // without a null check.
            if (plstConditions == null || plstConditions.Count == 0)
            {
                return null;
            }

            XElement[] lstXElements = new XElement[plstConditions.Count];

            for (int intLoop = 0; intLoop < plstConditions.Count; intLoop++)
            {
                XElement ValuesXElement = new XElement("Values", GetFieldValuesXElement(plstConditions[intLoop].Values));
                lstXElements[intLoop] =
                    new XElement("FieldCondition",
                        new XElement("Operator", plstConditions[intLoop].Operator),
                        new XElement("NotOperator", plstConditions[intLoop].NotOperator),
                        new XElement("ConditionJoin", plstConditions[intLoop].ConditionJoin.ToString()),
                        new XElement("DoPadding", plstConditions[intLoop].DoPadding.ToString()),
                        ValuesXElement);
            }
            return lstXElements;
        }

        /// <summary>
        /// Gets a XML representation for a list of BaseDataType objects.
        /// This can be used to save both lookupvalues and condition values
        /// </summary>
        /// <param name="plstFieldValues">List of values objects(BaseDataType objects) for which the xml is required</param>
        /// <returns></returns>
        private static XElement[] GetFieldValuesXElement(List<BaseDataType> plstFieldValues)
        {
            // Used for both lookup values and condition values. Each Value holds Data and Type
            // and, for file values only, the file elements.
            if (plstFieldValues == null || plstFieldValues.Count == 0)
            {
                return null;
            }

            XElement[] lstXElements = new XElement[plstFieldValues.Count];

            for (int intLoop = 0; intLoop < plstFieldValues.Count; intLoop++)
            {
                lstXElements[intLoop] =
                    new XElement("Value",
                        new XElement("Data", plstFieldValues[intLoop].Value),
                        new XElement("Type", plstFieldValues[intLoop].ValueType),
                        GetFileValuesElements(plstFieldValues[intLoop]));
            }

            return lstXElements;
        }

        private static XElement[] GetFileValuesElements(BaseDataType pobjValueObject)
        {
            XElement[] arrFileValueElements = null;
            // Text files record only FileType. Any other file type also records sheet, column,
            // start row, end row and the result-file flag in slots 1 to 5. FileType is then
            // written into slot 0 in both cases.
            if (pobjValueObject.ValueType == DataValueType.FileValue)
            {
                if (pobjValueObject.FileType == FileValueType.Text)
                {
                    arrFileValueElements = new XElement[1];
                }
                else
                {
                    arrFileValueElements = new XElement[6];
                    arrFileValueElements[1] = new XElement("FileSheetName", pobjValueObject.SheetName);
                    arrFileValueElements[2] = new XElement("FileColumnName", pobjValueObject.ColName);
                    arrFileValueElements[3] = new XElement("FileStartRow", pobjValueObject.StartRow);
                    arrFileValueElements[4] = new XElement("FileEndRow", pobjValueObject.EndRow);
                    arrFileValueElements[5] = new XElement("UseResultFileForInCriteria", pobjValueObject.UseResultFileForInCriteria);
                }

                arrFileValueElements[0] = new XElement("FileType", pobjValueObject.FileType);
            }

            return arrFileValueElements;
        }

        /// <summary>
        /// This returns the list of FieldDetails using the XML
        /// </summary>
        /// <param name="pFieldListElement">XML containing field details</param>
        /// <returns></returns>
        private static IEnumerable<FieldDetail> ReturnFieldDetails(XElement pFieldListElement, QueryDatasourceType queryType)
        {
            // The query below is lazy: nothing is parsed until the caller enumerates it. The
            // counter is captured by the query and advances once for each field read that lacks
            // MappedColumnNumber.
            int intMappedColumnNumber = 0;

            // Without a MappedColumnNumber element, fields are numbered in document order, wrapped
            // by the field count. For example, three such fields get 0, 1 and 2. The count is
            // recomputed for each element.
            return from e in pFieldListElement.Elements("FieldDetail")
                   let IsLDB = queryType == QueryDatasourceType.LDB
                   let IsInfosetQuery = queryType == QueryDatasourceType.InfoSetQuery
                   let IsSelectionDefined = !string.IsNullOrEmpty((string)e.Element("SelectionType"))
                   let IsLookupDefined = !string.IsNullOrEmpty((string)e.Element("LookupType"))
                   let count = pFieldListElement.Elements("FieldDetail").Count()
                   select new FieldDetail()
                   {
                       // Explicit casts make Output, Criteria, FieldSize, Required, PrimaryOrIndex
                       // and ClearEvaluatedColumn mandatory, and FieldDetailType, FieldType and
                       // TypeOfRow must parse as enum names. For LDB queries, Low, High and Multi
                       // are mandatory too. Missing string elements read as null, and
                       // SelectionType and LookupType read as null when missing or empty.
                       Output = (bool)e.Element("Output"),
                       Criteria = (bool)e.Element("Criteria"),
                       FieldDetailType = (FieldDetailType)Enum.Parse(typeof(FieldDetailType), (string)e.Element("FieldDetailType")),
                       TableDisplayName = (string)e.Element("TableDisplayName"),
                       TableActualName = (string)e.Element("TableActualName"),
                       FieldName = (string)e.Element("FieldName"),
                       FieldDescription = (string)e.Element("FieldDesc"),
                       MappedToColumn = (string)e.Element("MappedToColumn"),
                       ExcelExpression = (string)e.Element("ExcelExpression"),
                       FieldSapType = (string)e.Element("FieldSapType"),
                       FieldType = (QSDataTypes)Enum.Parse(typeof(QSDataTypes), (string)e.Element("FieldType")),
                       FieldSize = (int)e.Element("FieldSize"),
                       Required = (bool)e.Element("Required"),
                       IsPrimaryOrIndex = (bool)e.Element("PrimaryOrIndex"),
                       FieldSelectionType = IsSelectionDefined == false ? new Nullable<SelectionType>() : (SelectionType)Enum.Parse(typeof(SelectionType), (string)e.Element("SelectionType")),
                       FieldLookUpType = IsLookupDefined == false ? new Nullable<LookupType>() : (LookupType)Enum.Parse(typeof(LookupType), (string)e.Element("LookupType")),
                       TypeOfRow = (RowType)Enum.Parse(typeof(RowType), (string)e.Element("TypeOfRow")),
                       LookUpValues = FieldList.ReturnLookupValues(e),
                       Conditions = FieldList.ReturnFieldConditions(e),
                       ParameterName = IsLDB ? (string)e.Element("ParameterName") : null,
                       ParameterType = IsLDB || IsInfosetQuery ? e.Element("ParameterType") == null ? null : (string)e.Element("ParameterType") : null,
                       LDBSelectionFieldType = IsLDB ? (string)e.Element("LDBSelectionFieldType") : null,
                       Low = IsLDB ? (bool)e.Element("Low") : false,
                       High = IsLDB ? (bool)e.Element("High") : false,
                       Multi = IsLDB ? (bool)e.Element("Multi") : false,
                       IsObligatory = IsLDB || IsInfosetQuery ? e.Element("IsObligatory") == null ? false : (bool)e.Element("IsObligatory") : false,
                       IsOutputAllowed = IsLDB || IsInfosetQuery ? e.Element("IsOutputAllowed") == null ? false : (bool)e.Element("IsOutputAllowed") : false,
                       RowKey = (string)e.Element("RowKey"),
                       EvaluatedColumn = (string)e.Element("EvaluatedColumn"),
                       ClearEvaluatedColumn = (bool)e.Element("ClearEvaluatedColumn"),
                       EvaluatedColumnDescription = (string)e.Element("EvaluatedColumnDescription"),
                       MappedColumnNumber = e.Element("MappedColumnNumber") == null ? intMappedColumnNumber++ % count : (int)e.Element("MappedColumnNumber"),
                       IsSortField = e.Element("IsSortField") == null ? false : (bool)e.Element("IsSortField"),
                       FieldSortType = e.Element("FieldSortType") == null ? SortType.None : (SortType)Enum.Parse(typeof(SortType), (string)e.Element("FieldSortType")),
                   };
        }

        /// <summary>
        /// This returns the list of FieldConditions using the XML
        /// </summary>
        /// <param name="pFieldDetailElement">XML containing field detail</param>
        /// <returns></returns>
        private static List<FieldCondition> ReturnFieldConditions(XElement pFieldDetailElement)
        {
            // The field's type and size are read once and passed to every condition and its
            // values, so each value object is created for the field's data type. FieldConditions
            // must be present.
            XElement FieldConditionsElements = pFieldDetailElement.Element("FieldConditions");
            QSDataTypes enumQSDataType = (QSDataTypes)Enum.Parse(typeof(QSDataTypes), (string)pFieldDetailElement.Element("FieldType"));
            int intFieldSize = (int)pFieldDetailElement.Element("FieldSize");

            var enuFieldConditions = FieldConditionsElements.Elements("FieldCondition")
                .Select(e => new FieldCondition(new FieldInfo(enumQSDataType, intFieldSize))
                {
                    Operator = (string)e.Element("Operator"),
                    NotOperator = (bool)e.Element("NotOperator"),
                    ConditionJoin = (ConditionJoinType)Enum.Parse(typeof(ConditionJoinType), (string)e.Element("ConditionJoin")),
                    Values = ReturnFieldValues(e, enumQSDataType, intFieldSize),
                    //Make doPadding to true if element not available in file (Needed for backward compatibility)
                    DoPadding = e.Element("DoPadding") != null ? (bool)e.Element("DoPadding") : true

                }
                );

            // The conditions are parsed only when the list is built here. A bad operator, join
            // name or value inside any condition is therefore caught, logged, and turns the
            // field's Conditions into null, which the infoset, LDB and file-path methods skip. A
            // missing FieldConditions element fails earlier, outside this catch.
            try
            {
                List<FieldCondition> lstFieldConditions = new List<FieldCondition>(enuFieldConditions);

                return lstFieldConditions;
            }
            catch (Exception ex)
            {
                log.Error("Error in returning FieldConditions : ", ex);
                return null;
            }
        }

        /// <summary>
        /// Gets a condition value from an element
        /// </summary>
        /// <param name="pFieldConditionElement"></param>
        /// <param name="penumQSDataType"></param>
        /// <param name="pintFieldSize"></param>
        /// <returns></returns>
        private static List<BaseDataType> ReturnFieldValues(XElement pFieldConditionElement, QSDataTypes penumQSDataType, int pintFieldSize)
        {
            XElement FieldConditionsElements = pFieldConditionElement.Element("Values");

            List<BaseDataType> objFieldValue = new List<BaseDataType>();
            foreach (XElement eltFieldConditionElement in FieldConditionsElements.Elements("Value"))
            {
                // Data is required and taken as raw text, and Type must name a DataValueType. The
                // value object comes from GetDataTypeObjectWithValue for the field's type and
                // size, and then takes the stored text and type.
                string strData = eltFieldConditionElement.Element("Data").Value;
                DataValueType enumType = (DataValueType)Enum.Parse(typeof(DataValueType), (string)eltFieldConditionElement.Element("Type"));
                BaseDataType objBaseData = BaseDataType.GetDataTypeObjectWithValue(new FieldInfo(penumQSDataType, pintFieldSize), null);
                objBaseData.Value = strData;
                objBaseData.ValueType = enumType;

                // FileType appears only for file values. Excel values also read sheet, column and
                // row bounds, and UseResultFileForInCriteria counts as false when absent. Other
                // file types keep only their FileType.
                if (eltFieldConditionElement.Element("FileType") != null)
                {
                    FileValueType fileType = (FileValueType)Enum.Parse(typeof(FileValueType), (string)eltFieldConditionElement.Element("FileType"));
                    objBaseData.FileType = fileType;

                    if (fileType == FileValueType.Excel)
                    {
                        objBaseData.SheetName = (string)eltFieldConditionElement.Element("FileSheetName");
                        objBaseData.ColName = (string)eltFieldConditionElement.Element("FileColumnName");
                        objBaseData.StartRow = (int)eltFieldConditionElement.Element("FileStartRow");
                        objBaseData.EndRow = (int)eltFieldConditionElement.Element("FileEndRow");
                        objBaseData.UseResultFileForInCriteria = eltFieldConditionElement.Element("UseResultFileForInCriteria") != null && (bool)eltFieldConditionElement.Element("UseResultFileForInCriteria");
                    }
                }

                objFieldValue.Add(objBaseData);
            }

            return objFieldValue;
        }

        /// <summary>
        /// Gets the lookup values from a field detail element
        /// </summary>
        /// <param name="pFieldDetailElement"></param>
        /// <returns></returns>
        private static List<BaseDataType> ReturnLookupValues(XElement pFieldDetailElement)
        {
            // Same shape as the condition values, but only Data and Type are read, and any file
            // elements are ignored. The LookupValues wrapper must be present.
            XElement FieldConditionsElements = pFieldDetailElement.Element("LookupValues");

            QSDataTypes enumQSDataType = (QSDataTypes)Enum.Parse(typeof(QSDataTypes), (string)pFieldDetailElement.Element("FieldType"));
            int intFieldSize = (int)pFieldDetailElement.Element("FieldSize");

            List<BaseDataType> objFieldValue = new List<BaseDataType>();
            foreach (XElement eltFieldConditionElement in FieldConditionsElements.Elements("Value"))
            {
                string strData = eltFieldConditionElement.Element("Data").Value;
                DataValueType enumType = (DataValueType)Enum.Parse(typeof(DataValueType), (string)eltFieldConditionElement.Element("Type"));
                BaseDataType objBaseData = BaseDataType.GetDataTypeObjectWithValue(new FieldInfo(enumQSDataType, intFieldSize), null);
                objBaseData.Value = strData;
                objBaseData.ValueType = enumType;

                objFieldValue.Add(objBaseData);
            }

            return objFieldValue;
        }
        #endregion
    }
}
