<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.ExportAssignmentsPage, ZenteVex" %>
<html>
<head><title>Export assignments</title></head>
<body>
<%= GetMarkup() %>
</body>
</html>
