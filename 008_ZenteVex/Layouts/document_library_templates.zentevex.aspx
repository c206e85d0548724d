<%@ Page Language="C#" AutoEventWireup="true" Inherits="ZenteVex.SharePoint.Page.DocumentLibraryTemplatesPage, ZenteVex" %>
<html>
<head><title>Document templates</title></head>
<body>
<form id="SVForm" method="post" runat="server">
<asp:DataGrid ID="TemplateGrid" runat="server" AutoGenerateColumns="false" AllowPaging="true" PageSize="20"
    OnPageIndexChanged="PageIndexChanged_OnClick" />
</form>
</body>
</html>
