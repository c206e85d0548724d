namespace ZenteVex.SharePoint.Page
{
  using System;
  using System.Web;
  using System.Web.UI;
  using System.Web.UI.HtmlControls;
  using System.Web.UI.WebControls;
  using ZenteVex.SVCore;
  using ZenteVex.SharePoint.Impl;
  using ZenteVex.WorkFlow;

  /// <summary>
  /// Popup calendar whose day links write the chosen date back into a field of the opener window
  /// instead of posting back.
  /// </summary>
  public class DatePicker : WorkflowPageBase
  {
    protected System.Web.UI.WebControls.Calendar Calendar1;

    private void Page_Load(object sender, System.EventArgs e)
    {
    }

    protected override void OnInit(EventArgs e)
    {
      //
      // CODEGEN: This call is required by the ASP.NET Web Form Designer.
      //
      InitializeComponent();
      base.OnInit(e);
    }

    /// <summary>
    ///		Required method for Designer support - do not modify
    ///		the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      Calendar1.DayRender += new System.Web.UI.WebControls.DayRenderEventHandler(this.Calendar1_DayRender);
      this.Load += new System.EventHandler(this.Page_Load);
    }

    private void Calendar1_DayRender(object sender, DayRenderEventArgs e)
    {
      string pattern = Request["SVDateFormat"];
      // Clearing the cell drops the Calendar's own day link, so no postback happens when a day is
      // clicked.
      e.Cell.Controls.Clear();
      HtmlGenericControl control = new HtmlGenericControl();
      control.TagName = "a";
      control.InnerText = e.Day.DayNumberText;
      // The field query value must be present: a missing one makes the Replace below throw.
      string id = Request.QueryString["field"];
      id = id.Replace("SVID", "SV"); // old NamedValue ClientId could have SVID, new should be SV
      // Puts the date, formatted with the SVDateFormat pattern, into the opener's field, fires
      // that field's onchange and closes the popup. Both values pass through ToScriptString
      // because they sit inside single-quoted script literals.
      control.Attributes.Add("href", String.Format("javascript:window.opener.document.getElementById('{0}').value = '{1}'; window.opener.document.getElementById('{0}').onchange(); window.close();", ToScriptString(id), ToScriptString(e.Day.Date.ToString(pattern))));
      if (e.Day.IsSelected)
      {
        control.Attributes.Add("style", Calendar1.SelectedDayStyle.ToString());
      }
      e.Cell.Controls.Add(control);
    }

    private static string ToScriptString(string value)
    {
      // javascript: URLs are percent-decoded before the script runs
      return HttpUtility.JavaScriptStringEncode(value).Replace("%", "\\u0025");
    }

    public DatePicker()
    {
    }
  }
}
