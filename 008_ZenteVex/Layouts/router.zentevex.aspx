<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.RouterPage, ZenteVex" %>
<%@ Import Namespace="ZenteVex.Model" %>
<html>
<head><title>Route document</title></head>
<body>
<form id="SVForm" method="post" runat="server">
<p>Comments<br><textarea name="SVRouterProcessComments" rows="3" cols="60"></textarea></p>
<table>
<tr><td>Step</td><td><select name="SVRouterStepType0"><option value="1">Activity</option><option value="2">Approval</option><option value="3">Notification</option></select></td></tr>
<tr><td>Approval</td><td><select name="SVRouterApprovalType0"><option value="1">Unanimous</option><option value="2">Single approval</option><option value="3">Single rejection</option><option value="4">Approved vote</option><option value="5">Rejected vote</option></select>
  <input type="text" name="SVRouterAmount0" size="3"></td></tr>
<tr><td>Message</td><td><input type="text" name="SVRouterMessage0"></td></tr>
<tr><td>Comments</td><td><input type="text" name="SVRouterStepComments0"></td></tr>
<tr><td>Due in (days)</td><td><input type="text" name="SVRouterDueIn0" size="3"></td></tr>
<tr><td>Allow replacement</td><td><input type="checkbox" name="SVRouterAllowReplacement0" value="true"></td></tr>
<tr><td>Participant</td><td><select name="SVRouterUser0_0">
<% foreach (ISVUser u in Users) { %><option value="<%= u.ID %>"><%= Server.HtmlEncode(u.Name) %></option><% } %>
</select></td></tr>
</table>
<input type="submit" value="Start">
<%= GetDebuggingMarkup() %>
</form>
</body>
</html>
