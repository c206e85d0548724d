<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.Admin.Page.IndexPage, SVAdmin" %>
<html>
<head><title>ZenteVex Administration</title></head>
<body>
<%= GetMarkup() %>
<p><a href="main.aspx">Administration</a></p>
</body>
</html>
