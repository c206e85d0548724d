<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.ExportAssignmentsSelectPage, ZenteVex" %>
<html>
<head><title>Export assignments</title>
<%= GetCustomCss() %>
</head>
<body>
<form method="post" action="add_export_subscription.zentevex.aspx">
<%= GetListSelectionMarkup() %>
<%= GetFilteringMarkup() %>
<%= GetExportTimeMarkup() %>
<input type="submit" value="Subscribe">
</form>
</body>
</html>
