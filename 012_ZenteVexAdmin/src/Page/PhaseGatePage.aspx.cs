/*
 * Backs an administration page that edits a phase-gate project definition held in a
 * PhaseGateCreateExecutor. On a request carrying an Operation, Page_Load first calls MarshallData
 * to rebuild the whole definition from the posted form, then Process applies one edit or, for
 * writedata, stores the definition. The edits add, move or remove a project item, phase data
 * column, phase or support item. Without an Operation but with an ID, Page_Load instead
 * deserializes a stored XML entry. GetPhaseGateData then turns whatever the executor holds into a
 * JavaScript object literal, with forms as Base64 so they can be posted back and decoded on the
 * next request.
 */
namespace ZenteVex.Admin.Page
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Reflection;
    using System.Web;
    using System.Xml.Serialization;

    using Microsoft.SharePoint.Utilities;

    using ZenteVex.Service;
    using ZenteVex.SharePoint.Impl;
    using ZenteVex.SVCore;

    using SVServiceContext = ZenteVex.Service.SVServiceContext;
    using SVUtility = ZenteVex.SharePoint.Impl.SVUtility;
    using WFContext = ZenteVex.WorkFlow.WFContext;
    
    /// <summary>
    /// Code-behind page whose per-request state lives in the private fields below; no instance
    /// state carries over between requests except what the browser posts back or what WriteData
    /// stores.
    /// </summary>
    public class PhaseGatePage : global::System.Web.UI.Page
    {
        /// <summary>
        /// Static initializers run in the type's static constructor, so
        /// GetCurrentMethod().DeclaringType resolves to PhaseGatePage and the logger is named after
        /// that full type name; the next two loggers add a Trace. or Timer. prefix to the same
        /// name.
        /// </summary>
        private static readonly SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Used only for Entering and Exiting marks around WriteData, GetPhaseGateData and
        /// Page_Load.
        /// </summary>
        private static readonly SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static readonly SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Number of key/value rows in a form map: MarshallData reads this many Form_Map_Key/Value
        /// pairs per phase and per support item, AddSupport creates blank maps of this size, and
        /// GetPhaseGateData writes this many blank rows for an empty map.
        /// </summary>
        private const int MAP_COUNT = 3;

        /// <summary>
        /// Definition being edited. MarshallData builds it from the form, or Page_Load deserializes
        /// it from storage. It stays null when the request has neither an Operation nor a stored
        /// entry, and then GetPhaseGateData returns an empty skeleton.
        /// </summary>
        private PhaseGateCreateExecutor executor;
        /// <summary>
        /// These four fields hold raw Request values copied by MarshallData: operation selects the
        /// case in Process, location is compared to "above" or "up", and index and phaseIndex are
        /// parsed to integers only when an operation needs them.
        /// </summary>
        private String operation;
        private String location;
        private String index;
        private String phaseIndex;
        
        /// <summary>
        /// Inserts a blank project item at theBeforeIndex in all five parallel project-item arrays:
        /// empty key and value, data type and item type 0, and included in the summary. Each array
        /// goes through the shared ArrayList, grows by one and is converted back, so all five end
        /// one longer with the new slot at the same position. A theBeforeIndex equal to the current
        /// length appends; a larger or negative value makes ArrayList.Insert throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void AddProjectItem(int theBeforeIndex)
        {
            // One untyped list is reused for every array; ToArray(typeof(...)) needs the element
            // type so value-type entries such as int and bool come back as int[] or bool[] rather
            // than object[].
            ArrayList ids = new ArrayList();

            ids.Clear();
            ids.AddRange(this.executor.Keys);
            ids.Insert(theBeforeIndex, "");
            this.executor.Keys = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.Values);
            ids.Insert(theBeforeIndex, "");
            this.executor.Values = (String[])ids.ToArray(typeof(String));
            
            ids.Clear();
            ids.AddRange(this.executor.ItemDataTypes);
            // Boxed int 0, which ToArray(typeof(int)) unboxes into the int[] result; inserting a
            // value of another type into this list would make the conversion throw
            // InvalidCastException.
            ids.Insert(theBeforeIndex, 0);
            this.executor.ItemDataTypes = (int[])ids.ToArray(typeof(int));

            ids.Clear();
            ids.AddRange(this.executor.ItemTypes);
            ids.Insert(theBeforeIndex, 0);
            this.executor.ItemTypes = (int[])ids.ToArray(typeof(int));

            ids.Clear();
            ids.AddRange(this.executor.IsIncludeInSummarys);
            // New project items default to included in the summary, which GetPhaseGateData writes
            // out as ShowInWebPart: true.
            ids.Insert(theBeforeIndex, true);
            this.executor.IsIncludeInSummarys = (bool[])ids.ToArray(typeof(bool));
        }

        /// <summary>
        /// Swaps the project items at two positions across all five parallel arrays, leaving
        /// lengths unchanged. Process passes index with index-1 for up or index+1 for down, so both
        /// must lie inside the arrays: moving the first item up or the last item down indexes
        /// outside the array and throws IndexOutOfRangeException. The swaps write into the arrays
        /// returned by the executor's properties without assigning them back.
        /// </summary>
        private void MoveProjectItem(int theIndex1, int theIndex2)
        {
            int i1 = theIndex1;
            int i2 = theIndex2;

            String swapKeyKey = this.executor.Keys[i1];
            this.executor.Keys[i1] = this.executor.Keys[i2];
            this.executor.Keys[i2] = swapKeyKey;

            String swapValueKey = this.executor.Values[i1];
            this.executor.Values[i1] = this.executor.Values[i2];
            this.executor.Values[i2] = swapValueKey;

            int swapItemDataType = this.executor.ItemDataTypes[i1];
            this.executor.ItemDataTypes[i1] = this.executor.ItemDataTypes[i2];
            this.executor.ItemDataTypes[i2] = swapItemDataType;

            // swapItemDataType is reused as the temporary for ItemTypes, since both arrays hold
            // int.
            swapItemDataType = this.executor.ItemTypes[i1];
            this.executor.ItemTypes[i1] = this.executor.ItemTypes[i2];
            this.executor.ItemTypes[i2] = swapItemDataType;

            bool swapIsIncludeInSummary = this.executor.IsIncludeInSummarys[i1];
            this.executor.IsIncludeInSummarys[i1] = this.executor.IsIncludeInSummarys[i2];
            this.executor.IsIncludeInSummarys[i2] = swapIsIncludeInSummary;
        }

        /// <summary>
        /// Deletes the project item at theIndex from all five parallel arrays, so the items after
        /// it shift down by one. Because the five arrays share one length, an index outside
        /// 0..Length-1 makes RemoveAt throw ArgumentOutOfRangeException on Keys, before any array
        /// has been replaced.
        /// </summary>
        private void RemoveProjectItem(int theIndex)
        {
            ArrayList ids = new ArrayList();

            ids.Clear();
            ids.AddRange(this.executor.Keys);
            ids.RemoveAt(theIndex);
            this.executor.Keys = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.Values);
            ids.RemoveAt(theIndex);
            this.executor.Values = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.ItemDataTypes);
            ids.RemoveAt(theIndex);
            this.executor.ItemDataTypes = (int[])ids.ToArray(typeof(int));

            ids.Clear();
            ids.AddRange(this.executor.ItemTypes);
            ids.RemoveAt(theIndex);
            this.executor.ItemTypes = (int[])ids.ToArray(typeof(int));

            ids.Clear();
            ids.AddRange(this.executor.IsIncludeInSummarys);
            ids.RemoveAt(theIndex);
            this.executor.IsIncludeInSummarys = (bool[])ids.ToArray(typeof(bool));
        }

        /// <summary>
        /// Inserts a blank phase data column into the three parallel phase-key arrays: empty key,
        /// item type 0, and shown in the web part. Positions follow AddProjectItem; for example,
        /// with three columns and theBeforeIndex 3 the new column is appended as index 3.
        /// </summary>
        private void AddPhaseData(int theBeforeIndex)
        {
            ArrayList ids = new ArrayList();

            ids.Clear();
            ids.AddRange(this.executor.PhaseKeys);
            ids.Insert(theBeforeIndex, "");
            this.executor.PhaseKeys = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.PhaseKeyItemTypes);
            ids.Insert(theBeforeIndex, 0);
            this.executor.PhaseKeyItemTypes = (int[])ids.ToArray(typeof(int));
            
            ids.Clear();
            ids.AddRange(this.executor.IsIncludePhaseKeyInWebPart);
            ids.Insert(theBeforeIndex, true);
            this.executor.IsIncludePhaseKeyInWebPart = (bool[])ids.ToArray(typeof(bool));
        }

        /// <summary>
        /// Swaps two phase data columns in the three parallel phase-key arrays; as in
        /// MoveProjectItem, both indexes must already be valid positions.
        /// </summary>
        private void MovePhaseData(int theIndex1, int theIndex2)
        {
            String swapPhaseKeyKey = this.executor.PhaseKeys[theIndex1];
            this.executor.PhaseKeys[theIndex1] = this.executor.PhaseKeys[theIndex2];
            this.executor.PhaseKeys[theIndex2] = swapPhaseKeyKey;

            int swapPhaseKeyDataType = this.executor.PhaseKeyItemTypes[theIndex1];
            this.executor.PhaseKeyItemTypes[theIndex1] = this.executor.PhaseKeyItemTypes[theIndex2];
            this.executor.PhaseKeyItemTypes[theIndex2] = swapPhaseKeyDataType;

            bool swapIsIncludePhaseKeyInWebPart = this.executor.IsIncludePhaseKeyInWebPart[theIndex1];
            this.executor.IsIncludePhaseKeyInWebPart[theIndex1] = this.executor.IsIncludePhaseKeyInWebPart[theIndex2];
            this.executor.IsIncludePhaseKeyInWebPart[theIndex2] = swapIsIncludePhaseKeyInWebPart;
        }

        /// <summary>
        /// Deletes one phase data column from the three parallel arrays, shifting later columns
        /// down by one; an out-of-range index fails on PhaseKeys first.
        /// </summary>
        private void RemovePhaseData(int theIndex)
        {
            ArrayList ids = new ArrayList();

            ids.Clear();
            ids.AddRange(this.executor.PhaseKeys);
            ids.RemoveAt(theIndex);
            this.executor.PhaseKeys = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.PhaseKeyItemTypes);
            ids.RemoveAt(theIndex);
            this.executor.PhaseKeyItemTypes = (int[])ids.ToArray(typeof(int));
            
            ids.Clear();
            ids.AddRange(this.executor.IsIncludePhaseKeyInWebPart);
            ids.RemoveAt(theIndex);
            this.executor.IsIncludePhaseKeyInWebPart = (bool[])ids.ToArray(typeof(bool));
        }

        /// <summary>
        /// Swaps two support items inside the phase thePhaseIndex across the nine per-phase support
        /// arrays, leaving other phases alone. thePhaseIndex picks the outer element and theIndex1
        /// and theIndex2 the inner ones, so both must be valid for that phase. Each swap exchanges
        /// whole elements, so a form's byte[] or a map row's String[] moves as one unit.
        /// </summary>
        private void MoveSupport(int theIndex1, int theIndex2, int thePhaseIndex)
        {
            String[] supportProcess1 = this.executor.SupportProcesses[thePhaseIndex];

            String swapSupportProcess = supportProcess1[theIndex1];
            supportProcess1[theIndex1] = supportProcess1[theIndex2];
            supportProcess1[theIndex2] = swapSupportProcess;
            
            byte[][] supportForm1 = this.executor.SupportForms[thePhaseIndex];

            byte[] supportSupportForm = supportForm1[theIndex1];
            supportForm1[theIndex1] = supportForm1[theIndex2];
            supportForm1[theIndex2] = supportSupportForm;
            
            String[] supportFormName1 = this.executor.SupportFormNames[thePhaseIndex];

            String swapSupportFormName = supportFormName1[theIndex1];
            supportFormName1[theIndex1] = supportFormName1[theIndex2];
            supportFormName1[theIndex2] = swapSupportFormName;
            
            String[] supportFormFilename1 = this.executor.SupportFormFilenames[thePhaseIndex];

            String swapSupportFormFilename = supportFormFilename1[theIndex1];
            supportFormFilename1[theIndex1] = supportFormFilename1[theIndex2];
            supportFormFilename1[theIndex2] = swapSupportFormFilename;
            
            String[] supportProcessFilename1 = this.executor.SupportProcessFilenames[thePhaseIndex];

            String swapSupportProcessFilename = supportProcessFilename1[theIndex1];
            supportProcessFilename1[theIndex1] = supportProcessFilename1[theIndex2];
            supportProcessFilename1[theIndex2] = swapSupportProcessFilename;
            
            String[] supportLinkDescription1 = this.executor.SupportLinkDescriptions[thePhaseIndex];

            String swapSupportLinkDescription = supportLinkDescription1[theIndex1];
            supportLinkDescription1[theIndex1] = supportLinkDescription1[theIndex2];
            supportLinkDescription1[theIndex2] = swapSupportLinkDescription;
            
            int[] supportDisplay1 = this.executor.SupportDisplays[thePhaseIndex];

            int swapSupportDisplay = supportDisplay1[theIndex1];
            supportDisplay1[theIndex1] = supportDisplay1[theIndex2];
            supportDisplay1[theIndex2] = swapSupportDisplay;
            
            // Map rows are swapped as array references, so each support item keeps its own
            // MAP_COUNT keys and values.
            String[][] supportFormMapKey1 = this.executor.SupportFormMapKeys[thePhaseIndex];

            String[] swapSupportFormMapKey = supportFormMapKey1[theIndex1];
            supportFormMapKey1[theIndex1] = supportFormMapKey1[theIndex2];
            supportFormMapKey1[theIndex2] = swapSupportFormMapKey;
            
            String[][] supportFormMapValue1 = this.executor.SupportFormMapValues[thePhaseIndex];

            String[] swapSupportFormMapValue = supportFormMapValue1[theIndex1];
            supportFormMapValue1[theIndex1] = supportFormMapValue1[theIndex2];
            supportFormMapValue1[theIndex2] = swapSupportFormMapValue;
        }

        /// <summary>
        /// Deletes one support item from the phase thePhaseIndex in all nine support arrays. Each
        /// inner array is rebuilt one shorter and stored back into its phase slot, so the outer
        /// arrays keep their length. Removing a phase's only support item leaves empty arrays
        /// there, which GetPhaseGateData renders as an empty Support list.
        /// </summary>
        private void RemoveSupport(int theIndex, int thePhaseIndex)
        {
            ArrayList ids = new ArrayList();

            ids.Clear();
            ids.AddRange(this.executor.SupportProcesses[thePhaseIndex]);
            ids.RemoveAt(theIndex);
            this.executor.SupportProcesses[thePhaseIndex] = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.SupportForms[thePhaseIndex]);
            ids.RemoveAt(theIndex);
            this.executor.SupportForms[thePhaseIndex] = (byte[][])ids.ToArray(typeof(byte[]));
            
            ids.Clear();
            ids.AddRange(this.executor.SupportFormNames[thePhaseIndex]);
            ids.RemoveAt(theIndex);
            this.executor.SupportFormNames[thePhaseIndex] = (String[])ids.ToArray(typeof(String));
            
            ids.Clear();
            ids.AddRange(this.executor.SupportFormFilenames[thePhaseIndex]);
            ids.RemoveAt(theIndex);
            this.executor.SupportFormFilenames[thePhaseIndex] = (String[])ids.ToArray(typeof(String));
            
            ids.Clear();
            ids.AddRange(this.executor.SupportProcessFilenames[thePhaseIndex]);
            ids.RemoveAt(theIndex);
            this.executor.SupportProcessFilenames[thePhaseIndex] = (String[])ids.ToArray(typeof(String));
            
            ids.Clear();
            ids.AddRange(this.executor.SupportLinkDescriptions[thePhaseIndex]);
            ids.RemoveAt(theIndex);
            this.executor.SupportLinkDescriptions[thePhaseIndex] = (String[])ids.ToArray(typeof(String));
            
            ids.Clear();
            ids.AddRange(this.executor.SupportDisplays[thePhaseIndex]);
            ids.RemoveAt(theIndex);
            this.executor.SupportDisplays[thePhaseIndex] = (int[])ids.ToArray(typeof(int));

            ids.Clear();
            ids.AddRange(this.executor.SupportFormMapKeys[thePhaseIndex]);
            ids.RemoveAt(theIndex);
            this.executor.SupportFormMapKeys[thePhaseIndex] = (String[][])ids.ToArray(typeof(String[]));

            ids.Clear();
            ids.AddRange(this.executor.SupportFormMapValues[thePhaseIndex]);
            ids.RemoveAt(theIndex);
            this.executor.SupportFormMapValues[thePhaseIndex] = (String[][])ids.ToArray(typeof(String[]));
        }

        /// <summary>
        /// Inserts a blank support item into the phase thePhaseIndex across the nine support
        /// arrays: empty strings, an empty form, display 0 and a form map of MAP_COUNT blank keys
        /// and values. Example: a phase with two support items and theBeforeIndex 1 ends with
        /// three, the new one at index 1 and the old second item at index 2.
        /// </summary>
        private void AddSupport(int theBeforeIndex, int thePhaseIndex)
        {
            ArrayList ids = new ArrayList();

            ids.Clear();
            ids.AddRange(this.executor.SupportProcesses[thePhaseIndex]);
            ids.Insert(theBeforeIndex, "");
            this.executor.SupportProcesses[thePhaseIndex] = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.SupportForms[thePhaseIndex]);
            // An empty byte array rather than null, so the length check in GetPhaseGateData writes
            // an empty Data string for this support form.
            ids.Insert(theBeforeIndex, new byte[0]);
            this.executor.SupportForms[thePhaseIndex] = (byte[][])ids.ToArray(typeof(byte[]));

            ids.Clear();
            ids.AddRange(this.executor.SupportFormNames[thePhaseIndex]);
            ids.Insert(theBeforeIndex, "");
            this.executor.SupportFormNames[thePhaseIndex] = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.SupportFormFilenames[thePhaseIndex]);
            ids.Insert(theBeforeIndex, "");
            this.executor.SupportFormFilenames[thePhaseIndex] = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.SupportProcessFilenames[thePhaseIndex]);
            ids.Insert(theBeforeIndex, "");
            this.executor.SupportProcessFilenames[thePhaseIndex] = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.SupportLinkDescriptions[thePhaseIndex]);
            ids.Insert(theBeforeIndex, "");
            this.executor.SupportLinkDescriptions[thePhaseIndex] = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.SupportDisplays[thePhaseIndex]);
            // Display 0 means neither the After bit (1) nor the During bit (2) that MarshallData
            // builds is set.
            ids.Insert(theBeforeIndex, 0);
            this.executor.SupportDisplays[thePhaseIndex] = (int[])ids.ToArray(typeof(int));
            
            ids.Clear();
            ids.AddRange(this.executor.SupportFormMapKeys[thePhaseIndex]);
            // The map row is filled with empty strings rather than left null, so each key and
            // value is a string when the page renders it.
            String[] stringMapKeys = new String[MAP_COUNT];
            for (int j = 0; j < stringMapKeys.Length; j++)
            {
                stringMapKeys[j] = "";
            }
            ids.Insert(theBeforeIndex, stringMapKeys);
            this.executor.SupportFormMapKeys[thePhaseIndex] = (String[][])ids.ToArray(typeof(String[]));

            ids.Clear();
            ids.AddRange(this.executor.SupportFormMapValues[thePhaseIndex]);
            ids.Insert(theBeforeIndex, stringMapKeys);
            this.executor.SupportFormMapValues[thePhaseIndex] = (String[][])ids.ToArray(typeof(String[]));
        }

        /// <summary>
        /// Deletes the phase at theIndex from every per-phase array. That covers the nine
        /// single-level arrays describing the phase's name, link, process and form, and the outer
        /// level of the nine support arrays, which drops all of that phase's support items
        /// together. All eighteen are indexed by phase and must stay the same length, since
        /// GetPhaseGateData reads them with one index.
        /// </summary>
        private void RemovePhase(int theIndex)
        {
            ArrayList ids = new ArrayList();
            
            ids.Clear();
            ids.AddRange(this.executor.StepNames);
            ids.RemoveAt(theIndex);
            this.executor.StepNames = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.LinkDescriptions);
            ids.RemoveAt(theIndex);
            this.executor.LinkDescriptions = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.Processes);
            ids.RemoveAt(theIndex);
            this.executor.Processes = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.ProcessFilenames);
            ids.RemoveAt(theIndex);
            this.executor.ProcessFilenames = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.FormNames);
            ids.RemoveAt(theIndex);
            this.executor.FormNames = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.FormFilenames);
            ids.RemoveAt(theIndex);
            this.executor.FormFilenames = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.Forms);
            ids.RemoveAt(theIndex);
            this.executor.Forms = (byte[][])ids.ToArray(typeof(byte[]));

            ids.Clear();
            ids.AddRange(this.executor.FormMapKeys);
            ids.RemoveAt(theIndex);
            this.executor.FormMapKeys = (String[][])ids.ToArray(typeof(String[]));

            ids.Clear();
            ids.AddRange(this.executor.FormMapValues);
            ids.RemoveAt(theIndex);
            this.executor.FormMapValues = (String[][])ids.ToArray(typeof(String[]));

            ids.Clear();
            ids.AddRange(this.executor.SupportProcesses);
            ids.RemoveAt(theIndex);
            this.executor.SupportProcesses = (String[][])ids.ToArray(typeof(String[]));

            ids.Clear();
            // The outer list holds byte[][] elements, so ToArray needs typeof(byte[][]) to produce
            // the byte[][][] the property takes.
            ids.AddRange(this.executor.SupportForms);
            ids.RemoveAt(theIndex);
            this.executor.SupportForms = (byte[][][])ids.ToArray(typeof(byte[][]));

            ids.Clear();
            ids.AddRange(this.executor.SupportFormNames);
            ids.RemoveAt(theIndex);
            this.executor.SupportFormNames = (String[][])ids.ToArray(typeof(String[]));

            ids.Clear();
            ids.AddRange(this.executor.SupportFormFilenames);
            ids.RemoveAt(theIndex);
            this.executor.SupportFormFilenames = (String[][])ids.ToArray(typeof(String[]));

            ids.Clear();
            ids.AddRange(this.executor.SupportProcessFilenames);
            ids.RemoveAt(theIndex);
            this.executor.SupportProcessFilenames = (String[][])ids.ToArray(typeof(String[]));

            ids.Clear();
            ids.AddRange(this.executor.SupportLinkDescriptions);
            ids.RemoveAt(theIndex);
            this.executor.SupportLinkDescriptions = (String[][])ids.ToArray(typeof(String[]));

            ids.Clear();
            ids.AddRange(this.executor.SupportFormMapKeys);
            ids.RemoveAt(theIndex);
            this.executor.SupportFormMapKeys = (String[][][])ids.ToArray(typeof(String[][]));

            ids.Clear();
            ids.AddRange(this.executor.SupportFormMapValues);
            ids.RemoveAt(theIndex);
            this.executor.SupportFormMapValues = (String[][][])ids.ToArray(typeof(String[][]));

            ids.Clear();
            ids.AddRange(this.executor.SupportDisplays);
            ids.RemoveAt(theIndex);
            this.executor.SupportDisplays = (int[][])ids.ToArray(typeof(int[]));
        }

        /// <summary>
        /// Inserts an empty phase at theBeforeIndex across all eighteen per-phase arrays: blank
        /// strings, an empty form, empty form maps and zero support items. The empty FormMapKeys
        /// entry is not padded here; GetPhaseGateData writes MAP_COUNT blank rows for it. Example:
        /// with phases 0 and 1, location below and index 1 give theBeforeIndex 2, appending phase
        /// 2.
        /// </summary>
        private void AddPhase(int theBeforeIndex)
        {
            ArrayList ids = new ArrayList();

            ids.Clear();
            ids.AddRange(this.executor.StepNames);
            ids.Insert(theBeforeIndex, "");
            this.executor.StepNames = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.LinkDescriptions);
            ids.Insert(theBeforeIndex, "");
            this.executor.LinkDescriptions = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.Processes);
            ids.Insert(theBeforeIndex, "");
            this.executor.Processes = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.ProcessFilenames);
            ids.Insert(theBeforeIndex, "");
            this.executor.ProcessFilenames = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.FormNames);
            ids.Insert(theBeforeIndex, "");
            this.executor.FormNames = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.FormFilenames);
            ids.Insert(theBeforeIndex, "");
            this.executor.FormFilenames = (String[])ids.ToArray(typeof(String));

            ids.Clear();
            ids.AddRange(this.executor.Forms);
            ids.Insert(theBeforeIndex, new byte[0]);
            this.executor.Forms = (byte[][])ids.ToArray(typeof(byte[]));

            ids.Clear();
            ids.AddRange(this.executor.FormMapKeys);
            ids.Insert(theBeforeIndex, new String[0]);
            this.executor.FormMapKeys = (String[][])ids.ToArray(typeof(String[]));
            
            ids.Clear();
            ids.AddRange(this.executor.FormMapValues);
            ids.Insert(theBeforeIndex, new String[0]);
            this.executor.FormMapValues = (String[][])ids.ToArray(typeof(String[]));

            ids.Clear();
            ids.AddRange(this.executor.SupportProcesses);
            ids.Insert(theBeforeIndex, new String[0]);
            this.executor.SupportProcesses = (String[][])ids.ToArray(typeof(String[]));

            ids.Clear();
            ids.AddRange(this.executor.SupportForms);
            // new byte[0][] gives a phase with no support forms, matching the zero-length support
            // arrays inserted beside it.
            ids.Insert(theBeforeIndex, new byte[0][]);
            this.executor.SupportForms = (byte[][][])ids.ToArray(typeof(byte[][]));

            ids.Clear();
            ids.AddRange(this.executor.SupportFormNames);
            ids.Insert(theBeforeIndex, new String[0]);
            this.executor.SupportFormNames = (String[][])ids.ToArray(typeof(String[]));

            ids.Clear();
            ids.AddRange(this.executor.SupportFormFilenames);
            ids.Insert(theBeforeIndex, new String[0]);
            this.executor.SupportFormFilenames = (String[][])ids.ToArray(typeof(String[]));

            ids.Clear();
            ids.AddRange(this.executor.SupportProcessFilenames);
            ids.Insert(theBeforeIndex, new String[0]);
            this.executor.SupportProcessFilenames = (String[][])ids.ToArray(typeof(String[]));

            ids.Clear();
            ids.AddRange(this.executor.SupportLinkDescriptions);
            ids.Insert(theBeforeIndex, new String[0]);
            this.executor.SupportLinkDescriptions = (String[][])ids.ToArray(typeof(String[]));

            ids.Clear();
            ids.AddRange(this.executor.SupportFormMapKeys);
            ids.Insert(theBeforeIndex, new String[0][]);
            this.executor.SupportFormMapKeys = (String[][][])ids.ToArray(typeof(String[][]));

            ids.Clear();
            ids.AddRange(this.executor.SupportFormMapValues);
            ids.Insert(theBeforeIndex, new String[0][]);
            this.executor.SupportFormMapValues = (String[][][])ids.ToArray(typeof(String[][]));

            ids.Clear();
            ids.AddRange(this.executor.SupportDisplays);
            ids.Insert(theBeforeIndex, new int[0]);
            this.executor.SupportDisplays = (int[][])ids.ToArray(typeof(int[]));
        }

        /// <summary>
        /// Applies the single edit named by the Operation field to the executor that MarshallData
        /// has just rebuilt, so it must run after MarshallData. The index field is parsed only when
        /// present and otherwise defaults to 0; non-numeric text makes Convert.ToInt32 throw
        /// FormatException. An unlisted operation leaves the executor exactly as posted.
        /// </summary>
        private void Process()
        {
            if (operation != null && operation.Length > 0)
            {
                int index1 = 0;
                
                if (index != null && index.Length > 0)
                {
                    index1 = Convert.ToInt32(index);
                }

                switch (operation)
                {
                    case "addprojectitem":
                        {
                            // "above" inserts before the row at index, and any other location
                            // inserts after it: index 2 gives position 2 for above and position 3
                            // otherwise.
                            if (location == "above")
                            {
                                this.AddProjectItem(index1);
                            }
                            else
                            {
                                this.AddProjectItem(index1 + 1);
                            }

                            return;
                        }
                    case "moveprojectitem":
                        {
                            int theIndex1 = index1;
                            int theIndex2 = index1;
                            // "up" pairs the row with index-1; any other location subtracts -1,
                            // pairing it with index+1. Example: index 4 with location down swaps
                            // rows 4 and 5.
                            if (location == "up")
                            {
                                theIndex2 -= 1;
                            }
                            else
                            {
                                theIndex2 -= -1;
                            }
                            
                            this.MoveProjectItem(theIndex1, theIndex2);
                            
                            return;
                        }
                    // Same up/down pairing as moveprojectitem, applied to the phase data columns.
                    case "movephasedata":
                        {
                            int theIndex1 = index1;
                            int theIndex2 = index1;
                            if (location == "up")
                            {
                                theIndex2 -= 1;
                            }
                            else
                            {
                                theIndex2 -= -1;
                            }

                            this.MovePhaseData(theIndex1, theIndex2);

                            return;
                        }
                    case "addphasedata":
                        {
                            if (location == "above")
                            {
                                this.AddPhaseData(index1);
                            }
                            else
                            {
                                this.AddPhaseData(index1 + 1);
                            }

                            return;
                        }
                    case "addphase":
                        {
                            if (location == "above")
                            {
                                this.AddPhase(index1);
                            }
                            else
                            {
                                this.AddPhase(index1 + 1);
                            }

                            return;
                        }
                    // Removals act on the row at index itself; location is not read.
                    case "removephase":
                        {
                            this.RemovePhase(index1);
                            return;
                        }
                    case "removephasedata":
                        {
                            this.RemovePhaseData(index1);
                            return;
                        }
                    case "removeprojectitem":
                        {
                            this.RemoveProjectItem(index1);
                            return;
                        }
                    case "addsupport":
                        {
                            if (location == "above")
                            {
                                // phaseIndex selects which phase's support list changes;
                                // Convert.ToInt32 turns a missing PhaseIndex field (null) into 0,
                                // so the first phase is used then.
                                this.AddSupport(index1, Convert.ToInt32(phaseIndex));
                            }
                            else
                            {
                                this.AddSupport(index1 + 1, Convert.ToInt32(phaseIndex));
                            }

                            return;
                        }
                    case "movesupport":
                        {
                            int theIndex1 = index1;
                            int theIndex2 = index1;
                            if (location == "up")
                            {
                                theIndex2 -= 1;
                            }
                            else
                            {
                                theIndex2 -= -1;
                            }

                            this.MoveSupport(theIndex1, theIndex2, Convert.ToInt32(phaseIndex));

                            return;
                        }
                    case "removesupport":
                        {
                            this.RemoveSupport(index1, Convert.ToInt32(phaseIndex));
                            return;
                        }
                    // writedata stores the definition exactly as MarshallData rebuilt it, with no
                    // row edit first.
                    case "writedata":
                        {
                            this.WriteData();
                            return;
                        }
                }
            }
        }

        /// <summary>
        /// Rebuilds the complete definition from the posted form into a new executor, replacing
        /// whatever the field held. Counts (PhaseCount, SupportCount_i, ProjectItemCount,
        /// PhaseDataCount) size the arrays, and field names carry indexes, such as Support_Form_0_2
        /// for phase 0, support item 2. For each process, form and template, a non-empty text field
        /// wins. Otherwise an uploaded file under that name is read through a temporary file, which
        /// is then deleted. With neither, the slot gets an empty value.
        /// </summary>
        private void MarshallData()
        {
            operation = this.Request["Operation"];
            
            index = this.Request["Index"];

            phaseIndex = this.Request["PhaseIndex"];

            location = this.Request["Location"];
            
            executor = new PhaseGateCreateExecutor();
            executor.Site = this.Request["ProjectUrl"];
            executor.Title = this.Request["ProjectName"];
            executor.Description = this.Request["ProjectDescription"];
            executor.StartDate = this.Request["ProjectStartDate"];
        
            // Every per-phase array built below has exactly this many entries; Convert.ToInt32
            // reads a missing PhaseCount as 0, giving empty arrays.
            int phaseCount = Convert.ToInt32(this.Request["PhaseCount"]);

            ArrayList ids = new ArrayList();

            int i;
            int j;
            
            // SupportCount_i fixes how many support items phase i has; the later support loops
            // index this array by phase.
            for (i = 0; i < phaseCount; i++)
            {
                ids.Add(Convert.ToInt32(this.Request["SupportCount_" + i]));
            }

            int[] supportCounts = (int[])ids.ToArray(typeof(int));

            ids.Clear();

            for (i = 0; i < phaseCount; i++)
            {
                String stepName = SVUtility.SafeToString(this.Request["Name_" + i]);

                ids.Add(stepName);
            }

            this.executor.StepNames = (String[])ids.ToArray(typeof(String));

            ids.Clear();

            for (i = 0; i < phaseCount; i++)
            {
                // Stored as posted, so a missing field leaves null in this slot.
                String linkDescription = this.Request["Link_Description_" + i];

                ids.Add(linkDescription);
            }

            this.executor.LinkDescriptions = (String[])ids.ToArray(typeof(String));

            ids.Clear();

            ArrayList ids1 = new ArrayList();
            
            HttpFileCollection files = this.Request.Files;

            for (i = 0; i < phaseCount; i++)
            {
                // Text already on the page takes precedence over a new upload under the same field
                // name, and Process_Filename_i supplies its filename.
                if (this.Request["Process_" + i] != null && this.Request["Process_" + i].Length > 0)
                {
                    ids.Add(this.Request["Process_" + i]);
                    ids1.Add(this.Request["Process_Filename_" + i]);
                }
                else
                {
                    // HttpFileCollection returns null for a name that was not uploaded, and an
                    // empty file input posts a zero-length file; both fall through to empty
                    // strings.
                    HttpPostedFile file1 = files["Process_" + i];
                        
                    if (file1 != null && file1.ContentLength > 0)
                    {
                        // Each branch adds exactly one entry to ids and one to ids1, keeping
                        // Processes and ProcessFilenames the same length and in phase order.
                        ids1.Add(file1.FileName);

                        String tempFile = SVUtility.GetTempFilename();

                        file1.SaveAs(tempFile);

                        ids.Add(SVUtility.ReadFile(tempFile));

                        File.Delete(tempFile);
                    }
                    else
                    {
                        ids.Add("");
                        ids1.Add("");
                    }
                }
            }

            this.executor.Processes = (String[])ids.ToArray(typeof(String));
            this.executor.ProcessFilenames = (String[])ids1.ToArray(typeof(String));

            // These five arrays are sized up front and filled by index in one loop rather than
            // through ArrayLists.
            byte[][] byteArrays = new byte[phaseCount][];
            String[] forms = new String[phaseCount];
            String[] formFilenames = new String[phaseCount];
            String[][] formMapKeys = new String[phaseCount][];
            String[][] formMapValues = new String[phaseCount][];

            for (i = 0; i < byteArrays.Length; i++)
            {
                String formName = null;
                String formFilename = null;

                if (this.Request["Form_" + i] != null && this.Request["Form_" + i].Length > 0)
                {
                    String byteArrayString = this.Request["Form_" + i];
                    // A form already shown on the page comes back as the Base64 text
                    // GetPhaseGateData wrote; malformed Base64 makes FromBase64String throw
                    // FormatException.
                    byte[] byteArray = Convert.FromBase64String(byteArrayString);
                    byteArrays[i] = byteArray;
                    formName = this.Request["Form_Name_" + i];
                    formFilename = this.Request["Form_Filename_" + i];
                }
                else
                {
                    HttpPostedFile file1 = files["Form_" + i];
                        
                    if (file1 != null && file1.ContentLength > 0)
                    {
                        // FileInfo.Name keeps only the last path segment, so a client posting a
                        // full path such as C:\forms\a.xsn yields the name a.xsn, while
                        // formFilename keeps the path as posted.
                        formName = new FileInfo(file1.FileName).Name;
                        formFilename = file1.FileName;
                        
                        String tempFile = SVUtility.GetTempFilename();

                        file1.SaveAs(tempFile);

                        byte[] byteArray = SVUtility.ReadFileBinary(tempFile);
                        byteArrays[i] = byteArray;

                        File.Delete(tempFile);
                    }
                    else
                    {
                        // No form at all: an empty byte array, while formName and formFilename
                        // stay null.
                        byteArrays[i] = new byte[0];
                    }
                }

                // Exactly MAP_COUNT pairs are read per phase whatever the page sent; missing
                // fields leave null keys or values.
                int count = MAP_COUNT;

                String[] keys = new String[count];
                String[] values = new String[count];

                for (j = 0; j < count; j++)
                {
                    keys[j] = this.Request["Form_Map_Key_" + i + "_" + j];
                    values[j] = this.Request["Form_Map_Value_" + i + "_" + j];
                }

                forms[i] = formName;
                formFilenames[i] = formFilename;
                formMapKeys[i] = keys;
                formMapValues[i] = values;
            }

            this.executor.Forms = byteArrays;
            this.executor.FormNames = forms;
            this.executor.FormFilenames = formFilenames;
            this.executor.FormMapKeys = formMapKeys;
            this.executor.FormMapValues = formMapValues;

            // Support arrays are jagged: the outer index is the phase, the inner index the support
            // item, and the map arrays add a third level of MAP_COUNT entries.
            String[][] supportProcesses = new String[phaseCount][];
            String[][] supportProcsesFilenames = new String[phaseCount][];
            String[][][] supportMapKeys = new String[phaseCount][][];
            String[][][] supportMapValues = new String[phaseCount][][];

            // ids1 is replaced with a fresh list; ids2 and ids3 collect support form filenames and
            // display flags in the support-forms block further down.
            ids1 = new ArrayList();
            ArrayList ids2 = new ArrayList();
            ArrayList ids3 = new ArrayList();

            int k;

            // Fill supportProcesses and supportProcessFilenames
            {
                files = this.Request.Files;

                for (i = 0; i < supportProcesses.Length; i++)
                {
                    ids.Clear();
                    ids1.Clear();

                    // Each phase gets supportCounts[i] map rows, first filled with blanks; each
                    // row is then replaced by the arrays read in the next loop.
                    supportMapKeys[i] = new String[supportCounts[i]][];
                    supportMapValues[i] = new String[supportCounts[i]][];

                    for (j = 0; j < supportCounts[i]; j++)
                    {
                        supportMapKeys[i][j] = new String[MAP_COUNT];
                        supportMapValues[i][j] = new String[MAP_COUNT];

                        for (k = 0; k < MAP_COUNT; k++)
                        {
                            supportMapKeys[i][j][k] = "";
                            supportMapValues[i][j][k] = "";
                        }
                    }

                    for (j = 0; j < supportCounts[i]; j++)
                    {
                        String content = "";
                        String filename = "";
                        
                        // Same precedence as the phase process: posted text first, then an
                        // uploaded file, and with neither, both content and filename stay empty
                        // strings.
                        if (this.Request["Support_Process_" + i + "_" + j] != null && this.Request["Support_Process_" + i + "_" + j].Length > 0)
                        {
                            content = this.Request["Support_Process_" + i + "_" + j];
                            filename = this.Request["Support_Process_Filename_" + i + "_" + j];
                        }
                        else
                        {
                            HttpPostedFile file1 = files["Support_Process_" + i + "_" + j];
                        
                            if (file1 != null && file1.ContentLength > 0)
                            {
                                filename = file1.FileName;

                                String tempFile = SVUtility.GetTempFilename();

                                file1.SaveAs(tempFile);

                                content = SVUtility.ReadFile(tempFile);

                                File.Delete(tempFile);
                            }
                        }

                        ids.Add(content);
                        ids1.Add(filename);

                        int count = MAP_COUNT;

                        String[] keys = new String[count];
                        String[] values = new String[count];

                        for (k = 0; k < count; k++)
                        {
                            // Support map entries go through SafeToString, unlike the phase-level
                            // maps above, which keep the raw Request values.
                            keys[k] = SVUtility.SafeToString(this.Request["Support_Form_Map_Key_" + i + "_" + j + "_" + k]);
                            values[k] = SVUtility.SafeToString(this.Request["Support_Form_Map_Value_" + i + "_" + j + "_" + k]);
                        }

                        supportMapKeys[i][j] = keys;
                        supportMapValues[i][j] = values;
                    }

                    // Inner arrays are built per phase from the lists cleared at the top of the
                    // loop, each with supportCounts[i] entries.
                    supportProcesses[i] = (String[])ids.ToArray(typeof(String));
                    supportProcsesFilenames[i] = (String[])ids1.ToArray(typeof(String));
                }
            }

            this.executor.SupportProcesses = supportProcesses;
            this.executor.SupportProcessFilenames = supportProcsesFilenames;
            this.executor.SupportFormMapKeys = supportMapKeys;
            this.executor.SupportFormMapValues = supportMapValues;

            // Fill supportForms and supportFormsNames and supportFormsFilenames and supportDisplays
            {
                // Sized by forms.Length, which equals phaseCount, so these arrays line up with the
                // phase-level arrays.
                byte[][][] supportForms = new byte[forms.Length][][];
                String[][] supportFormNames = new String[forms.Length][];
                String[][] supportFormFilenames = new String[forms.Length][];
                int[][] supportDisplays = new int[forms.Length][];
                
                for (i = 0; i < supportForms.Length; i++)
                {
                    ids.Clear();
                    ids1.Clear();
                    ids2.Clear();
                    ids3.Clear();

                    for (j = 0; j < supportCounts[i]; j++)
                    {
                        String formName = "";
                        String formFilename = "";
                        byte[] byteArray = new byte[0];

                        if (this.Request["Support_Form_" + i + "_" + j] != null && this.Request["Support_Form_" + i + "_" + j].Length > 0)
                        {
                            String byteArrayString = this.Request["Support_Form_" + i + "_" + j];
                            byteArray = Convert.FromBase64String(byteArrayString);
                            formName = this.Request["Support_Form_Name_" + i + "_" + j];
                            formFilename = this.Request["Support_Form_Filename_" + i + "_" + j];
                        }
                        else
                        {
                            HttpPostedFile file1 = files["Support_Form_" + i + "_" + j];
                        
                            if (file1 != null && file1.ContentLength > 0)
                            {
                                formName = new FileInfo(file1.FileName).Name;
                                formFilename = file1.FileName;
                                
                                String tempFile = SVUtility.GetTempFilename();

                                file1.SaveAs(tempFile);

                                byteArray = SVUtility.ReadFileBinary(tempFile);

                                File.Delete(tempFile);
                            }
                        }
                        
                        // Display is a bit set: After adds 1 and During adds 2. A support item
                        // posted with both fields equal to "1" gets 3, with only During it gets 2,
                        // and with neither it gets 0.
                        int display = 0;

                        if (this.Request["Support_Item_Display_After_" + i + "_" + j] != null && this.Request["Support_Item_Display_After_" + i + "_" + j] == "1")
                        {
                            display += 1;
                        }

                        if (this.Request["Support_Item_Display_During_" + i + "_" + j] != null && this.Request["Support_Item_Display_During_" + i + "_" + j] == "1")
                        {
                            display += 2;
                        }

                        ids.Add(byteArray);
                        ids1.Add(formName);
                        ids2.Add(formFilename);
                        ids3.Add(display);
                    }

                    // All four inner arrays for phase i are built from lists filled once per
                    // support item, so they have the same length and order.
                    supportForms[i] = (byte[][])ids.ToArray(typeof(byte[]));
                    supportFormNames[i] = (String[])ids1.ToArray(typeof(String));
                    supportFormFilenames[i] = (String[])ids2.ToArray(typeof(String));
                    supportDisplays[i] = (int[])ids3.ToArray(typeof(int));
                }

                this.executor.SupportForms = supportForms;
                this.executor.SupportFormNames = supportFormNames;
                this.executor.SupportFormFilenames = supportFormFilenames;
                this.executor.SupportDisplays = supportDisplays;
            }

            // Fill supportLinkDescriptions
            {
                // Missing or empty descriptions become empty strings, so this array holds no
                // nulls, unlike the phase-level LinkDescriptions.
                String[][] supportLinkDescriptions = new String[forms.Length][];
                
                for (i = 0; i < supportLinkDescriptions.Length; i++)
                {
                    ids.Clear();

                    for (j = 0; j < supportCounts[i]; j++)
                    {
                        String supportLinkDescription = this.Request["Support_Link_Description_" + i + "_" + j];
                        
                        if (supportLinkDescription != null && supportLinkDescription.Length > 0)
                        {
                            ids.Add(supportLinkDescription);
                        }
                        else
                        {
                            ids.Add("");
                        }
                    }

                    supportLinkDescriptions[i] = (String[])ids.ToArray(typeof(String));
                }

                this.executor.SupportLinkDescriptions = supportLinkDescriptions;
            }

            // Other
            {
                // Name templates follow the same text-first, upload-second rule; with neither,
                // both stay empty strings.
                String nameTemplatesContent = "";
                String nameTemplatesFilename = "";
                
                if (this.Request["ProjectNameTemplates"] != null && this.Request["ProjectNameTemplates"].Length > 0)
                {
                    nameTemplatesContent = this.Request["ProjectNameTemplates"];
                    nameTemplatesFilename = this.Request["ProjectNameTemplatesFilename"];
                }
                else
                {
                    HttpPostedFile file1 = files["ProjectNameTemplates"];
                        
                    if (file1 != null && file1.ContentLength > 0)
                    {
                        String tempFile = SVUtility.GetTempFilename();

                        file1.SaveAs(tempFile);

                        String content = SVUtility.ReadFile(tempFile);

                        nameTemplatesContent = content;
                        nameTemplatesFilename = file1.FileName;

                        File.Delete(tempFile);
                    }
                }

                this.executor.NameTemplates = nameTemplatesContent;
                this.executor.NameTemplatesFilename = nameTemplatesFilename;

                // phaseCount is reused here as the project item count; the phase arrays have
                // already been assigned.
                phaseCount = Convert.ToInt32(this.Request["ProjectItemCount"]);

                ids.Clear();

                for (i = 0; i < phaseCount; i++)
                {
                    String keyData = SVUtility.SafeToString(this.Request["Key_" + i]);

                    ids.Add(keyData);
                }

                // All four companion arrays take their length from keys, so ProjectItemCount alone
                // decides how many project items exist.
                String[] keys = (String[])ids.ToArray(typeof(String));
                String[] values = new String[keys.Length];
                int[] itemDataTypes = new int[keys.Length];
                bool[] isIncludeInWebParts = new bool[keys.Length];
                int[] itemTypes = new int[keys.Length];

                for (i = 0; i < values.Length; i++)
                {
                    // Values are kept raw; ItemDataType_i and ItemType_i go through
                    // Convert.ToInt32, so a missing field gives 0 and non-numeric text throws
                    // FormatException.
                    values[i] = this.Request["Value_" + i];

                    String temp = this.Request["ItemDataType_" + i];

                    itemDataTypes[i] = Convert.ToInt32(temp);

                    temp = this.Request["IsIncludeInWebPart_" + i];

                    // A checkbox without a value attribute posts "on" when checked and nothing
                    // when unchecked, so only "on" counts as true.
                    isIncludeInWebParts[i] = (temp == "on");
                    
                    temp = this.Request["ItemType_" + i];

                    itemTypes[i] = Convert.ToInt32(temp);
                }

                this.executor.Keys = keys;
                this.executor.Values = values;
                this.executor.ItemDataTypes = itemDataTypes;
                // The IsIncludeInWebPart_i checkboxes feed IsIncludeInSummarys, which
                // GetPhaseGateData writes back as ShowInWebPart.
                this.executor.IsIncludeInSummarys = isIncludeInWebParts;
                this.executor.ItemTypes = itemTypes;

                ids.Clear();

                // phaseCount now holds the phase data column count.
                phaseCount = Convert.ToInt32(this.Request["PhaseDataCount"]);

                for (i = 0; i < phaseCount; i++)
                {
                    String keyData = SVUtility.SafeToString(this.Request["PhaseKey_" + i]);

                    ids.Add(keyData);
                }

                // PhaseDataCount alone sets the length of the three phase-key arrays, as
                // ProjectItemCount did for project items.
                String[] phaseKeys = (String[])ids.ToArray(typeof(String));
                int[] phaseItemDataTypes = new int[phaseKeys.Length];
                bool[] isPhaseKeyIncludeInWebParts = new bool[phaseKeys.Length];

                for (i = 0; i < phaseKeys.Length; i++)
                {
                    String temp = this.Request["PhaseItemDataType_" + i];

                    phaseItemDataTypes[i] = Convert.ToInt32(temp);

                    temp = this.Request["IsPhaseKeyIncludeInWebPart_" + i];

                    // Same checkbox rule as above: only "on" counts as included.
                    isPhaseKeyIncludeInWebParts[i] = (temp == "on");
                }

                this.executor.PhaseKeys = phaseKeys;
                this.executor.PhaseKeyItemTypes = phaseItemDataTypes;
                this.executor.IsIncludePhaseKeyInWebPart = isPhaseKeyIncludeInWebParts;
            }
        }

        /// <summary>
        /// Serializes the executor with XmlSerializer and writes the XML twice through one context.
        /// The first insert is a service entry under the operation name phasegatecreate, with the
        /// executor's assembly and type names; the second is a phase-gate entry. Both use the
        /// context's connection and transaction. XmlSerializer writes only public fields and
        /// read/write properties, so only those survive the round trip.
        /// </summary>
        private void WriteData()
        {
            trace_logger.Entering();

            XmlSerializer serializer = new XmlSerializer(typeof(PhaseGateCreateExecutor));

            TextWriter textWriter = new StringWriter();

            serializer.Serialize(textWriter, executor);
            
            // Closing a StringWriter leaves its buffer readable, so ToString still returns the
            // complete XML.
            textWriter.Close();

            String xmlString = textWriter.ToString();
            
            // Log details
            if (logger.IsDebugEnabled)
            {
                logger.Debug("XML: {0}", xmlString);
            }

            // The context wrapper is disposed when this block ends, after both inserts.
            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper())
            {
                WFContext context = contextWrapper.GetContext();
                
                // The service utility takes a service context built from the workflow context's
                // connection and transaction.
                SVServiceContext serviceContext = new SVServiceContext(context.getConn(), context.getTransaction());

                SVServiceUtility.InsertServiceEntry(
                    serviceContext,
                    DateTime.Now,
                    "phasegatecreate",
                    xmlString,
                    "ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68",
                    "ZenteVex.Service.PhaseGateCreateExecutor",
                    0);

                // Page_Load loads phase-gate entries by ID through GetPhaseGateEntry and
                // deserializes their Xml column into an executor.
                SVServiceUtility.InsertPhaseGateEntry(context.getConn(), context.getTransaction(), xmlString);
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Returns a JavaScript statement declaring PHASE_GATE_DATA that mirrors the executor:
        /// project items, phase data columns and phases, each phase with its process, form, form
        /// map and support items. Strings are HTML-encoded, then script-encoded, to sit inside
        /// double-quoted literals. Form bytes are written as Base64, which MarshallData decodes on
        /// the next post. Without an executor it returns a fixed skeleton. The method is protected,
        /// so the class ASP.NET generates from the page markup can call it.
        /// </summary>
        protected String GetPhaseGateData()
        {
            trace_logger.Entering();

            // Fallback when executor is null: the same top-level shape as the generated text, with
            // all strings and all lists empty.
            String result = "\r\nvar PHASE_GATE_DATA =\r\n{\r\n    Name: \"\",\r\n    Description: \"\",\r\n    Url: \"\",\r\n    StartDate: \"\",\r\n    NameTemplates:\r\n    {\r\n        Filename: \"\",\r\n        Data: \"\"\r\n    },\r\n    ProjectItems:\r\n    [\r\n    ],\r\n    PhaseData:\r\n    [\r\n    ],\r\n    Phases:\r\n    [\r\n    ]\r\n};\r\n";

            if (executor != null)
            {
                StringWriter sw = new StringWriter();

                sw.WriteLine("var PHASE_GATE_DATA =");
                sw.WriteLine("{");
                // Each string is HTML-encoded first and then script-encoded, so quotes and
                // backslashes in the value cannot end the JavaScript string early.
                sw.WriteLine("\tName: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(SVUtility.SafeToString(executor.Title))) + "\",");
                sw.WriteLine("\tDescription: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(SVUtility.SafeToString(executor.Description))) + "\",");
                sw.WriteLine("\tUrl: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(SVUtility.SafeToString(executor.Site))) + "\",");
                sw.WriteLine("\tStartDate: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(SVUtility.SafeToString(executor.StartDate))) + "\",");
                sw.WriteLine("\tNameTemplates:");
                sw.WriteLine("\t{");
                sw.WriteLine("\t\tFilename: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(executor.NameTemplatesFilename)) + "\",");
                sw.WriteLine("\t\tData: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(executor.NameTemplates)) + "\"");
                sw.WriteLine("\t},");
                sw.WriteLine("\tProjectItems:");
                sw.WriteLine("\t[");
                // Keys drives the loop, and Values, ItemTypes, ItemDataTypes and
                // IsIncludeInSummarys are read at the same index, so they must be at least as
                // long.
                if (executor.Keys != null && executor.Keys.Length > 0)
                {
                    for (int i = 0; i < executor.Keys.Length; i++)
                    {
                        sw.WriteLine("\t\t{");
                        sw.WriteLine("\t\t\tKey: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(SVUtility.SafeToString(executor.Keys[i]))) + "\",");
                        sw.WriteLine("\t\t\tValue: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(SVUtility.SafeToString(executor.Values[i]))) + "\",");
                        sw.WriteLine("\t\t\tItemType: " + executor.ItemTypes[i] + ",");
                        sw.WriteLine("\t\t\tItemDataType: " + executor.ItemDataTypes[i] + ",");
                        // bool.ToString gives True or False; ToLower turns that into the
                        // JavaScript literal true or false.
                        sw.WriteLine("\t\t\tShowInWebPart: " + executor.IsIncludeInSummarys[i].ToString().ToLower());
                        sw.Write("\t\t}");
                        // A comma follows every element but the last, since the separator is
                        // written after each closing brace; this keeps the array literal free of a
                        // trailing comma.
                        if (i < executor.Keys.Length - 1)
                        {
                            sw.WriteLine(",");
                        }
                        else
                        {
                            sw.WriteLine("");
                        }
                    }
                }
                sw.WriteLine("\t],");
                sw.WriteLine("\tPhaseData:");
                sw.WriteLine("\t[");
                // PhaseKeys, PhaseKeyItemTypes and IsIncludePhaseKeyInWebPart must all be non-null
                // and equally long here, since they are read with one index and no null check.
                for (int i = 0; i < executor.PhaseKeys.Length; i++)
                {
                    sw.WriteLine("\t\t{");
                    sw.WriteLine("\t\t\tColumn: \"" + SPEncode.ScriptEncode(executor.PhaseKeys[i]) + "\",");
                    sw.WriteLine("\t\t\tItemDataType: " + executor.PhaseKeyItemTypes[i] + ",");
                    sw.WriteLine("\t\t\tIncludeInView: " + executor.IsIncludePhaseKeyInWebPart[i].ToString().ToLower());
                    sw.Write("\t\t}");
                    if (i < executor.PhaseKeys.Length - 1)
                    {
                        sw.WriteLine(",");
                    }
                    else
                    {
                        sw.WriteLine("");
                    }
                }
                sw.WriteLine("\t],");
                sw.WriteLine("\tPhases:");
                sw.WriteLine("\t[");
                if (executor.StepNames != null && executor.StepNames.Length > 0)
                {
                    for (int i = 0; i < executor.StepNames.Length; i++)
                    {
                    sw.WriteLine("\t\t{");
                    sw.WriteLine("\t\t\tName: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(SVUtility.SafeToString(executor.StepNames[i]))) + "\",");
                    sw.WriteLine("\t\t\tLinkDescription: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(SVUtility.ScriptEncode(executor.LinkDescriptions[i]))) + "\",");
                    sw.WriteLine("\t\t\tProcess:");
                    sw.WriteLine("\t\t\t{");
                    sw.WriteLine("\t\t\t\tFilename: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(SVUtility.SafeToString(executor.ProcessFilenames[i]))) + "\",");
                    sw.WriteLine("\t\t\t\tData: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(SVUtility.SafeToString(executor.Processes[i]))) + "\"");
                    sw.WriteLine("\t\t\t},");
                    sw.WriteLine("\t\t\tForm:");
                    sw.WriteLine("\t\t\t{");
                    sw.WriteLine("\t\t\t\tFilename: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(SVUtility.SafeToString(executor.FormFilenames[i]))) + "\",");
                    sw.WriteLine("\t\t\t\tName: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(SVUtility.SafeToString(executor.FormNames[i]))) + "\",");
                    // A null or empty form becomes an empty Data string; otherwise the bytes go
                    // out as Base64 and return as the Form_i field on the next post.
                    if (executor.Forms[i] != null && executor.Forms[i].Length > 0)
                    {
                        sw.WriteLine("\t\t\t\tData: \"" + Convert.ToBase64String(executor.Forms[i]) + "\"");
                    }
                    else
                    {
                        sw.WriteLine("\t\t\t\tData: \"\"");
                    }
                    sw.WriteLine("\t\t\t},");
                    sw.WriteLine("\t\t\tFormMap:");
                    sw.WriteLine("\t\t\t[");
                    // A phase with no map rows, as AddPhase creates, still gets MAP_COUNT blank
                    // rows, so the page shows the usual number of inputs and the next post sends
                    // MAP_COUNT pairs.
                    if (executor.FormMapKeys[i].Length == 0)
                    {
                        for (int j = 0; j < MAP_COUNT; j++)
                        {
                            sw.WriteLine("\t\t\t\t{");
                            sw.WriteLine("\t\t\t\t\tKey: \"\",");
                            sw.WriteLine("\t\t\t\t\tValue: \"\"");
                            sw.WriteLine("\t\t\t\t}");
                            if (j < MAP_COUNT - 1)
                            {
                                sw.WriteLine(",");
                            }
                            else
                            {
                                sw.WriteLine("");
                            }
                        }
                    }
                    else
                    {
                        // Values are read at the same positions as keys, so FormMapValues[i] must
                        // be at least as long as FormMapKeys[i].
                        for (int j = 0; j < executor.FormMapKeys[i].Length; j++)
                        {
                            sw.WriteLine("\t\t\t\t{");
                            sw.WriteLine("\t\t\t\t\tKey: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(executor.FormMapKeys[i][j])) + "\",");
                            sw.WriteLine("\t\t\t\t\tValue: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(executor.FormMapValues[i][j])) + "\"");
                            sw.WriteLine("\t\t\t\t}");
                            if (j < executor.FormMapKeys[i].Length - 1)
                            {
                                sw.WriteLine(",");
                            }
                            else
                            {
                                sw.WriteLine("");
                            }
                        }
                    }
                    sw.WriteLine("\t\t\t],");
                    sw.WriteLine("\t\t\tSupport:");
                    sw.WriteLine("\t\t\t[");
                    // The support list is empty when SupportProcesses has no entry for this phase;
                    // otherwise its length for phase i sets the item count, and the other support
                    // arrays are read at [i][j].
                    if (executor.SupportProcesses != null && executor.SupportProcesses.Length > i)
                    {
                        for (int j = 0; j < executor.SupportProcesses[i].Length; j++)
                        {
                            sw.WriteLine("\t\t\t\t{");
                            sw.WriteLine("\t\t\t\t\tLinkDescription: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(executor.SupportLinkDescriptions[i][j])) + "\",");
                            // Written as a plain number, the 0 to 3 bit set that MarshallData
                            // builds from the After and During fields.
                            sw.WriteLine("\t\t\t\t\tDisplay: " + executor.SupportDisplays[i][j] + ",");
                            sw.WriteLine("\t\t\t\t\tProcess:");
                            sw.WriteLine("\t\t\t\t\t{");
                            sw.WriteLine("\t\t\t\t\t\tFilename: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(executor.SupportProcessFilenames[i][j])) + "\",");
                            sw.WriteLine("\t\t\t\t\t\tData: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(executor.SupportProcesses[i][j])) + "\"");
                            sw.WriteLine("\t\t\t\t\t},");
                            sw.WriteLine("\t\t\t\t\tForm:");
                            sw.WriteLine("\t\t\t\t\t{");
                            sw.WriteLine("\t\t\t\t\t\tFilename: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(executor.SupportFormFilenames[i][j])) + "\",");
                            sw.WriteLine("\t\t\t\t\t\tName: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(SVUtility.SafeToString(executor.SupportFormNames[i][j]))) + "\",");
                            if (executor.SupportForms[i][j] != null && executor.SupportForms[i][j].Length > 0)
                            {
                                sw.WriteLine("\t\t\t\t\t\tData: \"" + Convert.ToBase64String(executor.SupportForms[i][j]) + "\"");
                            }
                            else
                            {
                                sw.WriteLine("\t\t\t\t\t\tData: \"\"");
                            }
                            sw.WriteLine("\t\t\t\t\t},");
                            sw.WriteLine("\t\t\t\t\tFormMap:");
                            sw.WriteLine("\t\t\t\t\t[");
                            // Blank MAP_COUNT rows stand in when the phase has no map rows at all
                            // or this item's row is empty.
                            if (executor.SupportFormMapKeys[i].Length == 0 || executor.SupportFormMapKeys[i][j].Length == 0)
                            {
                                for (int k = 0; k < MAP_COUNT; k++)
                                {
                                    sw.WriteLine("\t\t\t\t{");
                                    sw.WriteLine("\t\t\t\t\tKey: \"\",");
                                    sw.WriteLine("\t\t\t\t\tValue: \"\"");
                                    sw.WriteLine("\t\t\t\t}");
                                    if (k < MAP_COUNT - 1)
                                    {
                                        sw.WriteLine(",");
                                    }
                                    else
                                    {
                                        sw.WriteLine("");
                                    }
                                }
                            }
                            else
                            {
                                for (int k = 0; k < executor.SupportFormMapKeys[i][j].Length; k++)
                                {
                                    sw.WriteLine("\t\t\t\t\t\t{");
                                    sw.WriteLine("\t\t\t\t\t\t\tKey: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(executor.SupportFormMapKeys[i][j][k])) + "\",");
                                    sw.WriteLine("\t\t\t\t\t\t\tValue: \"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(executor.SupportFormMapValues[i][j][k])) + "\"");
                                    sw.WriteLine("\t\t\t\t\t\t}");
                                    if (k < executor.SupportFormMapKeys[i][j].Length - 1)
                                    {
                                        sw.WriteLine(",");
                                    }
                                    else
                                    {
                                        sw.WriteLine("");
                                    }
                                }
                            }
                            sw.WriteLine("\t\t\t\t\t]");
                            sw.Write("\t\t\t\t}");
                            if (j < executor.SupportProcesses[i].Length - 1)
                            {
                                sw.WriteLine(",");
                            }
                            else
                            {
                                sw.WriteLine("");
                            }
                        }
                    }
                    sw.WriteLine("\t\t\t]");
                    sw.Write("\t\t}");
                    // StepNames decides where the last comma goes, so the other phase arrays are
                    // expected to match its length.
                    if (i < executor.StepNames.Length - 1)
                    {
                        sw.WriteLine(",");
                    }
                    else
                    {
                        sw.WriteLine("");
                    }
                    }
                }
                sw.WriteLine("\t]");
                sw.WriteLine("};");

                sw.Close();

                result = sw.ToString();
            }

            // Log details
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", result);
            }

            trace_logger.Exiting();

            return result;
        }

        /// <summary>
        /// Fills the executor for this request. With an Operation, MarshallData rebuilds it from
        /// the form and Process applies the edit or save. Otherwise, with an ID, it is deserialized
        /// from the stored phase-gate XML. Operation wins when both are present; with neither,
        /// executor stays null and GetPhaseGateData falls back to its skeleton.
        /// </summary>
        private void Page_Load(object sender, EventArgs ev)
        {
            trace_logger.Entering();

            if (this.Request["Operation"] != null && this.Request["Operation"].Length > 0)
            {
                this.MarshallData();
                this.Process();
            }
            else if (this.Request["ID"] != null && this.Request["ID"].Length > 0)
            {
                using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper())
                {
                    WFContext context = contextWrapper.GetContext();

                    // The ID must parse as a 64-bit integer; Convert.ToInt64 throws
                    // FormatException otherwise.
                    System.Data.DataTable data = SVServiceUtility.GetPhaseGateEntry(context.getConn(), context.getTransaction(), Convert.ToInt64(this.Request["ID"]));

                    // Only the first row is used; when no row comes back, executor stays null.
                    if (data != null && data.Rows.Count > 0)
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(PhaseGateCreateExecutor));

                        // The Xml column is cast straight to String, which throws
                        // InvalidCastException if the column holds DBNull.
                        TextReader textWriter = new StringReader((String)data.Rows[0]["Xml"]);

                        // Process does not run on this path, so the stored definition is shown
                        // unchanged.
                        this.executor = (PhaseGateCreateExecutor)serializer.Deserialize(textWriter);
                    }
                }
            }

            logger.Info("About to get the Source.");

            String sourceUrl = this.Request["Source"];

            logger.Info("Got the Source.");

            // On a postback with a Source URL, the browser is sent back to it after any edit or
            // save above. Response.Redirect(string) ends the response by throwing
            // ThreadAbortException, so the log line after it and the Exiting trace below are not
            // reached.
            if (IsPostBack && sourceUrl != null && sourceUrl.Length > 0)
            {
                logger.Info("About to redirect.");
                Response.Redirect(sourceUrl);
                logger.Info("Did redirect.");
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Attaches Page_Load to the Load event during initialization, before the base class raises
        /// Init.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            this.InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent()
        {
            this.Load += new System.EventHandler(this.Page_Load);
        }
    }
}
