<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.RevertPage, ZenteVex" %>
<html>
<head><title>Revert</title></head>
<body>
<p><%= Server.HtmlEncode(Message) %></p>
</body>
</html>
