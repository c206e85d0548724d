using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;

namespace ZenteVex.SVCore
{
    /// <summary>
    /// This is the main Tracing.SQL class.  This has numerous static methods that allow
    /// the SVLogger object to pass in various information based on information from
    /// calls to SVLog methods.  This class will then determine whether or not to output
    /// that logging.
    /// 
    /// This class keeps a lightweight static call stack.  Each line that is added is
    /// prefixed with the ID of the thread that added it, so the lines of identical
    /// threads that are blended together in the stack can be separated again by
    /// thread ID when the trace is output.
    /// </summary>
    public static class SVLogManager
    {
        /// <summary>
        /// Static stack that the Tracing.SQL framework uses.  Note that this is a
        /// stack of StringBuilder objects.  This is a faster way of pushing and popping
        /// off of a stack rather than using String concatenations.
        /// </summary>
        private static Stack<StringBuilder> stack = new Stack<StringBuilder>();

        /// <summary>
        /// The current StringBuilder object that is being added to as the system
        /// goes through the stack logging.
        /// </summary>
        private static StringBuilder block = new StringBuilder();

        /// <summary>
        /// Initial static variable for deciding whether or not the logger is used.
        /// None for no logging, Trace for basic Tracing.SQL only, and Info for
        /// other logging being enabled on an SVLogger object.
        /// </summary>
        private static int theLevel = -1;

        /// <summary>
        /// The specific timeout value of when to reset the static stack that
        /// Trace.SQL uses to track the call stack.  This is necessary as Trace.SQL
        /// uses Entering and Existing messages to track the call stack, and it's
        /// possible for early errors to leave the call stack out of sync.
        /// </summary>
        private static DateTime lastUpdate;

        /// <summary>
        /// This stays empty if SVTracePath is not configured. Path.Combine then yields a bare file
        /// name, which resolves against the process's current directory.
        /// </summary>
        private static String strSVTraceDirectory = String.Empty;

        /// <summary>
        /// Loggers are cached per type name. The trace level read on the first uncached call
        /// applies to every logger created afterwards. This Hashtable is written here under a
        /// lock.
        /// </summary>
        public static SVLogger GetLogger(String theType)
        {
            // Setting lastUpdate here also refreshes the four-second staleness window that Consume
            // checks on Entering.
            lastUpdate = DateTime.Now;

            lock (loggersLock)
            {
            if (loggers == null)
                loggers = new Hashtable();

            if (loggers.ContainsKey(theType))
                return (SVLogger)loggers[theType];

            // The level is read only once. If the setting is missing or not a number, the catch
            // leaves the level at -1, so the read is retried on the next new type and tracing
            // stays off.
            if (theLevel < 0)
            {
                try
                {
                    // Convert.ToInt32 of a null setting returns 0, so a missing key fixes the
                    // level at 0, meaning tracing off.
                    theLevel = Convert.ToInt32(ConfigurationManager.AppSettings["SVTraceLevel"]);
                    strSVTraceDirectory = ConfigurationManager.AppSettings["SVTracePath"] ?? String.Empty;
                }
                catch { }
            }

            SVLogger logger = new SVLogger(theType, theLevel);
            loggers.Add(theType, logger);

            return logger;
            }
        }

        /// <summary>
        /// Replaces both the stack and the current block. Locks taken on the old stack object no
        /// longer exclude callers that lock the new one.
        /// </summary>
        private static void ResetStack()
        {
            stack = new Stack<StringBuilder>();
            block = new StringBuilder();
        }
        
        private static Hashtable loggers;

        private static readonly object loggersLock = new object();

        public static void Consume(String className, String message)
        {
            // Most likely to happen when it's not running from an HttpHandler where
            // nothing gets sent in the Info calls.
            if (message == null)
                return;

            if (message.Equals(ENTERING))
            {
                lock (stack)
                {
                    // The stack is discarded either when nesting exceeds 100 or when more than
                    // four seconds pass between updates. This bounds growth left by Entering calls
                    // with no matching Exiting.
                    if (stack.Count > 100)
                        ResetStack();
                    else
                    if (lastUpdate.AddSeconds(4).CompareTo(DateTime.Now) < 0)
                        ResetStack();

                    lastUpdate = DateTime.Now;

                    stack.Push(block);
                    block = new StringBuilder();
                    block.Append(Thread.CurrentThread.ManagedThreadId.ToString());
                    block.Append(":");
                    block.Append("<b>");
                    block.Append(className);

                    // A frame skip of 2 moves past Consume and the SVLogger method, so the frame
                    // shown is the method that called Entering. `new` never returns null, but
                    // GetMethod can fail if the stack is shallower.
                    StackFrame f = new StackFrame(2);
                    if (null != f)
                    {
                        String methodName = f.GetMethod().Name;
                        block.Append(".");
                        block.Append(methodName);
                    }
                    block.AppendLine("</b>");
                }
            }
            else
        if (message.Equals(EXITING))
            {
                lock (stack)
                {
                    // An Exiting with no pending Entering is ignored rather than failing on an
                    // empty stack.
                    if (stack.Count > 0)
                        block = stack.Pop();
                }
            }
            else
            {
                lock (stack)
                {
                    // Once the current block passes 1 MiB of characters, everything is discarded
                    // before appending.
                    if (block.Length > 1024*1024)
                        ResetStack();

                    // Messages over 2048 characters are cut to their first 512 characters plus
                    // "...", so a 3000-character message keeps 515.
                    if (message.Length > 2048)
                        message = message.Substring(0, 512) + "...";

                    // Angle brackets are swapped and newlines turned into "|" because the dump is
                    // HTML-like and split into lines on '\n'. A raw newline would produce a line
                    // without the thread prefix, which is then dropped.
                    message = message.Replace("<", "[");
                    message = message.Replace(">", "]");
                    message = message.Replace("\r", "");
                    message = message.Replace("\n", "|");

                    block.Append(Thread.CurrentThread.ManagedThreadId.ToString());
                    block.Append(":");
                    block.AppendLine(message);
                }
            }

        }
        /// <summary>
        /// Reads the shared stack without taking the lock. Only lines prefixed with the calling
        /// thread's ID are kept, and each non-empty nesting level adds one leading dot.
        /// </summary>
        public static string Trace()
        {
            string myID = Thread.CurrentThread.ManagedThreadId.ToString();
            int depth = 0;

            StringBuilder tempBlock = new StringBuilder();
            // Stack.ToArray returns the top first, so walking it backwards emits the outermost
            // block first.
            StringBuilder[] stackBlocks = stack.ToArray();

            for (int i = stackBlocks.Length - 1; i >= 0; i--)
            {
                StringBuilder stackBlock = stackBlocks[i];
                if (stackBlock.Length > 0)
                {
                    string indentedBlock = IndentedBlock(myID, depth, stackBlock.ToString());
                    if (indentedBlock.Length > 0)
                    {
                        tempBlock.Append(indentedBlock);
                        depth++;
                    }
                }
            }

            if (block.Length > 0)
            {
                tempBlock.Append(IndentedBlock(myID, depth, block.ToString()));
            }

            return tempBlock.ToString();
        }
        private static string IndentedBlock(string ThreadID, int Depth, string Block)
        {
            StringBuilder IndentBuilder = new StringBuilder();
            for (int i = 0; i < Depth; i++)
                IndentBuilder.Append(".");
            String IndentMe = IndentBuilder.ToString();

            StringBuilder nb = new StringBuilder();
            foreach (string s in Block.Split('\n'))
            {
                String myLine = s.Trim();

                // The prefix check includes ':' so thread 1 does not match lines from thread 12.
                // Substring keeps the ':', giving ":message<br/>".
                if (myLine.Length > 0 && myLine.StartsWith(ThreadID + ":"))
                {
                    nb.Append(IndentMe);
                    nb.Append(myLine.Substring(ThreadID.Length));
                    nb.AppendLine("<br/>");
                }
            }
            return nb.ToString();
        }

        public static void Dump()
        {
            // Nothing is written when no Entering is pending, even if the current block holds
            // lines. Every dump overwrites the same svstack.Log file.
            if (stack.Count > 0)
            {
                try
                {
                    String logFile = Path.Combine(strSVTraceDirectory, @"svstack.Log");
                    File.WriteAllText(logFile, Trace());
                }
                catch { }

                ResetStack();
            }
        }
        private const string ENTERING = "Entering";
        private const string EXITING = "Exiting";

    }
}
