<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.ReportsPage, ZenteVex" %>
<%@ Register TagPrefix="ZenteVex" TagName="ReportControl" Src="reportcontrol.zentevex.ascx" %>
<script runat="server">
// The report control reads the workflow configuration and database of the current web.
protected override void OnLoad(EventArgs e) { SVReport.SharePointSite = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(Context).Url; base.OnLoad(e); }
</script>
<html>
<head><title>Reports</title>
<%= GetCustomCss() %>
</head>
<body>
<form id="SVForm" method="post" runat="server">
<ZenteVex:ReportControl ID="SVReport" runat="server" />
</form>
</body>
</html>
