<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.EditAssignmentPage, ZenteVex" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<head><title>Edit assignment</title></head>
<body>
<form id="SVForm" method="post" runat="server">
<table>
<tr><td>Process</td><td><%= Row == null ? "" : Server.HtmlEncode(Row.ProcessName) %></td></tr>
<tr><td>Activity</td><td><%= Row == null ? "" : Server.HtmlEncode(Row.ActivityName) %></td></tr>
<tr><td>Assigned to</td><td><SharePoint:PeopleEditor ID="assignedUser" runat="server" MultiSelect="false" /></td></tr>
<tr><td>Comments</td><td><textarea name="SVComments" rows="4" cols="60"></textarea></td></tr>
</table>
<% if (IsApproval) { %>
<asp:Button ID="ApproveButton" runat="server" Text="Approve" OnClick="ApproveButton_Click" />
<asp:Button ID="RejectButton" runat="server" Text="Reject" OnClick="RejectButton_Click" />
<% } else { %>
<asp:Button ID="CompleteButton" runat="server" Text="Complete" OnClick="CompleteButton_Click" />
<% } %>
<asp:Button ID="SaveButton" runat="server" Text="Save" OnClick="SaveButton_Click" />
<asp:Button ID="CancelButton" runat="server" Text="Cancel" OnClick="CancelButton_Click" />
</form>
</body>
</html>
