<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.EditProcessPage, ZenteVex" %>
<%@ Register TagPrefix="ZenteVex" Namespace="ZenteVex.SharePoint.Control" Assembly="ZenteVex" %>
<html>
<head><title>Edit process</title>
<%= GetCustomCss() %>
</head>
<body>
<form id="SVForm" method="post" runat="server">
<ZenteVex:EditProcessMenuControl ID="SVEditProcessMenu" runat="server" />
<%= GetMarkup() %>
<p>Due date <input type="text" name="duedate"></p>
<asp:Panel ID="SVPerformerDefPanel" runat="server" />
<asp:Button ID="SaveButton" runat="server" Text="Save" OnClick="SaveButton_Click" />
<asp:Button ID="CancelButton" runat="server" Text="Cancel" OnClick="CancelButton_Click" />
</form>
</body>
</html>
