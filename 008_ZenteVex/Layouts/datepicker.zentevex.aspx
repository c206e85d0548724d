<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.DatePicker, ZenteVex" %>
<html>
<head><title>Date</title></head>
<body>
<form id="SVForm" method="post" runat="server">
<asp:Calendar ID="Calendar1" runat="server" />
</form>
</body>
</html>
