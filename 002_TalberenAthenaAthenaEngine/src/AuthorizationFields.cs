/*
 * Loads the field authorization table either from a host that answers an event, when the last run
 * type is the enterprise app, or from signed xml files. The per-user copy in the application data
 * folder is read first and the master copy beside the executing assembly is the fallback. Writing
 * always targets the per-user path, which both methods share through a static field.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using Talberen.Athena.AthenaEngine.AppOptions;
using Talberen.Athena.AthenaEngine.Component;
using Talberen.Athena.AthenaEngine.DigitalSignature;
using Talberen.Athena.AthenaEngine.Resource;

namespace Talberen.Athena.AthenaEngine
{
    /// <summary>
    /// Reads and writes the field authorization list, which is kept as a signed xml file
    /// in the user's application data directory, with a master copy in the install directory.
    /// </summary>
    public class AuthorizationFields
    {
        #region Events

        /// <summary>
        /// The handler must put the table into the args' AuthorizationFields property, because that
        /// property is what ReadAuthorizationFields returns.
        /// </summary>
        public static event EshuttleEventHandler OnEshuttleEvent;

        #endregion

        private enum UserAuthorizationFields
        {
            TableName,
            FieldName,
            ObjectName,
            FieldText,
            AuthoText,
            Client,
            SystemName
        }

        /// <summary>
        /// Read only by GetAuthTableFromMaster, when the per-user copy fails its signature check.
        /// </summary>
        static string mstrMasterAuthoFilePath = Path.GetDirectoryName
            (Assembly.GetExecutingAssembly().Location)
            + @"\FieldsAuthorization.xml";

        static string _mstrAuthoFilePath = Environment.GetFolderPath
                (Environment.SpecialFolder.ApplicationData) + @"\TalbeRen\Query\FieldsAuthorization.xml";

        /// <summary>
        /// Changing this path moves both later reads and writes, since both use the same static
        /// field.
        /// </summary>
        public static string MstrAuthoFilePath
        {
            get { return _mstrAuthoFilePath; }
            set { _mstrAuthoFilePath = value; }
        }

        public static DataTable ReadAuthorizationFields()
        {
            if (ApplicationOptions.Instance.ApplicationDefault.LastRunAsAppType
                == RunAsAppType.EnterpriseApp)
            {
                // In enterprise mode with no subscriber, the method falls through to return null.
                if (OnEshuttleEvent != null)
                {
                    EshuttleEventArgs objEShuttleEventArg
                        = new EshuttleEventArgs(EshuttleEventType.GetAuthorizationObjects);

                    OnEshuttleEvent(null, objEShuttleEventArg);
                    return objEShuttleEventArg.AuthorizationFields;
                }
            }
            else
            {
                DataSet dsAuthoXml = null;
                //try reading from the one in user's application data
                if (Signatures.VerifySignXML(_mstrAuthoFilePath))
                {
                    dsAuthoXml = UnicodedXml.ReadUnicodedXml(_mstrAuthoFilePath);
                    // Only the first table of the read data set is used.
                    return dsAuthoXml.Tables[0];
                }

                //try reading from the one in install dir
                return GetAuthTableFromMaster();
            }

            return null;
        }

        public static bool WriteAuthorizationFields(DataTable pdtAuthorizationFields)
        {
            if (pdtAuthorizationFields != null)
            {
                UnicodedXml.WriteUnicodedXml(pdtAuthorizationFields, _mstrAuthoFilePath);
                // The file is signed after it is written, so the signature covers the new content;
                // otherwise the next read would fail verification and use the master copy instead.
                Signatures.SigningXML(_mstrAuthoFilePath);
                return true;
            }

            return false;
        }

        private static DataTable GetAuthTableFromMaster()
        {
            if (Signatures.VerifySignXML(mstrMasterAuthoFilePath))
            {
                DataSet dsAuthoXml = UnicodedXml.ReadUnicodedXml(mstrMasterAuthoFilePath);
                return dsAuthoXml.Tables[0];
            }

            // In non-enterprise mode, a failed check on both copies ends in this exception, not in
            // a null return.
            throw new Exception(AthenaEngineResource.AQ_IDM_FieldAuthFile_Corrupt);
        }
    }
}
