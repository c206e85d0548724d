<%@ Page Language="C#" AutoEventWireup="true" Inherits="ZenteVex.SharePoint.Page.WorkflowPageBase, ZenteVex" %>
<html>
<head><title>Error</title></head>
<body>
<%-- The message page that the pages redirect to: error.zentevex.aspx?Source=<return url>&Error=<message> --%>
<h3>Error</h3>
<p><%= Server.HtmlEncode(Request["Error"]) %></p>
<p><a href="<%= Server.HtmlEncode(Request["Source"] ?? "") %>">Back</a></p>
</body>
</html>
