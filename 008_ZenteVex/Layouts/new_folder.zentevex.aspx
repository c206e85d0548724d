<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.NewFolderPage, ZenteVex" %>
<html>
<head><title>New folder</title></head>
<body>
<form id="SVForm" method="post" runat="server">
<p>Name <input type="text" name="SVFolderName"></p>
<input type="submit" name="Action" value="OK">
<input type="submit" name="Action" value="Cancel">
</form>
</body>
</html>
