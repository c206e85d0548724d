#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

#endregion

namespace Talberen.Central.Utilities
{
    /// <summary>
    /// Zip archive helpers
    /// </summary>
	public static class ZipBase
	{
        /// <summary>
        /// Adds a file to a zip archive
        /// </summary>
        /// <param name="targetFileName">zip archive</param>
        /// <param name="sourceFileName">file to add</param>
        public static void ZipDiskFile(string targetFileName, string sourceFileName)
        {
            ZipFile zipFile;
            // An existing archive is opened and extended; otherwise a new one is created.
            if (File.Exists(targetFileName))
            {
                zipFile = new ZipFile(targetFileName);
            }
            else
            {
                zipFile = ZipFile.Create(targetFileName);
            }
            zipFile.BeginUpdate();
            zipFile.Add(sourceFileName);
            // Nothing reaches the archive until CommitUpdate, and Close then releases the file.
            zipFile.CommitUpdate();
            zipFile.Close();
        }

        /// <summary>
        /// Adds files to a zip archive
        /// </summary>
        /// <param name="hstFiles">entry names mapped to local file paths</param>
        /// <param name="targetFileName">zip archive</param>
        public static void ZipDiskFile(Hashtable hstFiles, string targetFileName)
        {
            ZipFile zipFile;
            if (File.Exists(targetFileName))
            {
                zipFile = new ZipFile(targetFileName);
            }
            else
            {
                zipFile = ZipFile.Create(targetFileName);
            }
           
            zipFile.BeginUpdate();
            // Hashtable order is unspecified, so entries are not added in the order the caller
            // filled the table.
            IDictionaryEnumerator filenum = hstFiles.GetEnumerator();
            while (filenum.MoveNext())
            {
                // Every mapped path must exist on disk. The first missing one throws before
                // CommitUpdate, so none of this call's additions are committed.
                if (File.Exists(filenum.Value.ToString()))
                {
                    // An entry whose key ends in the file name XML.Xml, in any letter case and
                    // under any folder, keeps that plain name and drops its folder.
                    if (Path.GetFileName(filenum.Key.ToString()).Equals("XML.Xml", StringComparison.InvariantCultureIgnoreCase))
                    {
                        zipFile.Add(filenum.Value.ToString(), Path.GetFileName(filenum.Key.ToString()));
                    }
                    else
                    {
                        // Every other entry is stored under the Base64 of the UTF-8 bytes of the
                        // whole key, folder part included, so readers must decode entry names.
                        // Example: key "a.xls" becomes entry "YS54bHM=".
                        zipFile.Add(filenum.Value.ToString(), CommonFunctions.Base64Encode(filenum.Key.ToString()));
                    }
                }
                else
                {
                    throw new Exception("File Not Found for zip :" + filenum.Value.ToString());
                }
            }
            zipFile.CommitUpdate();
            zipFile.Close();
        }

        /// <summary>
        /// Adds files to a zip archive
        /// </summary>
        /// <param name="arrFiles">local file paths</param>
        /// <param name="targetFileName">zip archive</param>
        public static void ZipDiskFile(string[] arrFiles, string targetFileName)
        {
            ZipFile zipFile;
            if (File.Exists(targetFileName))
            {
                zipFile = new ZipFile(targetFileName);
            }
            else
            {
                zipFile = ZipFile.Create(targetFileName);
            }
            zipFile.BeginUpdate();
            foreach (string filePath in arrFiles)
            {
                // The library derives each entry name from its path. An empty array commits no new
                // entries.
                zipFile.Add(filePath.ToString());
            }
            zipFile.CommitUpdate();
            zipFile.Close();
        }

        /// <summary>
        /// Extracts the files of a zip archive, each under its entry's file name
        /// </summary>
        /// <param name="targetFile">output folder</param>
        /// <param name="sourceFileName">zip archive</param>
        public static List<string>  UnzipDiskFile(string targetFile, string sourceFileName)
        {
            List<string> lstFileName = new List<string>();
            ZipFile zipFile = new ZipFile(sourceFileName);
            foreach (ZipEntry item in zipFile)
            {
                // Directory entries and entries the library cannot decompress are skipped.
                if (item.IsFile && item.CanDecompress)
                {
                    Stream zipFileStream = zipFile.GetInputStream(item);
                    FileStream streamWriter = new FileStream(Path.Combine(targetFile, Path.GetFileName(item.Name)), FileMode.Create);
                    // The streams stay open here because both are closed right after the copy.
                    CopyStream(zipFileStream, streamWriter, false);
                    lstFileName.Add(streamWriter.Name);
                    streamWriter.Close();
                    zipFileStream.Close();
                }
            }
            zipFile.Close();
            return lstFileName;
        }
        /// <summary>
        /// Check the given zip file is valid or not
        /// </summary>
        /// <param name="pstrZipFilePath">Path of the zip file</param>
        /// <returns>return true for valid zip else return false</returns>
        public static bool CheckZipFile(string pstrZipFilePath)
        {
            bool blnReturn = true;
            try
            {
                ZipFile objZipFile = new ZipFile(pstrZipFilePath);
                // TestArchive(true) reads and checks the data of every entry, not only the
                // headers. A failed test returns false.
                blnReturn = objZipFile.TestArchive(true);
                objZipFile.Close();
            }
            catch (Exception objEx)
            {
                blnReturn = false;
                // A file that cannot be opened as a zip throws BubbleUiException rather than
                // returning false.
                throw new BubbleUiException("Invalid zip file, " + objEx.Message, objEx);
            }
            return blnReturn;
        }

        /// <summary>
        /// Copies a stream
        /// </summary>
        /// <param name="pstreamSource">source stream</param>
        /// <param name="pstreamTarget">target stream</param>
        /// <param name="blnCloseStreams">whether to close the streams</param>
        /// <returns>number of bytes copied</returns>
        public static long CopyStream(Stream pstreamSource, Stream pstreamTarget, bool blnCloseStreams)
        {
            long iReturn = 0;
            byte[] _Buffer = new byte[1024];
            int iSize = _Buffer.Length;
            while (true)
            {
                iSize = pstreamSource.Read(_Buffer, 0, iSize);
                // A read of zero bytes marks the end of the source stream.
                if (iSize == 0)
                    break;
                pstreamTarget.Write(_Buffer, 0, iSize);
                iReturn += iSize;
            }
            // The target is flushed even when the streams stay open, so the caller sees all
            // written data.
            pstreamTarget.Flush();
            if (blnCloseStreams)
            {
                pstreamSource.Close();
                pstreamTarget.Close();
            }
            return iReturn;
        }
    }
}
