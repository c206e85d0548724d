<%@ Page Language="C#" AutoEventWireup="true" Inherits="ZenteVex.SharePoint.Page.GraphicalHistoryPage, ZenteVex" %>
<html>
<head><title>Graphical history</title></head>
<body>
<%= GetMarkup() %>
</body>
</html>
