<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.AddDelegationSelectUserPage, ZenteVex" %>
<html>
<head><title>Add delegation</title></head>
<body>
<form id="SVForm" method="post" runat="server">
<%-- add_delegation_select_user.zentevex.aspx?MatchUser=<name>&startdate=..&enddate=..&type=..&key=..&value=..: one match is added at once, several are offered here. --%>
<p>To <%= GetMarkup() %></p>
<% foreach (string f in new string[] { "startdate", "enddate", "type", "key", "value", "Source" }) { %><input type="hidden" name="<%= f %>" value="<%= Server.HtmlEncode(Request[f] ?? "") %>"><% } %>
<input type="submit" value="Add">
</form>
</body>
</html>
