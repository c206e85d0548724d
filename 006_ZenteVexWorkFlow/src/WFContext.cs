/*
 * Carries the per-run state a workflow needs: one SQL connection with an optional transaction, a
 * list of pending workflow events, mail, URL and SMTP settings, and pluggable collaborators such
 * as the XML source, URL creator, listener and performer filter. Most members are plain get/set
 * pairs, and the behaviour lives in the connection methods at the end. The expected order is
 * openConnection, then optionally beginTransaction, then data-access code that picks up getConn
 * and getTransaction (as WFDelegation does), then commitTransaction or rollBackTransaction, and
 * finally closeConnection. The post-executor list and message map are handed out as live
 * collections, while getEvents returns a copy of the event list.
 */
using System;
using System.Collections;
using ZenteVex.SVCore;
using System.Data.SqlClient;
using System.Reflection;

namespace ZenteVex.WorkFlow{
    /// <summary>
    /// Encapsulates the current workflow context.  Retains information
    /// such as the database connection and persisted events.
    /// <p>
    /// This object is passed to workflow class objects at they are opened.
    /// <p>
    /// This object is not threadsafe and it's the responsibility of the
    /// workflow/activity handling the events to ensure that no more than
    /// one thread uses this object at a time.  Workflows and activites
    /// expect to be handed off disjointly between threads and should be
    /// not called by multiple threads at the same time.
    /// </summary>
    public class WFContext
    {
        /// <summary>
        /// Connection shared with data-access code through getConn; openConnection creates one only
        /// while this is null, and closeConnection resets it to null so the next openConnection
        /// builds a fresh one.
        /// </summary>
        private SqlConnection _conn;
        private SqlCommand _cmd;
        /// <summary>
        /// Transaction in progress on _conn, or null; data-access code reads it through
        /// getTransaction and attaches it to its commands only when it is non-null, so a null value
        /// means those commands run without a transaction.
        /// </summary>
        private SqlTransaction _trans;
        /// <summary>
        /// Pending workflow events: addEvent appends, clearEvents empties the list, and setEvents
        /// replaces it with the caller's own list.
        /// </summary>
        private ArrayList _wfEvents;
        /// <summary>
        /// Connection string used by openConnection; when it is null or empty, a built-in default
        /// using integrated Windows security is used instead.
        /// </summary>
        private string _sqlConnection;
        private string _dbUserName;
        private string _dbPassword;
        private string _container;
        private string _pop3server;
        private string _notificationSender;
        private string _referenceURL;
        private string _approveURL;
        private string _rejectURL;
        private string _hostName;
        private string _serverRelativeUrl;
        private int    _reminderPeriod;
        private String _emailAssignmentSubject;
        private String _emailReminderSubject;
        private String _emailPastDueSubject;
        private String _emailCancellationSubject;
        private String _emailExceptionSubject;
        private String _emailNotificationSubject;
        private String _emailApprovalApproveSubject;
        private String _emailApprovalRejectSubject;
        private String _emailApprovalCompleteSubject;
        /// <summary>
        /// Copy and blind-copy recipients start as empty strings rather than null, unlike the
        /// subject settings, which stay null until set.
        /// </summary>
        private String _cc = "";
        private String _bcc = "";
        private IXmlSource _xmlSource;
        private IUrlCreator _urlCreator;
        private string _styles;
        private IWorkflowListener _listener;
        private string smtpAuthMethod;
        private string smtpLoginDomain;
        private string smtpUsername;
        private string smtpPassword;
        /// <summary>
        /// Stays 0 until SetSmtpPort is called; the same holds for _reminderPeriod.
        /// </summary>
        private int smtpPort;
        private string smtpImplementation;
        private SVConfigurationContext configurationContext;
        private IPerformerFilter _performerFilter;
        private bool removeSharePointUsers;
        /// <summary>
        /// Defaults to true, so a context reports a valid licence until setValidLicense(false) is
        /// called.
        /// </summary>
        private bool _validLicense = true;

        /// <summary>
        /// List of post executors held by this context.
        /// </summary>
        private ArrayList postExecutors = new ArrayList();

        /// <summary>
        /// Map of messages held by this context.
        /// </summary>
        private Hashtable messageMap = new Hashtable();
        /// <summary>
        /// These flags have fixed defaults: auto-approved items are included, while the
        /// ignore-include-item and assignment view flags start off.
        /// </summary>
        private bool _includeAutoApproved = true;
        private bool _emailApprovalIgnoreIncludeItem = false;
        private bool _useAssignmentView2 = false;

        //Highest level Logger for the Class
        private static readonly SVLogger logger =
            SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// The trace and timer loggers get names prefixed with "Trace." and "Timer." before the
        /// class name, which makes them separate loggers from the main one; the trace logger
        /// brackets openConnection and closeConnection with Entering and Exiting.
        /// </summary>
        private static SVLogger trace_logger =
            SVLogManager.GetLogger("Trace."
                + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static SVLogger timer_logger =
            SVLogManager.GetLogger("Timer."
                + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Creates a context with no connection settings, so openConnection falls back to the
        /// built-in default connection unless setSqlConnection is called first. The event list is
        /// created here so that addEvent, getEvents and clearEvents work at once.
        /// </summary>
        public WFContext()
        {
            _conn = null;
            _cmd = null;
            _trans = null;
            _container = null; // container is an opaque string for the calling workflow
            _sqlConnection = null;
            _dbPassword = null;
            _dbUserName = null;
            _pop3server = null;
            _notificationSender = null;
            _referenceURL = null;
            _wfEvents = new ArrayList();
        }

        /// <summary>
        /// Stores the connection string that openConnection will use, along with the database user
        /// name and password, and starts an empty event list.
        /// </summary>
        public WFContext(string dbUser, string dbPassword, string sqlConnection)
        {
            _conn = null;
            _cmd = null;
            _trans = null;
            _container = null;
            _sqlConnection = sqlConnection;
            _dbPassword = dbPassword;
            _dbUserName = dbUser;
            _wfEvents = new ArrayList();
            _pop3server = null;
        }

        public override string ToString()
        {
            return "WFContext: Container = " + _container + ", Configuration Context = " + configurationContext;
        }

        /// <summary>
        /// Returns the live list, not a copy, so executors that callers add are held by this
        /// context.
        /// </summary>
        public ArrayList GetPostExecutors()
        {
            return this.postExecutors;
        }

        /// <summary>
        /// Returns the live table, so entries that callers add or remove change this context's own
        /// map.
        /// </summary>
        public Hashtable GetMessageMap()
        {
            return this.messageMap;
        }

        public SqlConnection getConn()
        {
            return _conn;
        }

        public SqlCommand getCommand()
        {
            return _cmd;
        }

        public string getContainer()
        {
            return _container;
        }

        public void setContainer(string container)
        {
            _container = container;
        }

        public void setReferenceURL(string url)
        {
            _referenceURL = url;
        }

        public string getReferenceURL()
        {
            return _referenceURL;
        }

        public bool isIncludeAutoApproved()
        {
            return _includeAutoApproved;
        }

        public void setIncludeAutoApproved(bool b)
        {
            _includeAutoApproved = b;
        }

        public IPerformerFilter getPerformerFilter()
        {
            return _performerFilter;
        }

        public void setPerformerFilter(IPerformerFilter f)
        {
            _performerFilter = f;
        }

        public String getEmailAssignmentSubject()
        {
            return _emailAssignmentSubject;
        }

        public void setEmailAssignmentSubject(String s)
        {
            _emailAssignmentSubject = s;
        }

        public String getEmailReminderSubject()
        {
            return _emailReminderSubject;
        }

        public void setEmailReminderSubject(String s)
        {
            _emailReminderSubject = s;
        }

        public String getEmailPastDueSubject()
        {
            return _emailPastDueSubject;
        }

        public void setEmailPastDueSubject(String s)
        {
            _emailPastDueSubject = s;
        }

        public String getEmailCancellationSubject()
        {
            return _emailCancellationSubject;
        }

        public void setEmailCancellationSubject(String s)
        {
            _emailCancellationSubject = s;
        }

        public void setEmailExceptionSubject(String s)
        {
            _emailExceptionSubject = s;
        }

        public String getEmailExceptionSubject()
        {
            return _emailExceptionSubject;
        }

        public void setEmailNotificationSubject(String s)
        {
            _emailNotificationSubject = s;
        }

        public String getEmailNotificationSubject()
        {
            return _emailNotificationSubject;
        }

        public void setEmailApprovalApproveSubject(String s)
        {
            _emailApprovalApproveSubject = s;
        }

        public String getEmailApprovalApproveSubject()
        {
            return _emailApprovalApproveSubject;
        }

        public void setEmailApprovalRejectSubject(String s)
        {
            _emailApprovalRejectSubject = s;
        }

        public String getEmailApprovalRejectSubject()
        {
            return _emailApprovalRejectSubject;
        }

        public void setEmailApprovalCompleteSubject(String s)
        {
            _emailApprovalCompleteSubject = s;
        }

        public String getEmailApprovalCompleteSubject()
        {
            return _emailApprovalCompleteSubject;
        }

        public void setCc(String theCc)    {
            _cc = theCc;
        }

        public String getCc()    {
            return _cc;
        }

        public void setBcc(String theBcc)    {
            _bcc = theBcc;
        }

        public String getBcc()    {
            return _bcc;
        }

        public bool GetEmailApprovalIgnoreIncludeItem()
        {
            return _emailApprovalIgnoreIncludeItem;
        }

        public void SetEmailApprovalIgnoreIncludeItem(bool emailApprovalIgnoreIncludeItem)
        {
            this._emailApprovalIgnoreIncludeItem = emailApprovalIgnoreIncludeItem;
        }

        public bool GetUseAssignmentView2()
        {
            return this._useAssignmentView2;
        }

        public void SetUseAssignmentView2(bool UseAssignmentView2)
        {
            this._useAssignmentView2 = UseAssignmentView2;
        }

        public void setHost(string host)
        {
            _hostName = host;
        }

        public string getHost()
        {
            return _hostName;
        }

        public void setServerRelativeUrl(string serverRelativeUrl)
        {
            _serverRelativeUrl = serverRelativeUrl;
        }

        public string getServerRelativeUrl()
        {
            return _serverRelativeUrl;
        }

        public string getApproveURL()
        {
            return _approveURL;
        }

        public void setApproveURL(string url)
        {
            _approveURL = url;
        }

        public string getRejectURL()
        {
            return _rejectURL;
        }

        public void setRejectURL(string url)
        {
            _rejectURL = url;
        }

        public string getNotifySender()
        {
            return _notificationSender;
        }

        public void setNotifySender(string sender)
        {
            _notificationSender = sender;
        }

        /// <summary>
        /// Returns null when no transaction is open, including after a commit, a rollback or
        /// closeConnection.
        /// </summary>
        public SqlTransaction getTransaction()
        {
            return _trans;
        }

        /// <summary>
        /// Returns a snapshot array, so adding to or clearing the events afterwards does not change
        /// an array already returned.
        /// </summary>
        public object[] getEvents()
        {
            return _wfEvents.ToArray();
        }

        /// <summary>
        /// Replaces the connection without opening it or resetting _trans; openConnection leaves
        /// any non-null connection set here as it is.
        /// </summary>
        public void setConn(SqlConnection conn)
        {
            _conn = conn;
        }

        public void setCommand(SqlCommand cmd)
        {
            _cmd = cmd;
        }

        /// <summary>
        /// Keeps a reference to the caller's list, so later addEvent and clearEvents calls change
        /// that list too; if null is passed, the next addEvent starts a new list.
        /// </summary>
        public void setEvents(ArrayList events)
        {
            _wfEvents = events;
        }

        public void clearEvents()
        {
            _wfEvents.Clear();
        }

        public void setTransaction(SqlTransaction trans)
        {
            _trans = trans;
        }

        public void setSqlConnection(string connection)
        {
            _sqlConnection = connection;
        }

        public string getSqlConnection()
        {
            return _sqlConnection;
        }

        public void setPop3Server(string server)
        {
            _pop3server = server;
        }

        public string getPop3Server()
        {
            return _pop3server;
        }

        public void SetConfigurationContext(SVConfigurationContext theContext)
        {
            this.configurationContext = theContext;
        }

        public SVConfigurationContext GetConfigurationContext()
        {
            return this.configurationContext;
        }

        public void SetSmtpImplementation(string s)
        {
            this.smtpImplementation = s;
        }

        public string GetSmtpImplementation()
        {
            return this.smtpImplementation;
        }

        public void SetSmtpAuthMethod(string s)
        {
            this.smtpAuthMethod = s;
        }

        public string GetSmtpAuthMethod()
        {
            return this.smtpAuthMethod;
        }

        public void SetSmtpLoginDomain(string s)
        {
            this.smtpLoginDomain = s;
        }

        public string GetSmtpLoginDomain()
        {
            return this.smtpLoginDomain;
        }

        public void SetSmtpPassword(string s)
        {
            this.smtpPassword = s;
        }

        public string GetSmtpPassword()
        {
            return this.smtpPassword;
        }

        public void SetSmtpPort(int p)
        {
            this.smtpPort = p;
        }

        public int GetSmtpPort()
        {
            return this.smtpPort;
        }

        public void SetSmtpUsername(string s)
        {
            this.smtpUsername = s;
        }

        public string GetSmtpUsername()
        {
            return this.smtpUsername;
        }

        public void setDBUserName(string dbuser)
        {
            _dbUserName = dbuser;
        }

        public string getDBUserName()
        {
            return _dbUserName;
        }

        public void setDBPassowrd(string password)
        {
            _dbPassword = password;
        }

        public string getDBPassword()
        {
            return _dbPassword;
        }

        public int getReminderPeriod()
        {
            return _reminderPeriod;
        }

        public void setReminderPeriod(int p)
        {
            _reminderPeriod = p;
        }
        public void setValidLicense(bool isValidLicense)
        {
            this._validLicense = isValidLicense;
        }

        public bool isValidLicense()
        {
            return this._validLicense;
        }

        public void setXmlSource(IXmlSource theXmlSource)
        {
            this._xmlSource = theXmlSource;
        }

        public IXmlSource getXmlSource()
        {
            return this._xmlSource;
        }

        public void setUrlCreator(IUrlCreator theUrlCreator)
        {
            this._urlCreator = theUrlCreator;
        }

        public IUrlCreator getUrlCreator()
        {
            return this._urlCreator;
        }

        public void setWorkflowListener(IWorkflowListener theListener)
        {
            this._listener = theListener;
        }

        public IWorkflowListener getWorkflowListener()
        {
            return this._listener;
        }

        public void setStyles(string s)
        {
            this._styles = s;
        }

        public string getStyles()
        {
            return this._styles;
        }

        public void setRemoveSharePointUsers(bool b)
        {
            this.removeSharePointUsers = b;
        }

        public bool getRemoveSharePointUsers()
        {
            return this.removeSharePointUsers;
        }

        /// <summary>
        /// Recreates the list first in case setEvents was given null, so adding never fails on a
        /// missing list; duplicate events are not filtered.
        /// </summary>
        public void addEvent(WFEvent wfEvent)
        {
            if (_wfEvents == null)
            {
                _wfEvents = new ArrayList();
            }
            _wfEvents.Add(wfEvent);
        }

        /// <summary>
        /// Opens the shared connection once, and calling it again while a connection is held does
        /// nothing, so repeated calls reuse the same connection. Any failure is logged and rethrown
        /// wrapped in a WFException, and the Exiting trace is then not written.
        /// </summary>
        public void openConnection()
        {
            trace_logger.Entering();
            try
            {
                if (_conn == null)
                {
                    _conn = null;
                    // An empty string counts the same as null here: both select the default
                    // database on the local server with integrated security and a 30-second
                    // connect timeout.
                    if ((getSqlConnection() == null) || (getSqlConnection().Length == 0))
                    {
                        string sDBName = "zentevex";
                        string sServerName = "localhost\\sharepoint";
                        _conn = new SqlConnection("Persist Security Info=False;Integrated Security=SSPI;database=" +
                                                sDBName + ";server=" + sServerName + ";Connect Timeout=30");
                    }
                    else
                    {
                        // Connection string errors raised here by SqlConnection also reach the
                        // outer catch and come back as a WFException.
                        _conn = new SqlConnection(getSqlConnection());
                    }
                    // If Open fails, the unopened connection is disposed and _conn is set back to
                    // null before rethrowing, so the next openConnection call retries instead of
                    // reusing a broken object.
                    try
                    {
                        _conn.Open();
                    }
                    catch
                    {
                        _conn.Dispose();
                        _conn = null;
                        throw;
                    }

                    // A new connection cannot carry an earlier transaction, so any stale one is
                    // dropped; beginTransaction must be called to start a new one.
                    _trans = null;
                }
                trace_logger.Exiting();

            }
            catch (Exception ex)
            {
                // Covers failures from building and from opening the connection; the inner
                // exception is kept on the WFException for the caller.
                logger.Error("Exception thrown: {0}", ex.ToString());
                throw new WFException("WF - Open SQL Connection",ex);
            }
        }

        /// <summary>
        /// Starts a transaction only when a connection is held; with no connection it silently does
        /// nothing and leaves _trans unchanged. SqlConnection does not allow a second transaction
        /// while one is open, so calling this twice without a commit or rollback throws.
        /// </summary>
        public void beginTransaction()
        {
            if (_conn != null)
            {
                _trans = _conn.BeginTransaction();
            }
        }

        /// <summary>
        /// Does nothing when no transaction is open, so calling it twice is harmless. _trans is
        /// cleared only after Commit succeeds; if Commit throws, the transaction stays set and can
        /// still be rolled back.
        /// </summary>
        public void commitTransaction()
        {
            if (_trans != null)
            {
                _trans.Commit();
                _trans = null;
            }
        }

        /// <summary>
        /// Follows the same pattern as commitTransaction: with no transaction it does nothing, and
        /// _trans is cleared only after Rollback returns.
        /// </summary>
        public void rollBackTransaction()
        {
            if (_trans != null)
            {
                _trans.Rollback();
                _trans = null;
            }
        }

        /// <summary>
        /// Closing does not commit: SqlConnection.Close rolls back any pending transaction, so work
        /// not committed before this call is lost. _trans is cleared along with _conn so
        /// getTransaction never hands out a transaction from a closed connection. With no
        /// connection, it only writes the trace entries.
        /// </summary>
        public void closeConnection()
        {
            trace_logger.Entering();
            if (_conn != null)
            {
                trace_logger.Info("About to close connection.");
                _conn.Close();
                _conn = null;
                _trans = null;
            }
            trace_logger.Exiting();
        }
    }
}
