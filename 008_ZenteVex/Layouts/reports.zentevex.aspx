<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.ReportsPage, ZenteVex" %>
<%@ Register TagPrefix="ZenteVex" TagName="ReportControl" Src="reportcontrol.zentevex.ascx" %>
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
