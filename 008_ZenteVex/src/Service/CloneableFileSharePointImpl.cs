/*
 * Wraps a SharePoint file as an ICloneableFile, taking a snapshot of its editable list-item field
 * values at construction and reading its bytes on demand.
 */
namespace ZenteVex.Service
{
public class CloneableFileSharePointImpl : ICloneableFile
{
    private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace."+System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private Microsoft.SharePoint.SPFile file;
    private System.Collections.Hashtable properties;

    public CloneableFileSharePointImpl(Microsoft.SharePoint.SPFile theFile)
    {

        trace_logger.Entering();
        logger.Debug("SPFile: {0}", theFile);

        this.file = theFile;

        // Only fields that are not read-only, not from the base type and not hidden are kept,
        // keyed by title; Hashtable.Add throws if two such fields share a title.
        Microsoft.SharePoint.SPList list = file.Item.ParentList;
        System.Collections.Hashtable theHashtable = new System.Collections.Hashtable();
        this.properties = theHashtable;
        foreach (Microsoft.SharePoint.SPField field in list.Fields)
        {
            if (!(field.ReadOnlyField || field.FromBaseType || field.Hidden))
            {
                theHashtable.Add(field.Title, file.Item[field.Title]);
            }
        }
        trace_logger.Exiting();
    }

    public string Name
    {
        get
        {
            trace_logger.Entering();
            trace_logger.Exiting();
            return file.Name;
        }
    }
    /// <summary>
    /// Calls OpenBinary on every read, so each access fetches the contents again.
    /// </summary>
    public byte[] Contents
    {
        get
        {
            trace_logger.Entering();
            byte[] retVal = file.OpenBinary();
            trace_logger.Exiting();
            return retVal;
        }
    }

    public System.Collections.IEnumerator GetPropertyNameEnumerator()
    {
        trace_logger.Entering();
        System.Collections.IEnumerator retVal = properties.Keys.GetEnumerator();
        trace_logger.Exiting();
        return retVal;
    }

    /// <summary>
    /// Returns null for a name not in the snapshot, because the Hashtable indexer does not throw
    /// for a missing key; the values are those at construction time, not later edits.
    /// </summary>
    public object GetPropertyValue(string theName)
    {
        trace_logger.Entering();
        object value = this.properties[theName];
        trace_logger.Exiting();
        return value;
    }

}
}
