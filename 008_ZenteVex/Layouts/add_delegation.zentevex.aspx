<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.AddDelegationPage, ZenteVex" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<head><title>Add delegation</title>
<%= GetJavascript() %>
</head>
<body>
<form id="SVForm" method="post" runat="server">
<table>
<tr><td>From</td><td><SharePoint:PeopleEditor ID="fromUser" runat="server" MultiSelect="false" /></td></tr>
<tr><td>To</td><td><SharePoint:PeopleEditor ID="toUser" runat="server" MultiSelect="false" /></td></tr>
<tr><td>Site of the delegate</td><td><input type="text" name="touserweb"></td></tr>
<tr><td>Start</td><td><input type="text" name="startdate"></td></tr>
<tr><td>End</td><td><input type="text" name="enddate"></td></tr>
<tr><td>Items</td><td><select name="type" onchange="SVOnChangeSelection(this)"><option value="0">All</option><option value="1">Name starts with</option><option value="2">Name ends with</option><option value="3">Name contains</option><option value="4">Extended attributes match</option></select>
  <span id="keydiv" style="visibility: hidden">Key <input type="text" name="key"></span>
  <span id="valuediv" style="visibility: hidden">Value <input type="text" name="value"></span></td></tr>
</table>
<asp:Button ID="btnAdd" runat="server" OnClick="AddButton_Click" />
<input type="hidden" name="Source" value="<%= Server.HtmlEncode(GetSource() ?? "") %>">
</form>
</body>
</html>
