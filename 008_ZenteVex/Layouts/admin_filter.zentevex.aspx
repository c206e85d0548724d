<%@ Page Language="C#" AutoEventWireup="true" Inherits="ZenteVex.SharePoint.Page.AdminFilterPage, ZenteVex" %>
<html>
<head><title>Filter</title></head>
<body>
<%= GetDistinctValues() %>
</body>
</html>
