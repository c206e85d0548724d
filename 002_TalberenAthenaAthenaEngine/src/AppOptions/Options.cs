/*
 * Exposes application settings stored in DataTables as typed properties, and encrypts and decrypts
 * the mail password kept among them. Each options class keeps a reference to the table passed to
 * its constructor and works only on its first row. A getter converts the cell, caches the result
 * in a backing field and returns it. A setter updates the field, then writes it back to row 0 when
 * the table has a row. With an empty table, getters return the last cached value and setters
 * change only the field. MailOptions.Password passes through EncryptionHandler, so the cell holds
 * Base64 DES ciphertext while callers see plain text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.IO;
using log4net;

namespace Talberen.Athena.AthenaEngine.AppOptions
{
    /// <summary>
    /// Custom options exception
    /// </summary>
    public class AppOptionsException : ApplicationException
    {
        /// <summary>
        /// Constructor: accepts just a message.
        /// </summary>
        /// <param name="strUserMessage">Message.</param>
        public AppOptionsException(string strUserMessage)
            : base(strUserMessage)
        {
        }

        /// <summary>
        /// Constructor: accepts a message and inner exception.
        /// </summary>
        /// <param name="strUserMessage">Message.</param>
        /// <param name="innerException">Inner exception that was caught.</param>
        public AppOptionsException(string strUserMessage, Exception innerException)
            : base(strUserMessage, innerException)
        { }
    }

    /// <summary>
    /// AutoUpdateOptions should be only read
    /// </summary>    
    public class AutoUpdateOptions
    {
        /// <summary>
        /// Shared logger for the class; only the LastUpdateDate getter writes to it, when the date
        /// cell cannot be converted.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(AutoUpdateOptions));

        /// <summary>
        /// Enum for "Auto-Update" time period or frequency for upgrade.
        /// </summary>
        public enum CheckForUpdatesType
        {
            /// <summary>
            /// These numeric values are not what is persisted: the CheckForUpdatesTimePeriod column
            /// holds -2 for Manually, -1 for AtStartup and the day count for AfterNumberOfDays, so
            /// renumbering these members does not change stored data.
            /// </summary>
            Manually = 0,
            AtStartup = 1,
            AfterNumberOfDays = 2
        }

        /// <summary>
        /// Struct to hold the CheckForUpdates combination of type and int values
        /// </summary>
        public struct CheckForUpdates
        {
            /// <summary>
            /// Number of Days when the type is AfterNumberOfDays
            /// </summary>
            public int IntNumberOfDays;
            /// <summary>
            /// Auto Update frequency/timeperiod.
            /// </summary>
            public CheckForUpdatesType CheckForUpdatesType;
        }

        /// <summary>
        /// The table is held by reference, not copied, so every setter below writes straight into
        /// the caller's DataTable; only Rows[0] is read or written and any further rows are
        /// ignored.
        /// </summary>
        private DataTable mdtAutoUpdateOptions;

        /// <summary>
        /// Returned unchanged when the table has no rows; on a fresh instance it is the struct
        /// default, which is Manually with zero days because Manually is the zero member.
        /// </summary>
        private CheckForUpdates _checkForUpdatesPeriod;
        /// <summary>
        /// Returned as is when the table has no rows; MinValue is also the getter's fallback when
        /// the stored cell cannot be converted.
        /// </summary>
        private DateTime _lastUpdateDate = DateTime.MinValue;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pdtAutoUpdateOptions">Auto update options over which this class operates. This datatable will be update in "AuotUpdate" table in database.</param>
        public AutoUpdateOptions(DataTable pdtAutoUpdateOptions)
        {
            // There is no null check, so a null table makes every later property access throw
            // NullReferenceException at its Rows.Count test.
            mdtAutoUpdateOptions = pdtAutoUpdateOptions;
        }

        /// <summary>
        /// Get/Set Auto-Update frequency.
        /// </summary>
        public CheckForUpdates CheckForUpdatesPeriod
        {
            // Decodes one integer cell into the struct: -1 means AtStartup, -2 means Manually, and
            // any other value means AfterNumberOfDays. For example, a cell holding 7 yields
            // AfterNumberOfDays with IntNumberOfDays 7, and a cell holding -1 yields AtStartup
            // with IntNumberOfDays -1, because the raw number is copied in every case.
            get
            {
                if (mdtAutoUpdateOptions.Rows.Count != 0)
                {
                    // Stays 0 when the cell is DBNull or not a number: DBNull.ToString() gives an
                    // empty string, TryParse fails and leaves 0, and the switch then reports
                    // AfterNumberOfDays with 0 days.
                    int intTotalNumberOfDays = 0;
                    if (mdtAutoUpdateOptions.Rows[0][AutoUpdateOptionsTableFields.CheckForUpdatesTimePeriod.ToString()] != null)
                    {
                        int.TryParse(mdtAutoUpdateOptions.Rows[0][AutoUpdateOptionsTableFields.CheckForUpdatesTimePeriod.ToString()].ToString(), out intTotalNumberOfDays);
                    }

                    switch (intTotalNumberOfDays)
                    {
                        case -1:
                            _checkForUpdatesPeriod.CheckForUpdatesType = CheckForUpdatesType.AtStartup;
                            break;
                        case -2:
                            _checkForUpdatesPeriod.CheckForUpdatesType = CheckForUpdatesType.Manually;
                            break;
                        default:
                            _checkForUpdatesPeriod.CheckForUpdatesType = CheckForUpdatesType.AfterNumberOfDays;
                            break;
                    }
                    // The raw number is kept even for the sentinel cases, so callers should test
                    // CheckForUpdatesType before reading IntNumberOfDays.
                    _checkForUpdatesPeriod.IntNumberOfDays = intTotalNumberOfDays;
                }

                return _checkForUpdatesPeriod;
            }
            // Encodes the struct into the single column, mirroring the getter. The getter tests
            // the number before the type, so a value set as AfterNumberOfDays with IntNumberOfDays
            // -1 or -2 later reads back as AtStartup or Manually. An enum value outside the three
            // members matches no case: the cache changes but the cell does not.
            set
            {
                _checkForUpdatesPeriod = value;
                if (mdtAutoUpdateOptions.Rows.Count != 0)
                {
                    switch (_checkForUpdatesPeriod.CheckForUpdatesType)
                    {
                        case CheckForUpdatesType.AtStartup:
                            mdtAutoUpdateOptions.Rows[0][AutoUpdateOptionsTableFields.CheckForUpdatesTimePeriod.ToString()] = -1;
                            break;
                        case CheckForUpdatesType.Manually:
                            mdtAutoUpdateOptions.Rows[0][AutoUpdateOptionsTableFields.CheckForUpdatesTimePeriod.ToString()] = -2;
                            break;
                        case CheckForUpdatesType.AfterNumberOfDays:
                            mdtAutoUpdateOptions.Rows[0][AutoUpdateOptionsTableFields.CheckForUpdatesTimePeriod.ToString()] = _checkForUpdatesPeriod.IntNumberOfDays;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Get/Set the Last date when the product was updated.
        /// </summary>
        public DateTime LastUpdateDate
        {
            // Convert.ToDateTime throws on DBNull or on text it cannot parse; the exception is
            // logged and the caller sees DateTime.MinValue instead of an exception.
            get
            {
                if (mdtAutoUpdateOptions.Rows.Count != 0)
                {
                    try
                    {
                        _lastUpdateDate = Convert.ToDateTime(mdtAutoUpdateOptions.Rows[0][AutoUpdateOptionsTableFields.LastUpdateDate.ToString()]);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in getting the last date when application was updated : ", ex);
                        _lastUpdateDate = DateTime.MinValue;
                    }
                }

                return _lastUpdateDate;
            }
            // The cache is updated first and row 0 only if it exists, so with an empty table the
            // value lives only in this instance.
            set
            {
                _lastUpdateDate = value;
                if (mdtAutoUpdateOptions.Rows.Count != 0)
                {
                    mdtAutoUpdateOptions.Rows[0][AutoUpdateOptionsTableFields.LastUpdateDate.ToString()] = _lastUpdateDate;
                }
            }
        }
    }

    /// <summary>
    /// This class will help in encrypting and decrypting the strings like Email Password and Web Service Password. 
    /// </summary>
    public static class EncryptionHandler
    {
        /// <summary>
        /// Logger for both methods; each logs the caught exception before returning its message.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(EncryptionHandler));

        /// <summary>
        /// Only the first eight characters are used as the DES key, after UTF-8 encoding, so
        /// characters after the eighth have no effect. Any change to the first eight makes
        /// previously stored ciphertext undecryptable.
        /// </summary>
        private const string EncryptKey = "KEY_HERE";

        /// <summary>
        /// This method encrypt the given string.
        /// </summary>
        /// <param name="strText">String to encrypt.</param>
        /// <returns>Returns an encrypted string.</returns>
        public static string EncryptString(string strText)
        {
            // Replaced inside the try before use; the empty initial array never reaches the
            // encryptor.
            byte[] byKey = { };
            // Must match the IV in DecryptString byte for byte. With a fixed key and IV under the
            // provider's default CBC mode, the same text always produces the same ciphertext.
            byte[] IV = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 }; //Initialization vector
            try
            {
                // The key is rebuilt from the constant on every call, so all ciphertext produced
                // by this class shares one key.
                byKey = System.Text.Encoding.UTF8.GetBytes(EncryptKey.Substring(0, 8));
                // A null strText throws ArgumentNullException here, which is caught below like any
                // other failure.
                byte[] bytesBuff = Encoding.UTF8.GetBytes(strText);
                // Provider defaults apply: CBC mode and PKCS7 padding. The output is the input
                // byte count rounded up to a multiple of eight, with a full extra block when the
                // input is already a multiple. For example, "abcde" (5 bytes) gives 8 bytes, or 12
                // Base64 characters; an 8-byte input gives 16 bytes, or 24 characters; an empty
                // string gives 8 bytes.
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                //***Memory Stream to store encrypted text
                using (MemoryStream ms = new MemoryStream())
                {
                    // In write mode, plaintext written to cs is encrypted on the way into ms.
                    using (CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(byKey, IV), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesBuff, 0, bytesBuff.Length);
                        // Must run before ms.ToArray: until then the transform still holds the
                        // last partial block and its padding, and the output would be short and
                        // undecryptable.
                        cs.FlushFinalBlock();
                        // Base64 turns the binary ciphertext into text that fits a string cell;
                        // DecryptString expects exactly this encoding.
                        return Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error in Encryption : ", ex);
                // Any failure is logged and the exception's Message is returned in place of
                // ciphertext, so exceptions raised inside the try never reach the caller. The
                // Password setter stores whatever string comes back.
                return ex.Message;
            }
        }

        /// <summary>
        /// This method decrypt the given string
        /// </summary>
        /// <param name="strText">String to decrypt</param>
        /// <returns>Returns decrypted string</returns>
        public static string DecryptString(string strText)
        {
            byte[] byKey = { };
            byte[] IV = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 }; //Initialization vector
            // strText must be non-null: its Length is read here, outside the try, so a null
            // argument raises NullReferenceException to the caller instead of being logged.
            byte[] inputByteArray = new byte[strText.Length + 1];//Input byte array now given to Decrytor		
            try
            {
                // Must derive exactly the same key bytes as EncryptString or the round trip fails.
                byKey = System.Text.Encoding.UTF8.GetBytes(EncryptKey.Substring(0, 8));
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                // Text that is not valid Base64 throws FormatException, which is caught below.
                // Examples are characters outside the Base64 alphabet or a length that is not a
                // multiple of four.
                inputByteArray = Convert.FromBase64String(strText);

                //***Memory Stream to hold decrypted string
                using (MemoryStream ms = new MemoryStream())
                {
                    // Mirrors EncryptString: ciphertext is written into cs and plaintext builds up
                    // in ms.
                    using (CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(byKey, IV), CryptoStreamMode.Write))
                    {
                        cs.Write(inputByteArray, 0, inputByteArray.Length);
                        // Checks and strips the PKCS7 padding. Padding that does not check out,
                        // for example from truncated input, throws CryptographicException, which
                        // is caught below.
                        cs.FlushFinalBlock();

                        System.Text.Encoding encoding = System.Text.Encoding.UTF8;
                        // Decodes as UTF-8, matching the encoding applied before encryption, so
                        // non-ASCII text round-trips.
                        return encoding.GetString(ms.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error in Decryption : ", ex);
                // As in EncryptString, the exception's Message is returned in place of plaintext;
                // the Password getter would pass that text on as the password.
                return ex.Message;
            }
        }
    }

    /// <summary>
    /// Error management options should be only read.
    /// </summary>
    public class ErrorManagementOptions
    {
        /// <summary>
        /// Logger used only when the trace flag cell cannot be converted.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(ErrorManagementOptions));

        /// <summary>
        /// Held by reference like the other option tables; only row 0 is used.
        /// </summary>
        private DataTable mdtErrorManagement;

        /// <summary>
        /// True until the first read. A conversion failure sets false, so an unreadable cell
        /// reports tracing off while an empty table reports it on.
        /// </summary>
        private bool _isTraceEnable = true;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="pdtErrorManagement">Error managment options over which this class operates. This 
        /// datatable will be update in "ErrorManagement" table in database.</param>
        public ErrorManagementOptions(DataTable pdtErrorManagement)
        {
            mdtErrorManagement = pdtErrorManagement;
        }

        /// <summary>
        /// To do End-User error logging on/off
        /// </summary>
        public bool IsTraceEnable
        {
            // Convert.ToBoolean accepts a bool, the text "True" or "False" in any case, or a
            // number (true when non-zero). DBNull or other text throws; the exception is logged
            // and the cached value becomes false.
            get
            {
                if (mdtErrorManagement.Rows.Count != 0)
                {
                    try
                    {
                        _isTraceEnable = Convert.ToBoolean(mdtErrorManagement.Rows[0][ErrorManagementFields.IsTraceEnable.ToString()]);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in getting the status of Error management(Enable Trace) : ", ex);
                        _isTraceEnable = false;
                    }
                }

                return _isTraceEnable;
            }
            set
            {
                // Cache first, then row 0 if present, as in every setter of these classes.
                _isTraceEnable = value;
                if (mdtErrorManagement.Rows.Count != 0)
                {
                    mdtErrorManagement.Rows[0][ErrorManagementFields.IsTraceEnable.ToString()] = _isTraceEnable;
                }
            }
        }
    }

    /// <summary>
    /// This class should be only read.
    /// </summary>    
    public class MailOptions
    {
        /// <summary>
        /// Logger for the typed getters whose conversions can throw; the string getters cannot fail
        /// and do not log.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(MailOptions));

        /// <summary>
        /// Held by reference; all properties read and write only Rows[0].
        /// </summary>
        private DataTable mdtMailOptions;
        private string _host = string.Empty;
        /// <summary>
        /// Zero until a read or set. The fallback of 25 applies only when a conversion fails, so a
        /// fresh instance over an empty table reports port 0.
        /// </summary>
        private int _port;
        private string _username = string.Empty;

        /// <summary>
        /// Holds the plain text; only the table cell holds the encrypted form.
        /// </summary>
        private string _password = string.Empty;

        /// <summary>
        /// The same value is used as the getter's fallback, so an empty table and an unreadable
        /// cell both report true.
        /// </summary>
        private bool _useTalberenEmail = true;
        /// <summary>
        /// The getter falls back to this same number, so an empty table and an unreadable cell both
        /// report 10.
        /// </summary>
        private int _attachmentSizeLimit = 10;

        /// <summary>
        /// Also the conversion fallback, so both missing and unreadable values report true.
        /// </summary>
        private bool _useDomainAuthentication = true;

        private string _emailAddress = string.Empty;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pdtMailOptions">Mail options over which this class operates. This datatable will be update
        /// in "Mail" table in database.</param>
        public MailOptions(DataTable pdtMailOptions)
        {
            mdtMailOptions = pdtMailOptions;
        }

        /// <summary>
        /// Outgoing mail server name
        /// </summary>
        public string Host
        {
            // Cannot fail: DBNull.ToString() gives an empty string, so a null cell reads as "".
            get
            {
                if (mdtMailOptions.Rows.Count != 0)
                {
                    _host = mdtMailOptions.Rows[0][MailOptionsFields.Host.ToString()].ToString();
                }

                return _host;
            }
            set
            {
                // Only null is rejected; an empty string is accepted and stored.
                if (value == null)
                {
                    throw new ArgumentNullException("Host");
                }

                _host = value;
                if (mdtMailOptions.Rows.Count != 0)
                {
                    mdtMailOptions.Rows[0][MailOptionsFields.Host.ToString()] = _host;
                }
            }
        }

        /// <summary>
        /// Default port is 25
        /// </summary>
        public int Port
        {
            // Convert.ToInt32 throws on DBNull, non-integer text or a number outside Int32 range;
            // each case is logged and reported as 25.
            get
            {
                if (mdtMailOptions.Rows.Count != 0)
                {
                    try
                    {
                        _port = Convert.ToInt32(mdtMailOptions.Rows[0][MailOptionsFields.Port.ToString()]);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in getting the port number : ", ex);
                        _port = 25;
                    }
                }

                return _port;
            }
            set
            {
                // Only values below 1 are rejected, and nothing changes before the throw. There is
                // no upper bound, so 70000 is accepted and stored.
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("Port");
                }

                _port = value;
                if (mdtMailOptions.Rows.Count != 0)
                {
                    mdtMailOptions.Rows[0][MailOptionsFields.Port.ToString()] = _port;
                }
            }
        }

        /// <summary>
        /// Username for accessing the mail
        /// </summary>
        public string Username
        {
            get
            {
                // A DBNull cell reads as "" because of ToString(), so this getter never logs.
                if (mdtMailOptions.Rows.Count != 0)
                {
                    _username = mdtMailOptions.Rows[0][MailOptionsFields.Username.ToString()].ToString();
                }

                return _username;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("Username");
                }

                _username = value;
                if (mdtMailOptions.Rows.Count != 0)
                {
                    mdtMailOptions.Rows[0][MailOptionsFields.Username.ToString()] = _username;
                }
            }
        }

        /// <summary>
        ///  Password for accessing the mail
        /// </summary>
        public string Password
        {
            get
            {
                if (mdtMailOptions.Rows.Count != 0)
                {
                    // Blank or whitespace-only cells count as no password and skip decryption,
                    // returning string.Empty.
                    if (mdtMailOptions.Rows[0][MailOptionsFields.Password.ToString()].ToString().Trim().Length > 0)
                    {
                        // The Trim matches the one the setter applies when storing ciphertext. If
                        // decryption fails, the getter returns the message text from DecryptString
                        // instead of throwing.
                        _password = EncryptionHandler.DecryptString(mdtMailOptions.Rows[0][MailOptionsFields.Password.ToString()].ToString().Trim());
                    }
                    else
                    {
                        _password = string.Empty;
                    }
                }

                return _password;
            }
            set
            {
                // Callers set plain text; to clear the password they must pass "", because null
                // throws.
                if (value == null)
                {
                    throw new ArgumentNullException("Password");
                }

                _password = value;
                if (mdtMailOptions.Rows.Count != 0)
                {
                    // Non-empty values are encrypted before storing. For example, "pw" is 2 bytes,
                    // padded to one 8-byte block, and stored as 12 Base64 characters. An empty
                    // value is stored as empty, so the getter's blank check later returns
                    // string.Empty without decrypting.
                    if (!string.IsNullOrEmpty(_password))
                    {
                        mdtMailOptions.Rows[0][MailOptionsFields.Password.ToString()] = EncryptionHandler.EncryptString(_password).Trim();
                    }
                    else
                    {
                        mdtMailOptions.Rows[0][MailOptionsFields.Password.ToString()] = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        ///  Flag to indicate whether to use talberen mail service to send mail
        ///  When this is true, we don't need email configurations like host, port & password
        /// </summary>
        public bool UseTalberenEmail
        {
            get
            {
                if (mdtMailOptions.Rows.Count != 0)
                {
                    // Same Convert.ToBoolean rules as the other flag getters: DBNull or
                    // unrecognised text lands in the catch.
                    try
                    {
                        _useTalberenEmail = Convert.ToBoolean(mdtMailOptions.Rows[0][MailOptionsFields.UseTalberenEmail.ToString()]);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in getting the status of 'Use Talberen Email' :", ex);
                        // Falling back to true matches the field initializer, so a missing row and
                        // an unreadable cell behave alike.
                        _useTalberenEmail = true;
                    }
                }

                return _useTalberenEmail;
            }
            set
            {
                _useTalberenEmail = value;
                if (mdtMailOptions.Rows.Count != 0)
                {
                    mdtMailOptions.Rows[0][MailOptionsFields.UseTalberenEmail.ToString()] = _useTalberenEmail;
                }
            }
        }

        /// <summary>
        /// Maximum size of attachment that can be sent to Talberen mail service.
        /// </summary>
        public int AttachmentSizeLimit
        {
            get
            {
                if (mdtMailOptions.Rows.Count != 0)
                {
                    try
                    {
                        // Convert.ToInt32 throws on DBNull or non-numeric text and the catch
                        // reports 10; a stored negative number converts without error and is
                        // returned as is.
                        _attachmentSizeLimit = Convert.ToInt32(mdtMailOptions.Rows[0][MailOptionsFields.AttachmentSizeLimit.ToString()]);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in getting the attachment size limit : ", ex);
                        _attachmentSizeLimit = 10;
                    }
                }

                return _attachmentSizeLimit;
            }
            set
            {
                // No range check, so zero or negative limits are cached and stored as given.
                _attachmentSizeLimit = value;
                if (mdtMailOptions.Rows.Count != 0)
                {
                    mdtMailOptions.Rows[0][MailOptionsFields.AttachmentSizeLimit.ToString()] = _attachmentSizeLimit;
                }
            }
        }

        /// <summary>
        ///  Flag to indicate whether to use Windows domain authentication
        ///  When this is false, we need username & password to connect to email server
        /// </summary>
        public bool UseDomainAuthentication
        {
            get
            {
                if (mdtMailOptions.Rows.Count != 0)
                {
                    try
                    {
                        _useDomainAuthentication = Convert.ToBoolean(mdtMailOptions.Rows[0][MailOptionsFields.UseDomainAuthentication.ToString()]);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in getting the status of 'Use Domain Authentication'", ex);
                        // Falls back to true, the same as the field default.
                        _useDomainAuthentication = true;
                    }
                }

                return _useDomainAuthentication;
            }
            set
            {
                _useDomainAuthentication = value;
                if (mdtMailOptions.Rows.Count != 0)
                {
                    mdtMailOptions.Rows[0][MailOptionsFields.UseDomainAuthentication.ToString()] = _useDomainAuthentication;
                }
            }
        }

        /// <summary>
        /// Option to customize FROM email address
        /// </summary>
        public string FromEmailAddress
        {
            get
            {
                if (mdtMailOptions.Rows.Count != 0)
                {
                    // A DBNull cell reads as "" through ToString().
                    _emailAddress = mdtMailOptions.Rows[0][MailOptionsFields.FromEmailAddress.ToString()].ToString();
                }
                return _emailAddress;
            }
            set
            {
                if (value == null)
                {
                    // Only null is rejected; the text is not checked to be an address.
                    throw new ArgumentNullException("FromEmailAddress");
                }
                _emailAddress = value;
                if (mdtMailOptions.Rows.Count != 0)
                {
                    mdtMailOptions.Rows[0][MailOptionsFields.FromEmailAddress.ToString()] = _emailAddress;
                }
            }
        }
    }

    /// <summary>
    /// Holds the production-server warning settings from row 0 of its table: a server list kept as
    /// one string, a warning switch, a remind-later flag and the date of the last reminder. It
    /// follows the same cache-then-row pattern as the other option classes, with false, false and
    /// DateTime.MinValue as conversion fallbacks.
    /// </summary>
    public class ProductionServerOptions
    {
        /// <summary>
        /// Logger for the three typed getters whose conversions can throw.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(ProductionServerOptions));

        private DataTable mdtProductionServerOptions;
        /// <summary>
        /// Kept as a single unparsed string; this class imposes no separator or format on the list.
        /// </summary>
        private string _prodServerList = string.Empty;
        private bool _enableProdServerWarning;
        private bool _remindMeLater;
        private DateTime _lastReminderDate = DateTime.MinValue;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pdtProductionServerOptions">Production Server options over which 
        /// this class operates.This datatable will be update in "ProductionServerOptions" table in database.</param>
        public ProductionServerOptions(DataTable pdtProductionServerOptions)
        {
            mdtProductionServerOptions = pdtProductionServerOptions;
        }

        /// <summary>
        /// Server List
        /// </summary>
        public string ProdServerList
        {
            get
            {
                if (mdtProductionServerOptions.Rows.Count != 0)
                {
                    // DBNull reads as "", so an unset list comes back empty rather than null.
                    _prodServerList = mdtProductionServerOptions.Rows[0][ProductionServerOptionsTableFields.ProdServerList.ToString()].ToString();
                }
                return _prodServerList;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("ProdServerList");
                }
                _prodServerList = value;
                if (mdtProductionServerOptions.Rows.Count != 0)
                {
                    mdtProductionServerOptions.Rows[0][ProductionServerOptionsTableFields.ProdServerList.ToString()] = _prodServerList;
                }
            }
        }

        /// <summary>
        ///  To enable or disable the production server warning
        /// </summary>
        public bool EnableProdServerWarning
        {
            get
            {
                if (mdtProductionServerOptions.Rows.Count != 0)
                {
                    try
                    {
                        // An unreadable cell is logged and reported as false, so the warning is
                        // off both for a bad value and for a fresh instance over an empty table.
                        _enableProdServerWarning = Convert.ToBoolean(mdtProductionServerOptions.Rows[0][ProductionServerOptionsTableFields.EnableProdServerWarning.ToString()]);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in Enabling Production Server Warning : ", ex);
                        _enableProdServerWarning = false;
                    }
                }
                return _enableProdServerWarning;
            }
            set
            {
                _enableProdServerWarning = value;
                if (mdtProductionServerOptions.Rows.Count != 0)
                {
                    mdtProductionServerOptions.Rows[0][ProductionServerOptionsTableFields.EnableProdServerWarning.ToString()] = _enableProdServerWarning;
                }
            }
        }

        /// <summary>
        ///  Should the Remind me later option be checked?
        /// </summary>
        public bool RemindMeLater
        {
            get
            {
                if (mdtProductionServerOptions.Rows.Count != 0)
                {
                    try
                    {
                        // Same Convert.ToBoolean rules; DBNull or unrecognised text reports false.
                        _remindMeLater = Convert.ToBoolean(mdtProductionServerOptions.Rows[0][ProductionServerOptionsTableFields.RemindMeLater.ToString()]);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in reading RemindMeLater : ", ex);
                        _remindMeLater = false;
                    }
                }
                return _remindMeLater;
            }
            set
            {
                _remindMeLater = value;
                if (mdtProductionServerOptions.Rows.Count != 0)
                {
                    mdtProductionServerOptions.Rows[0][ProductionServerOptionsTableFields.RemindMeLater.ToString()] = _remindMeLater;
                }
            }
        }

        /// <summary>
        /// Last date when user was warned for accessing the production server.
        /// </summary>
        public DateTime LastReminderDate
        {
            get
            {
                if (mdtProductionServerOptions.Rows.Count != 0)
                {
                    try
                    {
                        // DBNull or unparseable text is logged and reported as DateTime.MinValue,
                        // the same value a fresh instance over an empty table returns.
                        _lastReminderDate = Convert.ToDateTime(mdtProductionServerOptions.Rows[0][ProductionServerOptionsTableFields.LastReminderDate.ToString()]);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in reading the LastReminderDate : ", ex);
                        _lastReminderDate = DateTime.MinValue;
                    }
                }

                return _lastReminderDate;
            }
            set
            {
                // Cached even when the table has no rows, so later reads on this instance return
                // it.
                _lastReminderDate = value;
                if (mdtProductionServerOptions.Rows.Count != 0)
                {
                    mdtProductionServerOptions.Rows[0][ProductionServerOptionsTableFields.LastReminderDate.ToString()] = _lastReminderDate;
                }
            }
        }
    }

    /// <summary>
    /// This class should be only read.
    /// </summary>    
    public class SAPDefaultsOptions
    {
        /// <summary>
        /// Logger for the flag getters whose conversions can throw.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(SAPDefaultsOptions));

        /// <summary>
        /// Held by reference; every property works on Rows[0] only.
        /// </summary>
        private DataTable mdtSAPDefaultsOptions;

        private bool _rememberLastLogonPassword;
        private string _defaultSAPLogonLanguage = string.Empty;

        /// <summary>
        /// Starts empty. The getter replaces it only with non-empty cell text, so an empty cell
        /// keeps whatever was last cached or set.
        /// </summary>
        private string _dateFormat = string.Empty;

        /// <summary>
        /// Starting value, kept when the NumberFormat cell is empty.
        /// </summary>
        private NumberFormatTypes _numberFormat = NumberFormatTypes.Comma_Decimal;

        private bool _useRegionalSettings = true;

        private string _sapLogonIniPath = string.Empty;
        private string _strSSO64bitFilePath = string.Empty;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pdtSAPDefaultsOptions">SAP Default options over which this 
        /// class operates.This datatable will be update in "SAPDefaults" table in database.</param>
        public SAPDefaultsOptions(DataTable pdtSAPDefaultsOptions)
        {
            mdtSAPDefaultsOptions = pdtSAPDefaultsOptions;
        }

        /// <summary>
        /// SAP Language for Logon
        /// </summary>
        public string DefaultSAPLogonLanguage
        {
            get
            {
                if (mdtSAPDefaultsOptions.Rows.Count != 0)
                {
                    // DBNull reads as "" through ToString(), so this getter cannot throw.
                    _defaultSAPLogonLanguage = mdtSAPDefaultsOptions.Rows[0][SAPDefaultsOptionsTableFields.DefaultSAPLogonLanguage.ToString()].ToString();
                }
                return _defaultSAPLogonLanguage;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("DefaultSAPLogonLanguage");
                }
                _defaultSAPLogonLanguage = value;
                if (mdtSAPDefaultsOptions.Rows.Count != 0)
                {
                    mdtSAPDefaultsOptions.Rows[0][SAPDefaultsOptionsTableFields.DefaultSAPLogonLanguage.ToString()] = _defaultSAPLogonLanguage;
                }
            }
        }

        /// <summary>
        ///  To Remember last Logon Password
        /// </summary>
        public bool RememberLastLogonPassword
        {
            get
            {
                if (mdtSAPDefaultsOptions.Rows.Count != 0)
                {
                    try
                    {
                        // The property reads and writes the RememberLastLogon column, whose name
                        // differs from the property's.
                        _rememberLastLogonPassword = Convert.ToBoolean(mdtSAPDefaultsOptions.Rows[0][SAPDefaultsOptionsTableFields.RememberLastLogon.ToString()]);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in reading the status of RememberLastLogonPassword : ", ex);
                        // DBNull or unrecognised text is logged and reported as false.
                        _rememberLastLogonPassword = false;
                    }
                }
                return _rememberLastLogonPassword;
            }
            set
            {
                _rememberLastLogonPassword = value;
                if (mdtSAPDefaultsOptions.Rows.Count != 0)
                {
                    mdtSAPDefaultsOptions.Rows[0][SAPDefaultsOptionsTableFields.RememberLastLogon.ToString()] = _rememberLastLogonPassword;
                }
            }
        }

        /// <summary>
        /// Default Date Format
        /// </summary>
        public string DateFormat
        {
            get
            {
                if (mdtSAPDefaultsOptions.Rows.Count != 0)
                {
                    // An empty cell does not overwrite the cache. For example, after DateFormat is
                    // set to "dd.MM.yyyy" and the cell is then cleared elsewhere, the getter still
                    // returns "dd.MM.yyyy".
                    if (!string.IsNullOrEmpty(mdtSAPDefaultsOptions.Rows[0][SAPDefaultsOptionsTableFields.DateFormat.ToString()].ToString()))
                    {
                        _dateFormat = mdtSAPDefaultsOptions.Rows[0][SAPDefaultsOptionsTableFields.DateFormat.ToString()].ToString();
                    }
                }
                return _dateFormat;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("DateFormat");
                }
                _dateFormat = value;
                if (mdtSAPDefaultsOptions.Rows.Count != 0)
                {
                    mdtSAPDefaultsOptions.Rows[0][SAPDefaultsOptionsTableFields.DateFormat.ToString()] = _dateFormat;
                }
            }
        }

        /// <summary>
        /// Default Number Format
        /// </summary>
        public NumberFormatTypes NumberFormat
        {
            get
            {
                if (mdtSAPDefaultsOptions.Rows.Count != 0)
                {
                    // An empty cell keeps the cached value, which starts as Comma_Decimal.
                    if (!string.IsNullOrEmpty(mdtSAPDefaultsOptions.Rows[0][SAPDefaultsOptionsTableFields.NumberFormat.ToString()].ToString()))
                    {
                        // Enum.Parse runs outside any try, so text that names no NumberFormatTypes
                        // member throws ArgumentException from the getter instead of falling back.
                        // Matching is case-sensitive, and a numeric string such as "1" is taken as
                        // the member with that value.
                        _numberFormat = (NumberFormatTypes)Enum.Parse(typeof(NumberFormatTypes), mdtSAPDefaultsOptions.Rows[0][SAPDefaultsOptionsTableFields.NumberFormat.ToString()].ToString());
                    }
                }
                return _numberFormat;
            }
            set
            {
                _numberFormat = value;
                if (mdtSAPDefaultsOptions.Rows.Count != 0)
                {
                    // The getter later parses this cell's ToString(), so whatever the column
                    // stores must render as a member name or number.
                    mdtSAPDefaultsOptions.Rows[0][SAPDefaultsOptionsTableFields.NumberFormat.ToString()] = _numberFormat;
                }
            }
        }

        /// <summary>
        ///  Use Regional Settings or not
        /// </summary>
        public bool UseRegionalSettings
        {
            get
            {
                if (mdtSAPDefaultsOptions.Rows.Count != 0)
                {
                    try
                    {
                        // The catch sets false although the field starts true, so an empty table
                        // reports true and an unreadable cell reports false.
                        _useRegionalSettings = Convert.ToBoolean(mdtSAPDefaultsOptions.Rows[0][SAPDefaultsOptionsTableFields.UseRegionalSettings.ToString()]);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in getting the status of UseRegionalSettings : ", ex);
                        _useRegionalSettings = false;
                    }
                }

                return _useRegionalSettings;
            }
            set
            {
                _useRegionalSettings = value;
                if (mdtSAPDefaultsOptions.Rows.Count != 0)
                {
                    mdtSAPDefaultsOptions.Rows[0][SAPDefaultsOptionsTableFields.UseRegionalSettings.ToString()] = _useRegionalSettings;
                }
            }
        }

        /// <summary>
        ///  Logon pad file path
        /// </summary>
        public string SapLogonIniPath
        {
            get
            {
                if (mdtSAPDefaultsOptions.Rows.Count != 0)
                {
                    // Same empty-cell rule as DateFormat; the property is backed by the
                    // LogonIniFilePath column.
                    if (!string.IsNullOrEmpty(mdtSAPDefaultsOptions.Rows[0][SAPDefaultsOptionsTableFields.LogonIniFilePath.ToString()].ToString()))
                    {
                        _sapLogonIniPath = mdtSAPDefaultsOptions.Rows[0][SAPDefaultsOptionsTableFields.LogonIniFilePath.ToString()].ToString();
                    }
                }

                return _sapLogonIniPath;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("SapLogonIniPath");
                }
                _sapLogonIniPath = value;
                if (mdtSAPDefaultsOptions.Rows.Count != 0)
                {
                    mdtSAPDefaultsOptions.Rows[0][SAPDefaultsOptionsTableFields.LogonIniFilePath.ToString()] = _sapLogonIniPath;
                }
            }
        }

        /// <summary>
        /// 64bit configuration File path for the SSO and Member connection
        /// </summary>
        public string SSO64BitFile
        {
            get
            {
                if (mdtSAPDefaultsOptions.Rows.Count != 0)
                {
                    // Non-empty cell text replaces the cache; an empty cell leaves the last value
                    // in place.
                    if (!string.IsNullOrEmpty(mdtSAPDefaultsOptions.Rows[0][SAPDefaultsOptionsTableFields.SSO64BitFile.ToString()].ToString()))
                    {
                        _strSSO64bitFilePath = mdtSAPDefaultsOptions.Rows[0][SAPDefaultsOptionsTableFields.SSO64BitFile.ToString()].ToString();
                    }
                }

                return _strSSO64bitFilePath;
            }
            set
            {
                // Only null is rejected; the path is not checked to exist or to point at a file.
                if (value == null)
                {
                    throw new ArgumentNullException("SSO 64bit Configuration File");
                }
                _strSSO64bitFilePath = value;
                if (mdtSAPDefaultsOptions.Rows.Count != 0)
                {
                    mdtSAPDefaultsOptions.Rows[0][SAPDefaultsOptionsTableFields.SSO64BitFile.ToString()] = _strSSO64bitFilePath;
                }
            }
        }
    }    
}
