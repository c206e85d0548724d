<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.HistoryPage, ZenteVex" %>
<%@ Import Namespace="ZenteVex.Model" %>
<%@ Register TagPrefix="ZenteVex" Namespace="ZenteVex.SharePoint.Control" Assembly="ZenteVex" %>
<html>
<head><title>History</title></head>
<body>
<form id="SVForm" method="post" runat="server">
<ZenteVex:HistoryMenuControl ID="SVHistoryMenu" runat="server" />
<%= GetItemNameMarkup() %>
<table width="100%" cellpadding="2" cellspacing="0">
<tr><th>Process</th><th>Status</th><th>Started</th><th>Completed</th></tr>
<% for (int i = 0; ProcessRows != null && i < ProcessRows.Count; i++) { IWorkflowProcessDataRow p = (IWorkflowProcessDataRow)ProcessRows[i]; %>
<tr><td><%= Server.HtmlEncode(p.ProcessName) %></td><td><%= Server.HtmlEncode(p.ProcessStatus) %></td><td><%= p.CreationDate %></td><td><%= p.CompletionDate %></td></tr>
<% if (Rows != null && i < Rows.Count) { IWorkflowAssignmentDataRowCollection a = Rows[i]; for (int j = 0; j < a.Count; j++) { %>
<tr><td>&nbsp;&nbsp;<%= Server.HtmlEncode(a[j].ActivityName) %></td><td><%= Server.HtmlEncode(a[j].ActorName) %>: <%= Server.HtmlEncode(a[j].AssignmentStatus) %></td><td><%= a[j].AssignedDate %></td><td><%= a[j].CompletionDate %></td></tr>
<tr><td></td><td colspan="3"><%= Server.HtmlEncode(a[j].AssignmentNote) %></td></tr>
<% } } } %>
</table>
<%= GetSwimLaneMarkup() %>
</form>
</body>
</html>
