/*
 * Records an SAP transaction through the SAP GUI and turns the result into a DataSet of table and
 * field names. Recorder keeps the SapConnector passed to it. It switches that connector between
 * GUI record mode and no-GUI mode, closing and reopening the connection each time so the change
 * applies to a new session. StartRecord first runs two authorization checks and throws if either
 * fails. It then records the transaction and sends the captured BDC data to a custom function that
 * sorts the fields into selected and rejected. Errors are logged, mapped by FormatMessage to
 * resource messages and rethrown as plain exceptions.
 */
#region NameSpaces
using System;
using ERPConnect;
using System.Data;
using Talberen.Common.SapConnectorApi;
using Talberen.Athena.AthenaEngine;
using Talberen.Athena.AthenaEngine.Resource;
using log4net;
using Talberen.Athena.AthenaEngine.Extractor;
#endregion

namespace Talberen.Athena.AthenaEngine.Recording
{
    public class Recorder
    {
        #region Instance Fields

        /// <summary>
        /// One static logger serves every instance. Both catch blocks in StartRecord write to it
        /// before rethrowing.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(Recorder));

        /// <summary>
        /// This is the caller's connector object, not a copy. StartRecord changes its LaunchGui
        /// setting and reconnects it, so the caller sees those changes afterwards.
        /// </summary>
        SapConnector _mobjSapConnector;
        /// <summary>
        /// Is 2 for a Unicode SAP system and 1 otherwise. It is passed to every proxy, table and
        /// structure this class builds.
        /// </summary>
        int _mintUnicodeFactor = 1;
       
        #endregion

        #region Constructor
        public Recorder(ref SapConnector pobjSapConnector)
        {
            _mobjSapConnector = pobjSapConnector;
            // IsUnicode is read once, here. The factor is not recomputed if the connection object
            // is later replaced.
            _mintUnicodeFactor = _mobjSapConnector.SapConnectionObj.IsUnicode ? 2 : 1;
        }
        #endregion Constructor

        #region Public Methods

        /// <summary>
        /// Starts the reocrding session
        /// </summary>
        /// <param name="pstrTransactionCode">SAP Transaction Code</param>
        /// <returns>Dataset containing info about the recoded transaction</returns>
        public DataSet StartRecord(string pstrTransactionCode)
        {
            // The RecordingInfo table is added on success, and RejectedFieldsTable only when
            // rejected fields exist.
            DataSet dsetRecordingInfo = new DataSet("Recording Info Dataset");
            DataTable dtblRecordInfo = null;
            DataTable dtbRejectedFeilds = null;
            try
            {
                //Opens the GUI to start the recording
                _mobjSapConnector.AdvanceProperties.LaunchGui = LaunchGui.RecordOnly;
                _mobjSapConnector.CloseConnection(false);
                _mobjSapConnector.OpenConnection();

                //Check the user Authorization for the selected Transaction
                short intRFcABAP4Authmsg;
                // The check returns 0 when it passes, 7 for an invalid transaction code and 5 when
                // call transaction is denied.
                intRFcABAP4Authmsg = CheckRfcABAP4Authorization(pstrTransactionCode);

                if (0 != intRFcABAP4Authmsg)
                {
                    // Code 7 produces the invalid-transaction message with the system name. Any
                    // other non-zero code, which here can only be 5, produces the not-authorized
                    // message.
                    if (7  == intRFcABAP4Authmsg)
                    {
                        throw new Exception(string.Format(AthenaEngineResource.IDM_Invalid_Transaction, pstrTransactionCode, _mobjSapConnector.SystemName));
                    }
                    else
                    {
                        throw new Exception(string.Format(AthenaEngineResource.IDM_NotAuthtoRecord, pstrTransactionCode));
                    }
                }

                // This runs after the ABAP4 check. Only transaction CL02 actually queries SAP
                // here; any other code passes.
                if (!CheckTxnAuthorization(pstrTransactionCode))
                {
                    throw new Exception(string.Format(AthenaEngineResource.IDM_NotAuthForTxn, pstrTransactionCode));
                }

                ProxyRecording dobjProxyRecord = new ProxyRecording(_mobjSapConnector.SapConnectionObj.ConnectionString, _mintUnicodeFactor);
                //Set the parameters for the recording Call Transaction
                
                //Create the Table Structure to holding the recorded data
                ProxyRecording.BDCDATATable dtblBdcData = new ProxyRecording.BDCDATATable(_mintUnicodeFactor);
                ProxyRecording.MESSTABTable dtblMessage = new ProxyRecording.MESSTABTable(_mintUnicodeFactor);

                //Set the recording options expressing the call mode, GUI status and other options associated with the Call Transaction call.
                ProxyRecording.OPTIONSStructure dstrOptions = new ProxyRecording.OPTIONSStructure(_mintUnicodeFactor);
                
                // DISMODE "A" shows every screen so the user can step through the transaction and
                // be recorded. UPDMODE "S" requests synchronous updates.
                dstrOptions.CATTMODE = "N";
                dstrOptions.DEFSIZE = " ";
                dstrOptions.DISMODE = "A";
                dstrOptions.NOBIEND = "X";
                dstrOptions.NOBINPT = "X";
                dstrOptions.RACOMMIT = "X";
                dstrOptions.UPDMODE = "S";
                
                //Call BDC_RECORD_TRANSACTION to record the transaction
                dobjProxyRecord.BDC_RECORD_TRANSACTION("X", "A", dstrOptions, pstrTransactionCode.ToUpperInvariant(), "S", dtblBdcData, dtblMessage );
                
                // Close the GUI after the recording
                _mobjSapConnector.AdvanceProperties.LaunchGui = LaunchGui.NoGui;
                // The connector returns to no-GUI mode before the classification call, so that
                // call runs without opening a GUI.
                _mobjSapConnector.CloseConnection(false);
                _mobjSapConnector.OpenConnection();

                // Instanciate a new object of type ProxyRecording mening a new function call can be launched after the connection to Sap has been closed and reopenned
                dobjProxyRecord = new ProxyRecording(_mobjSapConnector.SapConnectionObj.ConnectionString, _mintUnicodeFactor);

                //Check whether there is content in the variable "BDCData" meaning a successful recording has happend
                if (dtblBdcData.RowCount > 4)
                {
                    //Call the custom BAPI function that identifies those tables and fields that can be processed by the LSMW
                    ProxyRecording.SELECTEDTable dtblSelected = new ProxyRecording.SELECTEDTable(_mintUnicodeFactor);
                    ProxyRecording.REJECTEDTable dtblRejected = new ProxyRecording.REJECTEDTable(_mintUnicodeFactor);
                    
                    //Initialize the Recording information table and add it to the collection 
                    dtblRecordInfo = new DataTable("RecordingInfo");
                    InitializeRecordingInfoTable(dtblRecordInfo);
                    // Takes the upper-cased transaction code and the recorded BDC rows. Fills
                    // dtblRejected and dtblSelected, which are then copied into DataTables below.
                    dobjProxyRecord._WINSHTLQ_QRT_TCODE_TO_TABLE(pstrTransactionCode.ToUpperInvariant(), dtblBdcData, dtblRejected, dtblSelected);

                    // see if there are any feilds that qport supports
                    if (dtblSelected.RowCount > 0) 
                    {
                        // Adds one RecordingInfo row per selected entry, copying only TABNAME and
                        // FIELDNAME.
                        for (int intIndex = 0; intIndex < dtblSelected.RowCount; intIndex++)
                        {
                            DataRow dsrowRecordingInfo = dtblRecordInfo.NewRow();
                            dsrowRecordingInfo[RecordInfoFields.TableName.ToString ()] = dtblSelected.Rows[intIndex].TABNAME ;
                            dsrowRecordingInfo[RecordInfoFields.FieldName.ToString()] = dtblSelected.Rows[intIndex].FIELDNAME;

                            dtblRecordInfo.Rows.Add(dsrowRecordingInfo);
                        }
                    }

                    // Added even when no fields were selected, so a successful recording always
                    // returns RecordingInfo as the first table, possibly empty.
                    dsetRecordingInfo.Tables.Add(dtblRecordInfo);

                    if (dtblRejected.RowCount > 0)
                    {
                        dtbRejectedFeilds = new DataTable("RejectedFieldsTable");
                        InitializeRejectedFieldsTable (dtbRejectedFeilds);
                        for (int intIndex = 0; intIndex < dtblRejected.RowCount; intIndex++)
                        {
                            DataRow dsrowRejectedFeilds = dtbRejectedFeilds.NewRow();
                            // Each rejected entry keeps the structure name and description plus
                            // the field name and description.
                            dsrowRejectedFeilds[RecordInfoFields.StructureName.ToString()] = dtblRejected.Rows[intIndex].STRUCNAME;
                            dsrowRejectedFeilds[RecordInfoFields.StructureDesc.ToString()] = dtblRejected.Rows[intIndex].STRUC_DESC;
                            dsrowRejectedFeilds[RecordInfoFields.FieldName.ToString()] = dtblRejected.Rows[intIndex].FIELDNAME;
                            dsrowRejectedFeilds[RecordInfoFields.FieldDescription.ToString()] = dtblRejected.Rows[intIndex].FIELD_DESC;

                            dtbRejectedFeilds.Rows.Add(dsrowRejectedFeilds);
                        }
                        dsetRecordingInfo.Tables.Add(dtbRejectedFeilds);
                    }

                }
                else
                {//No data is returned
                    // Reached when the recording returns four or fewer BDC rows, which is treated
                    // as cancelled or failed. The catch (Exception) block below handles this and
                    // rethrows the same resource text, because FormatMessage leaves unrecognised
                    // messages unchanged.
                    throw new Exception(AthenaEngineResource.IDM_RecCancelorErr);
                }
            }
            catch (ERPException lerp)
            {
                // SAP-side errors land here. The connection is reset at once, and the finally
                // block resets it again.
                log.Error("Error occurred in recording :", lerp);
                _mobjSapConnector.CloseConnection(false);
                _mobjSapConnector.OpenConnection();
                string lstrErrMessage = string.Empty;
                // The ABAP exception name is preferred over the general message because
                // FormatMessage matches on names such as INVALID_TRANSACTION.
                if (lerp.ABAPException.Trim().Length > 0)
                {
                    lstrErrMessage = lerp.ABAPException.Trim();
                }
                else
                {
                    lstrErrMessage = lerp.Message.Trim();
                }

                //The session Closed is known as two session exceptions
                if (lstrErrMessage.IndexOf("CM_NO_DATA_RECEIVED", StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    // Any text that contains CM_NO_DATA_RECEIVED, in any case, is reduced to
                    // exactly that token so FormatMessage's switch can match it. For example,
                    // "Error: cm_no_data_received (session)" becomes the recording-closed message.
                    lstrErrMessage = "CM_NO_DATA_RECEIVED";
                }

                // The new exception carries only the mapped text. It leaves this method directly,
                // because a sibling catch clause does not handle it.
                throw new Exception(FormatMessage(lstrErrMessage, pstrTransactionCode, _mobjSapConnector.SystemName));
            }
            catch (Exception exp)
            {
                // Also handles the exceptions thrown inside the try block itself: the
                // authorization failures and the cancelled-recording case.
                log.Error("Error occurred in recording :", exp);
                _mobjSapConnector.CloseConnection(false);
                _mobjSapConnector.OpenConnection();
                string lstrErrMessage = exp.Message;
                //The session Closed is known as two session exceptions
                if (lstrErrMessage.IndexOf("CM_NO_DATA_RECEIVED", StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    lstrErrMessage = "CM_NO_DATA_RECEIVED";
                }
                throw new Exception(FormatMessage(lstrErrMessage, pstrTransactionCode, _mobjSapConnector.SystemName));
            }

            finally
            {
                // Runs after success and after either catch, so the connector always ends in
                // no-GUI mode. On the error path it is reconnected twice.
                _mobjSapConnector.AdvanceProperties.LaunchGui = LaunchGui.NoGui;
                _mobjSapConnector.CloseConnection(false);
                _mobjSapConnector.OpenConnection();
            }

            return dsetRecordingInfo;
        }
        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Column names come from the RecordInfoFields member names. All columns are strings.
        /// </summary>
        private void InitializeRecordingInfoTable(System.Data.DataTable pdtblRecordInfo)
        {
            pdtblRecordInfo.Columns.Add(RecordInfoFields.TableName.ToString(), typeof(System.String));
            pdtblRecordInfo.Columns.Add(RecordInfoFields.FieldName.ToString(), typeof(System.String));
        }

        /// <summary>
        /// FieldName is shared with the RecordingInfo table, so both tables use the same column
        /// name for the field.
        /// </summary>
        private void InitializeRejectedFieldsTable(System.Data.DataTable pdtblRejectedFeilds)
        {
            pdtblRejectedFeilds.Columns.Add(RecordInfoFields.StructureName.ToString(), typeof(System.String));
            pdtblRejectedFeilds.Columns.Add(RecordInfoFields.StructureDesc.ToString(), typeof(System.String));
            pdtblRejectedFeilds.Columns.Add(RecordInfoFields.FieldName.ToString(), typeof(System.String));
            pdtblRejectedFeilds.Columns.Add(RecordInfoFields.FieldDescription.ToString(), typeof(System.String));
        }

        
        /// <summary>
        /// The whole message is compared without regard to case. INVALID_TRANSACTION becomes the
        /// formatted invalid-transaction text using the code and system name. CM_NO_DATA_RECEIVED
        /// becomes the recording-closed text. Anything else is returned as given.
        /// </summary>
        private string FormatMessage(String pstrErrorMessage, String pstrTransactionCode, String pstrSAPSystem)
        {
            switch (pstrErrorMessage.ToUpperInvariant()) 
            {
                case "INVALID_TRANSACTION":
                    pstrErrorMessage = string.Format(AthenaEngineResource.IDM_Invalid_Transaction, pstrTransactionCode, pstrSAPSystem);
                    break;
                case "CM_NO_DATA_RECEIVED":
                    pstrErrorMessage = AthenaEngineResource.IDS_RecordingClosed ;
                    break;
            }
            return pstrErrorMessage;
        }
        
        
        /// <summary>
        /// Check the users authorization 
        /// </summary>
        /// <param name="strTxnCode">Transaction code</param>
        /// <returns>
        ///Pass: 0
        ///Error: >0
        /// </returns>
        private short CheckRfcABAP4Authorization(string strTxnCode)
        {

            short err = 0;
            string lstrErrMessage = string.Empty;
            // The transaction is probed through ABAP4_CALL_TRANSACTION in mode "N", which runs
            // without display, with a single empty BDC row. Only the exception text is used; the
            // returned subrc is ignored.
            ProxyRecording dobjProxyRecording = new ProxyRecording(_mobjSapConnector.SapConnectionObj.ConnectionString, _mintUnicodeFactor);
            ProxyRecording.BDCDATAStructure dobjRows = new ProxyRecording.BDCDATAStructure(_mintUnicodeFactor);
            ProxyRecording.BDCDATATable dobjBdcData = new ProxyRecording.BDCDATATable(_mintUnicodeFactor);
            ProxyRecording.MESSTABTable dobjTable = new ProxyRecording.MESSTABTable(_mintUnicodeFactor);
            ProxyRecording.SPAGPA_TABTable dobjTableCall = new ProxyRecording.SPAGPA_TABTable(_mintUnicodeFactor);

            //Now Call the RFC to get the message if existed.
            dobjBdcData.AddRow();
            try
            {
                int intSubrc = 0;
                dobjProxyRecording.ABAP4_CALL_TRANSACTION(out intSubrc,
                                                "N",
                                                " ",
                                                strTxnCode.ToUpperInvariant(),
                                                "S",
                                                dobjTable,
                                                dobjTableCall,
                                                dobjBdcData);
            }
            catch (ERPException lobjERPException)
            {
                // An empty or null ABAPException falls back to the general exception message.
                lstrErrMessage = string.IsNullOrEmpty(lobjERPException.ABAPException) ? lobjERPException.Message : lobjERPException.ABAPException;
            }
            catch (Exception exp)
            {
                lstrErrMessage = exp.Message;
            }

            // Only two exact error names count, after upper-casing. Any other error text, or no
            // error at all, returns 0. For example, "call_transaction_denied" gives 5, and
            // StartRecord then throws the not-authorized message.
            if (lstrErrMessage.ToUpperInvariant() == "TCODE_INVALID")
            {
                err = 7; //TCode invalid
            }
            else
                if (lstrErrMessage.ToUpperInvariant() == "CALL_TRANSACTION_DENIED")
            {
                err = 5; //No UI interaction privilege
            }
                else
            {
                err = 0; // no error
            }


            return err;
        }

        
        /// <summary>
        /// Check the user authorization to run the transaction
        /// </summary>
        /// <param name="strTxnCode">Transaction code</param>
        /// <returns>True for authorized</returns>
        private bool CheckTxnAuthorization(string strTxnCode)
        {
            bool functionReturnValue = false;
            string lstrErrMessage = string.Empty;
            // The method starts as authorized. Only the finally block can change the result to
            // false.
            functionReturnValue = true;

            try
            {
                // Only CL02 gets an explicit check here, against authority object C_KLAH_BKP for
                // the current user with ACTVT "02" and an empty BGRKP.
                if (strTxnCode.ToUpperInvariant() == "CL02")
                {
                    //check for authorization on the specified class type and classifications
                    ProxyNonFM lobjproxyNonFM = new ProxyNonFM(_mobjSapConnector.SapConnectionObj.ConnectionString, _mintUnicodeFactor);
                    // The result of AUTHORITY_CHECK is not read from a return value. It is taken
                    // from the text of any exception raised, handled in the finally block.
                    lobjproxyNonFM.AUTHORITY_CHECK("BGRKP", "ACTVT", "C_KLAH_BKP", _mobjSapConnector.UserName.ToUpperInvariant(), string.Empty, "02");

                }
            }
            catch (ERPException lobjERPException)
            {
                lstrErrMessage = string.IsNullOrEmpty(lobjERPException.ABAPException) ? lobjERPException.Message : lobjERPException.ABAPException;
            }
            catch (Exception exp)
            {
                lstrErrMessage = exp.Message;
            }
            finally
            {
                // A call with no exception, or one whose text is USER_IS_AUTHORIZED, leaves the
                // result true. Any other non-empty error text denies authorization.
                if (!string.IsNullOrEmpty(lstrErrMessage) && lstrErrMessage.ToUpperInvariant() != "USER_IS_AUTHORIZED")
                {
                    functionReturnValue = false;
                }
                lstrErrMessage = null;
            }

            return functionReturnValue;
        }
        #endregion Private Methods
    }
}
