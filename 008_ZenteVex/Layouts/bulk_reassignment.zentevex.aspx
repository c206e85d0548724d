<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.BulkReassignmentPage, ZenteVex" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<head><title>Bulk reassignment</title></head>
<body>
<form id="SVForm" method="post" runat="server">
<script language="javascript"><%= AlertMessage %></script>
<table>
<tr><td>From</td><td><SharePoint:PeopleEditor ID="From" runat="server" MultiSelect="false" /></td></tr>
<tr><td>To</td><td><SharePoint:PeopleEditor ID="To" runat="server" MultiSelect="false" /></td></tr>
</table>
<input type="hidden" name="Source" value="<%= Server.HtmlEncode(GetSource() ?? "") %>">
<input type="submit" name="OK" value="OK">
<input type="submit" name="Cancel" value="Cancel">
</form>
</body>
</html>
