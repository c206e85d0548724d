/*
 * Holds a mutable chunk index and start row for writing results in chunks, and defines an
 * exception carrying a user message with an optional inner cause.
 */
using System;
namespace Talberen.Athena.AthenaEngine.QueryResultWriter
{
    public class ChunkWritingSpecs
    {
        private int _currentChunkIndex;
        private int _startRow;
      ///<summary>
      ///Constructor
      ///</summary>
        public ChunkWritingSpecs(int pChunkCount, int pStartRow)
      {
          // The first argument becomes the current chunk index as given, with no range check, so
          // zero or negative values are kept.
          this._currentChunkIndex = pChunkCount;
          this._startRow = pStartRow;
      }
      public int CurrentChunkIndex
      {
         get { return this._currentChunkIndex; }
         set { this._currentChunkIndex = value; }
      }
      public int StartRow
      {
         get { return this._startRow; }
         set { this._startRow = value; }
      }

    }


    public class ResultWriterException : Exception
    {
        public ResultWriterException(string strUserMessage)
            : base(strUserMessage)
        {
            // empty implementation.
        }

        /// <summary>
        /// Keeps the underlying exception as InnerException so its stack trace stays available.
        /// </summary>
        public ResultWriterException(string strUserMessage, Exception innerException)
            : base(strUserMessage, innerException)
        {
            // empty implementation.
        }
    }
}
