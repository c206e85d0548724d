using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Threading;
using System.Reflection;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Page
{
    /***
     * This class encapsulates the logic of flushing the content of the reponse to the client
     * at regular intervals. This take the output and flushes the content to the client once each
     * 60 seconds. For more details on this, visit http://msdn.microsoft.com/en-us/magazine/cc163644.aspx
     * */
    public class HttpFlushControllerImpl : IDisposable
    {
        /// <summary>
        /// Read by the timer thread and written by StopPinging without the lock, so a flush already
        /// past the check can still run once after stopping.
        /// </summary>
        private bool isDisposed;
        /// <summary>
        /// Captured in the constructor because HttpContext.Current is null on timer threads.
        /// </summary>
        private HttpResponse theResponseObject;
        private object _lockObject;
        private Timer theTimer;

        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private int parentThreadID;

        /// <summary>
        /// HttpResponseFlushController constructor!
        /// </summary>
        public HttpFlushControllerImpl()
        {
            trace_logger.Entering();
            // Must be built on the request thread; elsewhere HttpContext.Current is null and this
            // throws.
            theResponseObject = HttpContext.Current.Response;
            parentThreadID = Thread.CurrentThread.ManagedThreadId;
            _lockObject = new object();
            trace_logger.Exiting();

        }//End of HttpResponseFlushController constructor!

        /// <summary>
        /// This method starts the flushing of content to the client at regular intervals of time by
        /// invoking the timer at desired intervals.
        /// </summary>
        public void StartPinging()
        {
            trace_logger.Entering();

            logger.Debug("About to create a TimerCallback object with SendPingToIIS as the Delegate to be called.");
            TimerCallback theTimerCallBackMethod = new TimerCallback(SendPing);
            logger.Debug("Created a TimerCallback object with SendPingToIIS as the Delegate to be called. About to instatiate Timer object.");
            // Due time 0 makes the first empty flush fire at once, then every 60000 ms (one
            // minute) on a thread-pool thread.
            theTimer = new Timer(theTimerCallBackMethod, null, 0, 60000);
            logger.Info("Created Timer thread object with 60000 milliseconds time period.");//
            logger.Debug("Instantiated Timer thread object with 60000 milliseconds time period.");//
            // Calling StartPinging twice replaces theTimer without disposing the first one, so the
            // old timer keeps flushing.
            isDisposed = false;
            trace_logger.Exiting();
        }//End of StartPinging() method.

        /// <summary>
        /// This method invoked by the child timer thread with the desired inputs from the client
        /// thread.
        /// </summary>
        /// <param name="state">Unused timer state.</param>
        private void SendPing(object state)
        {
            trace_logger.Entering();
            logger.Debug("About to call FlushResponse() for the Parent Thread ID: {0}.", parentThreadID);//
            // Writing an empty string still lets Flush push headers and buffered output, which
            // keeps the connection alive.
            FlushResponse(string.Empty);
            logger.Debug("Called FlushResponse() for the Parent Thread ID: {0}.", parentThreadID);//
            trace_logger.Exiting();
        }//End of SendPing().

        /// <summary>
        /// This method checks if the client object is disposed or not, and accordingly 
        /// writes and flushes the data to the client. Writes are serialized with a lock.
        /// </summary>
        public void FlushResponse(string theResponseData)
        {
            trace_logger.Entering();            
            logger.Info("isDisposed: {0}", isDisposed);
            
            if (false == isDisposed)
            {
                logger.Debug("About to get lock object.");
                // Timer callbacks and callers of FlushResponse share one response, so writes and
                // flushes are serialized here.
                lock (_lockObject)//Locking to serialize writes
                {
                    logger.Debug("Got the lock object.");
                    try
                    {
                        logger.Debug("About to call Response Write() for Parent Thread ID: {0}.", parentThreadID);//
                        theResponseObject.Write(theResponseData);
                        logger.Debug("Called Response Write(), About to call Response Flush() for Parent Thread ID: {0}.", parentThreadID);//
                        theResponseObject.Flush();
                        logger.Info("Pushed data to Response stream, and flushed for Parent Thread ID: {0}.", parentThreadID);//
                    }
                    catch (Exception theException)
                    {
                        logger.Error("An error occured while calling Response.Flush(). Error Message: {0}, Stack Trace: {1}.", theException.Message, theException.StackTrace);//
                    }
                }//End of lock() block on _lockObject.
                logger.Info("Released Lock Object.");
            }//End of if(FALSE==isDisposed) block.
            else
            {
                logger.Info("HttpFlushControllerImpl Object is already disposed. So Flush can't be called on this.");
            }
            trace_logger.Exiting();
        }//End of FlushResponse().

        /// <summary>
        /// This method kills the child thread running the Timer object and then diposes
        /// the Timer object.
        /// </summary>
        public void StopPinging()
        {
            trace_logger.Entering();
            logger.Info("isDisposed: {0}.", isDisposed);//

            if (false == isDisposed)
            {
                if (null != theTimer)
                {
                    logger.Debug("Timer object is not null. About to kill the child thread.");//
                    // Stops further callbacks before Dispose; a callback already running may still
                    // complete its flush.
                    theTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    logger.Debug("Killed child thread successfully.");//
                    theTimer.Dispose();
                    theTimer = null;
                    logger.Info("Timer object is disposed, and set to null.");//
                }
                // Set even when no timer was started, so later FlushResponse calls write nothing.
                isDisposed = true;
                logger.Info("isDisposed set to: {0}.", isDisposed);
            }//Enf of if() block
            trace_logger.Exiting();
        }//End of StopPinging() method.

        /// <summary>
        /// Same as StopPinging; safe to call more than once because of the isDisposed check.
        /// </summary>
        public void Dispose()
        {
            trace_logger.Entering();
            StopPinging();
            trace_logger.Exiting();
        }//End of dispose()

    }//End of HttpResponseFlushController class.
}
