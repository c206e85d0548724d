using System;
using NLog;
using System.Diagnostics;

namespace ZenteVex.SVCore
{
    /// <summary>
    /// This is an object that wraps the NLog Logger.  It adds methods that will output
    /// information to the SVLogManager for SCTS Trace.SQL processing.  The Trace.SQL
    /// utility provides a server based logging utility that can be controlled through
    /// the ZenteVextrace.html file.
    /// </summary>
    public class SVLogger
    {
        /// <summary>
        /// Constructor that sets the NLog Logger object as well as setting private
        /// instance level variables that indicate whether a particluar logging level is
        /// currently enabled or not.  When checking to see if a particular logging is
        /// enabled, note that it can be enabled by either the NLog framework or the
        /// SVLogManager (also known as Trace.SQL).
        /// </summary>
        /// <param name="theType">This is a string that is passed in to retrieve the
        /// NLog Logger and is also used at the logging files.  The system passes in
        /// the type of object that is doing the logging.</param>
        /// <param name="theLevel">This is an int that indicates the trace level of
        /// SVLogManager (Trace.SQL).  This corresponds to what is in
        /// ZenteVextrace.html file.</param>
        public SVLogger(string theType, int theLevel)
        {
            // The name is looked up in NLog unchanged, so the "Trace." prefix stays part of the
            // NLog logger name even though it is stripped from className.
            logger = LogManager.GetLogger(theType);

            // Only the first "Trace." occurrence matters in practice, but Replace removes every
            // one; "Trace.Orders" becomes "Orders" for the Trace.SQL block header.
            className = theType.Replace("Trace.", "");

            // Any configured level of 1 or more turns Trace.SQL on for this logger. The value is
            // captured once, so later changes to the level do not reach loggers already built.
            traceEnabled = (theLevel > 0);
            // A trace level of 1 or more forces this flag on even when NLog itself has Info
            // disabled, so IsInfoEnabled can be true while nothing reaches the NLog file.
            infoEnabled = traceEnabled || logger.IsInfoEnabled;
            // Level 2 or more forces warn and debug on regardless of NLog; level 1 alone does not.
            warnEnabled = theLevel > 1 || logger.IsWarnEnabled;
            debugEnabled = theLevel > 1 || logger.IsDebugEnabled;
            // Error is never forced by the trace level; only NLog decides it.
            errorEnabled = logger.IsErrorEnabled;
        }
        /// <summary>
        /// This is the type that is passed into SVLogManager.GetLogger(string className).
        /// This corresponds to the call from a particular class's constructor.
        /// </summary>
        public string ClassName
        {
            get { return className; }
        }
        #region Other Logger Properties
        /// <summary>
        /// Indicates whether informational messages are enabled.
        /// </summary>
        public bool IsInfoEnabled
        {
            get { return infoEnabled; }
        }
        /// <summary>
        /// Indicates whether warn messages are enabled.
        /// </summary>
        public bool IsWarnEnabled
        {
            get { return warnEnabled; }
        }
        /// <summary>
        /// Indicates whether debug messages are enabled.
        /// </summary>
        public bool IsDebugEnabled
        {
            get { return debugEnabled; }
        }
        /// <summary>
        /// Indicates whether error messages are enabled.
        /// </summary>
        public bool IsErrorEnabled
        {
            get { return errorEnabled; }
        }
        #endregion

        /// <summary>
        /// This will output the /SCTS/Logs/ZenteVex_SVLogger.Log file when such an
        /// Entering message is called at the Info logging level in NLog.  This is
        /// usually the entering of a method.  The file contains a timestamp so you
        /// can track performance.  The after an Entering must come a matching
        /// Exiting.
        /// 
        /// This method will also pass a Entering message to the internal trace
        /// manager, SCTS Trace.SQL.
        /// </summary>
        public void Entering()
        {
            // The NLog test is made on the live logger rather than the cached flag, so NLog output
            // follows NLog configuration only, not the trace level.
            if (logger.IsInfoEnabled)
            {
                LogEventInfo logEvent =
                    new LogEventInfo(LogLevel.Info, logger.Name, ENTERING);
                // Passing typeof(SVLogger) as the wrapper type lets NLog skip this class when it
                // resolves the caller's call site.
                logger.Log(typeof(SVLogger), logEvent);
            }

            // The literal ENTERING must reach Consume unchanged, because SVLogManager matches on
            // that exact text to push a new call-stack block.
            if (traceEnabled)
                SVLogManager.Consume(className, ENTERING);
        }
        /// <summary>
        /// This will output the /SCTS/Logs/ZenteVex_SVLogger.Log file when such an
        /// Exiting message is called at the Info logging level in NLog.  This is
        /// usually the exiting of a method.  The file contains a timestamp so you
        /// can track performance.
        /// 
        /// This method will also pass a Exiting message to the internal trace
        /// manager, SCTS Trace.SQL.
        /// </summary>
        public void Exiting()
        {
            if (logger.IsInfoEnabled)
            {
                LogEventInfo logEvent =
                    new LogEventInfo(LogLevel.Info, logger.Name, EXITING);
                logger.Log(typeof(SVLogger), logEvent);
            }

            // EXITING pops the current block in SVLogManager, so every Entering needs a matching
            // Exiting or the trace stack drifts.
            if (traceEnabled)
                SVLogManager.Consume(className, EXITING);
        }

        /// <summary>
        /// This will output the /SCTS/Logs/ZenteVex_SVLogger.Log file when this message
        /// is called at the Info logging level in NLog.  This message is the message
        /// to log without any string arguments.  The file contains a timestamp so you
        /// can track performance.
        /// 
        /// This method will add the message to the SCTS trace manager, SCTS Trace.SQL
        /// only if SCTS Trace.SQL is enabled.
        /// </summary>
        /// <param name="message">The message to include in the log file.</param>
        public void Info(string message)
        {
            if (logger.IsInfoEnabled)
            {
                LogEventInfo logEvent =
                    new LogEventInfo(LogLevel.Info, logger.Name, message);
                logger.Log(typeof(SVLogger), logEvent);
            }

            // A caller passing the text "Entering" or "Exiting" here is treated by SVLogManager as
            // a stack push or pop, not as a message.
            if (traceEnabled)
                SVLogManager.Consume(className, message);
        }
        /// <summary>
        /// This will output the /SCTS/Logs/ZenteVex_SVLogger.Log file when this message
        /// is called at the Info logging level in NLog.  This message is the message
        /// with string arguments.  The format of this message works much like the
        /// String.Format(string formatMessage, params args) method.  Each time the
        /// NLog logger is called, there is a small performance penalty so there
        /// are times when you should only call this method if IsInfoEnabled returns
        /// true rather than calling this method blindly.
        /// 
        /// This method will add the message to the SCTS trace manager, SCTS Trace.SQL
        /// only if SCTS Trace.SQL is enabled.  Note that the Trace.SQL performance
        /// penality is a little bit more than the performance penality for the NLog
        /// logger as it will create the message string to be output to the Trace.SQL.
        /// </summary>
        /// <param name="message">The message to include in the log file.</param>
        public void Info(string message, params object[] args)
        {
            // NLog formats lazily from message and args, so no string is built when Info is off in
            // NLog.
            if (logger.IsInfoEnabled)
            {
                LogEventInfo logEvent =
                    new LogEventInfo(LogLevel.Info, logger.Name, null, message, args);
                logger.Log(typeof(SVLogger), logEvent);
            }

            // At trace level 2 or more the formatted text is traced; at level 1 only the raw
            // format string with its placeholders is traced. String.Format throws on a malformed
            // format string or too few args, before the trace is written.
            if (traceEnabled && debugEnabled)
                SVLogManager.Consume(className, String.Format(message, args));
            else
            if (traceEnabled)
                SVLogManager.Consume(className, message);
        }

        /// <summary>
        /// This will output the /SCTS/Logs/ZenteVex_SVLogger.Log file when this message
        /// is called at the Debug logging level in NLog.  This message is the message
        /// to log without any string arguments.  The file contains a timestamp so you
        /// can track performance.  Note that sometimes performance can be so critical
        /// during debugging that the Debug method does not have parameters as this
        /// could add a penalty.
        /// 
        /// This method will add the message to the SCTS trace manager, SCTS Trace.SQL
        /// only if SCTS Trace.SQL is enabled.
        /// </summary>
        /// <param name="message">The message to include in the log file.</param>
        public void Debug(string message)
        {
            // Uses NLog's own debug flag, not debugEnabled, so level 2 from Trace.SQL does not
            // send debug lines to the NLog file.
            if (logger.IsDebugEnabled)
            {
                LogEventInfo logEvent =
                    new LogEventInfo(LogLevel.Debug, logger.Name, message);
                logger.Log(typeof(SVLogger), logEvent);
            }

            // Traced at level 1 even though IsDebugEnabled may be false at that level.
            if (traceEnabled)
                SVLogManager.Consume(className, message);
        }
        /// <summary>
        /// This will output the /SCTS/Logs/ZenteVex_SVLogger.Log file when this message
        /// is called at the Debug logging level in NLog.  This message is the message
        /// with string arguments.  The format of this message works much like the
        /// String.Format(string formatMessage, params args) method.  Sometimes
        /// performance can be so critical during debugging that the Debug methods
        /// check to see if Debug logging is enabled in the HTTP.Logging appSetting
        /// value.  This minimizes the impact of logging from an application's
        /// performance. In general, for debugging messages, use the Debug(string
        /// message) method.  In the cases where you really want to log a string
        /// message with parameters, it is best to make sure that debugging is enabled
        /// by checking IsDebugEnabled.  The performance penalty is hardly worth it
        /// should this particularl log message not get logged. Lastly, the Trace.SQL
        /// values always include debug information as it's assumed that when you
        /// request Trace.SQL that you also need to log debug information.
        /// 
        /// This method will add the message to the SCTS trace manager, SCTS Trace.SQL
        /// only if SCTS Trace.SQL is enabled.  Note that the Trace.SQL performance
        /// penality is a little bit more than the performance penality for the NLog
        /// logger as it will create the message string to be output to the Trace.SQL.
        /// </summary>
        /// <param name="message">The message to include in the log file.</param>
        public void Debug(string message, params object[] args)
        {
            if (logger.IsDebugEnabled)
            {
                LogEventInfo logEvent =
                    new LogEventInfo(LogLevel.Debug, logger.Name, null, message, args);
                logger.Log(typeof(SVLogger), logEvent);
            }

            // Same split as Info with arguments: level 2 or more traces the formatted text, level
            // 1 the unformatted template.
            if (traceEnabled && debugEnabled)
                SVLogManager.Consume(className, String.Format(message, args));
            else
            if (traceEnabled)
                SVLogManager.Consume(className, message);
        }

        /// <summary>
        /// This will output the /SCTS/Logs/ZenteVex_SVLogger.Log file when this message
        /// is called at the Warn logging level in NLog.  This message is the message
        /// to log without any string arguments.  The file contains a timestamp so you
        /// can track performance.
        /// 
        /// This method will add the message to the SCTS trace manager, SCTS Trace.SQL
        /// only if SCTS Trace.SQL is enabled.
        /// </summary>
        /// <param name="message">The message to include in the log file.</param>
        public void Warn(string message)
        {
            if (logger.IsWarnEnabled)
            {
                LogEventInfo logEvent =
                    new LogEventInfo(LogLevel.Warn, logger.Name, message);
                logger.Log(typeof(SVLogger), logEvent);
            }

            if (traceEnabled)
                SVLogManager.Consume(className, message);
        }
        /// <summary>
        /// This will output the /SCTS/Logs/ZenteVex_SVLogger.Log file when this message
        /// is called at the Warn logging level in NLog.  This message is the message
        /// with string arguments.  The format of this message works much like the
        /// String.Format(string formatMessage, params args) method.  Sometimes
        /// performance can be so critical during debugging that the Debug methods
        /// check to see if Debug logging is enabled in the HTTP.Logging appSetting
        /// value.  This minimizes the impact of logging from an application's
        /// performance. In general, for debugging messages, use the Debug(string
        /// message) method.  In the cases where you really want to log a string
        /// message with parameters, it is best to make sure that debugging is enabled
        /// by checking IsDebugEnabled.  The performance penalty is hardly worth it
        /// should this particularl log message not get logged. Lastly, the Trace.SQL
        /// values always include debug information as it's assumed that when you
        /// request Trace.SQL that you also need to log debug information.
        /// 
        /// This method will add the message to the SCTS trace manager, SCTS Trace.SQL
        /// only if SCTS Trace.SQL is enabled.  Note that the Trace.SQL performance
        /// penality is a little bit more than the performance penality for the NLog
        /// logger as it will create the message string to be output to the Trace.SQL.
        /// </summary>
        /// <param name="message">The message to include in the log file.</param>
        public void Warn(string message, params object[] args)
        {
            if (logger.IsWarnEnabled)
            {
                LogEventInfo logEvent =
                    new LogEventInfo(LogLevel.Warn, logger.Name, null, message, args);
                logger.Log(typeof(SVLogger), logEvent);
            }
            // Unlike the other formatted overloads, this one formats at any trace level of 1 or
            // more, so a malformed format string throws here whenever tracing is on.
            if (traceEnabled)
                SVLogManager.Consume(className, String.Format(message, args));
        }

        /// <summary>
        /// This will output the /SCTS/Logs/ZenteVex_SVLogger.Log file when this message
        /// is called at the Warn logging level in NLog.  This message is the message
        /// with string arguments.  In addition to the basic String.Format(string 
        /// formatMessage, params args), this WarnException allows the user of the
        /// method to also pass in an Exception object that was caught so as to also
        /// trace that in the log.
        /// 
        /// This method will add the message as well as the output of the Exception object
        /// to the SCTS trace manager, SCTS Trace.SQL only if SCTS Trace.SQL is enabled.
        /// </summary>
        /// <param name="message">The message to include in the log file.</param>
        /// <param name="ex">Exception object that was caught and should be traced
        /// in the log.</param>
        public void WarnException(string message, Exception ex)
        {
            if (logger.IsWarnEnabled)
            {
                LogEventInfo logEvent =
                    new LogEventInfo(LogLevel.Warn, logger.Name, null, message, null, ex);
                logger.Log(typeof(SVLogger), logEvent);
            }

            // ex.ToString() is called only when tracing is on, so a null ex fails only in that
            // case.
            if (traceEnabled)
                SVLogManager.Consume(className, message + " : " + ex.ToString());
        }

        /// <summary>
        /// This will output the /SCTS/Logs/ZenteVex_SVLogger.Log file when this message
        /// is called at the Error logging level in NLog.  This message is the message
        /// to log without any string arguments.  The file contains a timestamp so you
        /// can track performance.  In addition, the Error log level not only outputs
        /// the message, but also forces a dump of what is in the Trace.SQL call stack
        /// so you can easily track where the error occurred starting with the Client as
        /// well as how far it got if it came from another called service (such as the
        /// caching service).
        /// 
        /// This method will add the message to the SCTS trace manager, SCTS Trace.SQL
        /// only if SCTS Trace.SQL is enabled.
        /// </summary>
        /// <param name="message">The message to include in the log file.</param>
        public void Error(string message)
        {
            if (logger.IsErrorEnabled)
            {
                LogEventInfo logEvent =
                    new LogEventInfo(LogLevel.Error, logger.Name, message);
                logger.Log(typeof(SVLogger), logEvent);
            }

            // The message is consumed before Dump so the error line itself is included in the
            // written trace.
            if (traceEnabled)
            {
                SVLogManager.Consume(className, message);
                // Dump writes the trace and then clears the whole shared stack, including blocks
                // of other threads still inside their methods.
                SVLogManager.Dump();
            }
        }
        /// <summary>
        /// This will output the /SCTS/Logs/ZenteVex_SVLogger.Log file when this message
        /// is called at the Error logging level in NLog.  This message is the message
        /// with string arguments.  The format of this message works much like the
        /// String.Format(string formatMessage, params args) method.  Sometimes
        /// performance can be so critical during debugging that the Debug methods
        /// check to see if Debug logging is enabled in the HTTP.Logging appSetting
        /// value.  This minimizes the impact of logging from an application's
        /// performance. In general, for debugging messages, use the Debug(string
        /// message) method.  In the cases where you really want to log a string
        /// message with parameters, it is best to make sure that debugging is enabled
        /// by checking IsDebugEnabled.  The performance penalty is hardly worth it
        /// should this particularl log message not get logged. Lastly, the Trace.SQL
        /// values always include debug information as it's assumed that when you
        /// request Trace.SQL that you also need to log debug information.  Lastly, in
        /// addition to logging, Error logging level not only outputs the message, but
        /// also forces a dump of what is in the Trace.SQL call stack so you can easily
        /// track where the error occurred starting with the Client as well as how far it
        /// got if it came from another called service (such as the caching service).
        /// 
        /// This method will add the message to the SCTS trace manager, SCTS Trace.SQL
        /// only if SCTS Trace.SQL is enabled.  Note that the Trace.SQL performance
        /// penality is a little bit more than the performance penality for the NLog
        /// logger as it will create the message string to be output to the Trace.SQL.
        /// </summary>
        /// <param name="message">The message to include in the log file.</param>
        public void Error(string message, params object[] args)
        {
            if (logger.IsErrorEnabled)
            {
                LogEventInfo logEvent =
                    new LogEventInfo(LogLevel.Error, logger.Name, null, message, args);
                logger.Log(typeof(SVLogger), logEvent);
            }

            if (traceEnabled)
            {
                SVLogManager.Consume(className, String.Format(message, args));
                // The format is applied before the dump. A format exception here means the stack
                // is not dumped or reset.
                SVLogManager.Dump();
            }
        }

        /// <summary>
        /// Sets the NLog mapped diagnostics context values (login name, e-mail,
        /// name and IP address) of the current user so that they can be included
        /// in the log output.
        /// </summary>
        public static void SetupLoggerMDC(string LoginName,
            string Email, string Name, string UserHostAddress)
        {
            // MDC values are per thread, so this must be called on the thread that later logs the
            // request.
            NLog.MDC.Set("loginname", LoginName);
            NLog.MDC.Set("email", Email);
            NLog.MDC.Set("name", Name);
            NLog.MDC.Set("ip", UserHostAddress);
        }

        /// <summary>
        /// Indwellen NLOG Logger object.  This will be instantiated per instance of
        /// SVLogger object.
        /// </summary>
        private NLog.Logger logger;

        /// <summary>
        /// The indivdual class name calling new SVLogger.  This corresponds to the
        /// theType value passed in to the GetLogger(string theType) method.
        /// </summary>
        private String className;
        /// <summary>
        /// These strings must stay identical to the constants in SVLogManager, which recognises
        /// push and pop by exact, case-sensitive equality.
        /// </summary>
        private const string ENTERING = "Entering";
        private const string EXITING = "Exiting";
        
        #region Logger Status
        /// <summary>
        /// Indicates whether Trace.SQL informational messages are enabled.
        /// </summary>
        private bool traceEnabled;
        /// <summary>
        /// Indicates whether informational messages are enabled.
        /// </summary>
        private bool infoEnabled;
        /// <summary>
        /// Indicates whether warning messages are enabled.
        /// </summary>
        private bool warnEnabled;
        /// <summary>
        /// Indicates whether debug messages are enabled.
        /// </summary>
        private bool debugEnabled;
        /// <summary>
        /// Indicates whether error messages are enabled.
        /// </summary>
        private bool errorEnabled;
        #endregion
    }
}
