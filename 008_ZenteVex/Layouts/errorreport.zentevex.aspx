<%@ Page Language="C#" AutoEventWireup="true" Inherits="ZenteVex.SharePoint.Page.ErrorReportPage, ZenteVex" %>
<html>
<head><title>Error report</title></head>
<body>
<form id="SVForm" method="post" runat="server">
<h3>An error occurred</h3>
<p><%= Server.HtmlEncode(ErrorMessage) %></p>
<h4>Stack trace</h4>
<p><%= StackTrace_html %></p>
<h4>Trace</h4>
<p><%= LogTrace_html %></p>
<textarea rows="10" cols="100" readonly="readonly"><%= Server.HtmlEncode(ErrorMessage + "\r\n" + StackTrace + "\r\n" + LogTrace) %></textarea>
</form>
</body>
</html>
