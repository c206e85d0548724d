/*
 * Reads a DataSet from an XML file, and writes a DataSet or a single DataTable to an XML file as
 * indented UTF-16 with its schema included. Every method opens its file through GetFileStream.
 * GetFileStream retries a failed open a configured number of times with a short pause, so a file
 * that is briefly held elsewhere doesn't fail the call at once. The read and write methods are
 * static, and the lock-guarded Instance singleton holds no state of its own.
 */
using System;
using System.Data;
using System.Threading;
using System.IO;
using System.Xml;
using Talberen.Athena.AthenaEngine.AppOptions;
using log4net;

namespace Talberen.Athena.AthenaEngine.Component
{
    public sealed class UnicodedXml
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(UnicodedXml));

        private static UnicodedXml mobjUnicodedXml;
        /// <summary>
        /// Guards the null check and the creation in Instance, so threads that race on first access
        /// still get one shared object.
        /// </summary>
        private static readonly object padlock = new object();
        public static UnicodedXml Instance
        {
            get
            {
                lock (padlock)
                {
                    if (mobjUnicodedXml == null)
                    {
                        mobjUnicodedXml = new UnicodedXml();
                    }
                    return mobjUnicodedXml;
                }
            }
        }

        /// <summary>
        /// No encoding is passed, so the XmlTextReader takes it from the file itself. Closing the
        /// reader also closes the stream it was built on.
        /// </summary>
        public static DataSet ReadUnicodedXml(string pstrFilePath)
        {
            DataSet lobjDataSet = new DataSet();
            FileStream lobjDataStream = GetFileStream(pstrFilePath, FileMode.Open, FileAccess.Read);

            XmlTextReader lobjDataXmlTextReader = new XmlTextReader(lobjDataStream);
            lobjDataSet.ReadXml(lobjDataXmlTextReader);
            lobjDataXmlTextReader.Close();

            return lobjDataSet;
        }

        /// <summary>
        /// The schema is written with the data so ReadUnicodedXml gets back the tables and column
        /// types, not just text. Any failure is logged with its full exception, then rethrown as a
        /// UnicodeException that carries only the message.
        /// </summary>
        public static void WriteUnicodedXml(DataSet pdsData, string pstrFilePath)
        {
            try
            {
                //Open file & streams
                FileStream lobjFileStream = GetFileStream(pstrFilePath, FileMode.Create, FileAccess.Write);

                XmlTextWriter lobjXmlTextWriter = new XmlTextWriter(lobjFileStream, System.Text.Encoding.Unicode);
                lobjXmlTextWriter.Formatting = Formatting.Indented;
                pdsData.WriteXml(lobjXmlTextWriter, XmlWriteMode.WriteSchema);
                lobjFileStream.Close();
            }
            catch (Exception ex)
            {
                log.Error("Error in writing the unicode XML", ex);
                throw new UnicodeException(ex.Message);
            }
        }

        /// <summary>
        /// Writes one table the same way as the DataSet overload. It returns true on success and
        /// never returns false, because failures are logged and rethrown.
        /// </summary>
        public static bool WriteUnicodedXml(DataTable pdtData, string pstrFilePath)
        {
            try
            {
                FileStream lobjTableFileStream = GetFileStream(pstrFilePath, FileMode.Create, FileAccess.Write);
                XmlTextWriter lobjTableWriter = new XmlTextWriter(lobjTableFileStream, System.Text.Encoding.Unicode);
                lobjTableWriter.Formatting = Formatting.Indented;

                pdtData.WriteXml(lobjTableWriter, XmlWriteMode.WriteSchema);
                lobjTableFileStream.Close();
                return true;
            }
            catch (Exception ex)
            {
                log.Error("Error in writing the unicode XML", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Opens the file, retrying after any exception until the attempt count reaches the
        /// FileOpenMaxAttempt option. With a maximum of 3, a file that stays locked is tried three
        /// times, with a 100 ms wait after each of the first two failures, and the third exception
        /// is rethrown. A maximum of 0 or less still makes one attempt.
        /// </summary>
        private static FileStream GetFileStream(string pstrFilePath, FileMode pfileMode, FileAccess pFileAccess)
        {
            FileStream lfileStream = null;

            int lnFileOpenMaxAttempt = ApplicationOptions.Instance.ApplicationDefault.FileOpenMaxAttempt;
            int nTryCount = 0;

            do
            {
                try
                {
                    lfileStream = new FileStream(pstrFilePath, pfileMode, pFileAccess);
                }
                catch
                {
                    nTryCount++;
                    if (nTryCount >= lnFileOpenMaxAttempt)
                    {
                        throw;
                    }
                    else
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                }

                // Reached only when the FileStream constructor succeeded; leaving the loop here
                // returns the open stream.
                break;
            }
            while (nTryCount < lnFileOpenMaxAttempt);

            return lfileStream;
        }
    }

    public class UnicodeException : ApplicationException
    {
        public UnicodeException(string strUserMessage)
            : base(strUserMessage)
        {
        }

        public UnicodeException(string strUserMessage, Exception innerException)
            : base(strUserMessage, innerException)
        {
        }
    }
}
