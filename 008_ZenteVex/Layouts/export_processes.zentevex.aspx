<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.ExportProcessesPage, ZenteVex" %>
<html>
<head><title>Export processes</title></head>
<body>
<%= GetMarkup() %>
</body>
</html>
