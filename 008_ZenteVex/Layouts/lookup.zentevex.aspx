<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.LookupPage, ZenteVex" %>
<html>
<head><title>Lookup</title></head>
<body>
<%= GetMarkup() %>
</body>
</html>
