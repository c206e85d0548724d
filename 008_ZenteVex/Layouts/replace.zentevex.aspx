<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.ReplacePage, ZenteVex" %>
<html>
<head><title>Replace document</title></head>
<body>
<form id="SVForm" method="post" enctype="multipart/form-data" runat="server">
<%= GetWebInfoMarkup() %>
<input type="file" id="InputFile" name="InputFile" runat="server" />
<asp:Button ID="SVSubmit" runat="server" Text="OK" OnClick="OnSVSubmit" />
</form>
</body>
</html>
