/*
 * Lists phase gate entries as an HTML table and deletes one entry when the page posts back with an
 * ID. GetMarkup writes a header row and then one row per entry into a string, with a link to the
 * entry's own page and a Delete link that calls the client-side SVOnDelete. Page_Load is wired to
 * the Load event in InitializeComponent. Because Load comes before rendering in the page
 * lifecycle, a deletion is done before any later GetMarkup call in the same request reads the
 * entries. Each method opens and disposes its own context wrapper.
 */
namespace ZenteVex.Admin.Page {
  using System;
  using System.Data;
  using System.Web;
  using System.Web.Security;
  using System.Web.UI;
  using System.Web.UI.WebControls;
  using System.Web.UI.HtmlControls;
  using System.Reflection;
  using System.Diagnostics;
  using System.IO;
  using System.Data.SqlClient;
  using ZenteVex.SVCore;
  using ZenteVex.WorkFlow;
  using ZenteVex.SharePoint.Impl;
  using ZenteVex.Service;

  public class PhaseGateListPage : System.Web.UI.Page {
    private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString ());
    /// <summary>
    /// The "Trace." prefix gives the Entering and Exiting calls in both methods a logger category
    /// separate from the plain one.
    /// </summary>
    private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

    /// <summary>
    /// The result is returned as a string. The casts require ID to be a long, Name and Site to be
    /// strings and both dates to be DateTime, so a DBNull in any of those columns throws
    /// InvalidCastException.
    /// </summary>
    protected string GetMarkup () {
      trace_logger.Entering();
      StringWriter sw = new StringWriter();
      HtmlTextWriter writer = new HtmlTextWriter(sw);
      writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "5");
      writer.AddAttribute(HtmlTextWriterAttribute.Border, "1");
      writer.RenderBeginTag(HtmlTextWriterTag.Table);
      // Six header cells; the last is blank and sits above the Delete links.
      writer.RenderBeginTag(HtmlTextWriterTag.Tr);
      writer.RenderBeginTag(HtmlTextWriterTag.Th);
      writer.Write("Name");
      writer.RenderEndTag();
      writer.RenderBeginTag(HtmlTextWriterTag.Th);
      writer.Write("Description");
      writer.RenderEndTag();
      writer.RenderBeginTag(HtmlTextWriterTag.Th);
      writer.Write("Creation Date");
      writer.RenderEndTag();
      writer.RenderBeginTag(HtmlTextWriterTag.Th);
      writer.Write("Start Date");
      writer.RenderEndTag();
      writer.RenderBeginTag(HtmlTextWriterTag.Th);
      writer.Write("Site");
      writer.RenderEndTag();
      writer.RenderBeginTag(HtmlTextWriterTag.Th);
      writer.Write("&nbsp;");
      writer.RenderEndTag();
      writer.RenderEndTag();
      using (ContextWrapper context_wrapper = SVUtility.GetContextWrapper()) {
        WFContext wf_context = context_wrapper.GetContext ();
        DataTable phase_gate_entries = SVServiceUtility.GetPhaseGateEntries(wf_context.getConn(), wf_context.getTransaction());
        for (int i=0; i<phase_gate_entries.Rows.Count; i++) {
          writer.RenderBeginTag(HtmlTextWriterTag.Tr);
          writer.RenderBeginTag(HtmlTextWriterTag.Td);
          // AddAttribute queues attributes for the next RenderBeginTag, so it must come first. For
          // example, ID 42 gives the href "phase_gate.aspx?ID=42".
          writer.AddAttribute(HtmlTextWriterAttribute.Href, "phase_gate.aspx?ID=" + (long)phase_gate_entries.Rows[i]["ID"]);
          writer.RenderBeginTag(HtmlTextWriterTag.A);
          writer.WriteEncodedText((string)phase_gate_entries.Rows[i]["Name"]);
          writer.RenderEndTag();
          writer.RenderEndTag();
          writer.RenderBeginTag(HtmlTextWriterTag.Td);
          // "as string" turns DBNull into null, and the empty cell then gets a non-breaking space
          // so the bordered cell still draws.
          string desc = phase_gate_entries.Rows[i]["Description"] as string;
          if (desc == null || desc.Length == 0) writer.Write("&nbsp;");
          else writer.WriteEncodedText(desc);
          writer.RenderEndTag();
          writer.RenderBeginTag(HtmlTextWriterTag.Td);
          // ToString with no format uses the current culture's date format.
          writer.Write(((DateTime)phase_gate_entries.Rows[i]["CreationDate"]).ToString ());
          writer.RenderEndTag();
          writer.RenderBeginTag(HtmlTextWriterTag.Td);
          writer.Write(((DateTime)phase_gate_entries.Rows[i]["StartDate"]).ToString ());
          writer.RenderEndTag();
          writer.RenderBeginTag(HtmlTextWriterTag.Td);
          writer.WriteEncodedText((string)phase_gate_entries.Rows[i]["Site"]);
          writer.RenderEndTag();
          writer.RenderBeginTag(HtmlTextWriterTag.Td);
          writer.AddAttribute(HtmlTextWriterAttribute.Href, "#");
          // For ID 42 this writes "javascript:SVOnDelete(42);return false;"; returning false stops
          // the browser following the "#" href.
          writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "javascript:SVOnDelete(" + phase_gate_entries.Rows[i]["ID"] + ");return false;");
          writer.RenderBeginTag(HtmlTextWriterTag.A);
          writer.Write("Delete");
          writer.RenderEndTag();
          writer.RenderEndTag();
          writer.RenderEndTag();
        }
      }
      // Closes the table opened before the header row, after the context wrapper has already been
      // disposed.
      writer.RenderEndTag();

      writer.Close();

      string result = sw.ToString ();
      trace_logger.Exiting();
      return result;
    }

    private void Page_Load(object sender, System.EventArgs ev) {
      trace_logger.Entering();
      // Only a postback with a non-empty ID deletes; a first request carrying ?ID is ignored.
      // Convert.ToInt64 throws on non-numeric or out-of-range text.
      if (this.IsPostBack && Request["ID"] != null && Request["ID"].Length > 0) {
        long phase_gate_id = Convert.ToInt64(Request["ID"]);
        using (ContextWrapper context_wrapper = SVUtility.GetContextWrapper()) {
          WFContext wf_context = context_wrapper.GetContext ();
          SVServiceUtility.DeletePhaseGateEntry(wf_context.getConn(), wf_context.getTransaction(), phase_gate_id);
        }
      }
      trace_logger.Exiting();
    }

    #region Web Form Designer generated code

    /// <summary>
    /// Raise the Init event.
    /// </summary>
    /// <param name="e"></param>
    protected override void OnInit(EventArgs e) {
      //
      // CODEGEN: This call is required by the ASP.NET Web Form Designer.
      //
      InitializeComponent();
      base.OnInit(e);
    }

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent () {
      // Without this subscription Page_Load never runs and no deletion happens.
      this.Load += new System.EventHandler(this.Page_Load);
    }
    #endregion
  }
}
