<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.Admin.Page.MainPage, SVAdmin" %>
<%-- The sections and modules come from admin.xml beside this page. --%>
<html>
<head><title>ZenteVex Administration</title></head>
<body>
<%= GetMarkup() %>
</body>
</html>
