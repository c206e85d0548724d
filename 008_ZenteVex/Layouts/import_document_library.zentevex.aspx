<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.ImportDocumentLibraryPage, ZenteVex" %>
<%@ Register TagPrefix="ZenteVex" Namespace="ZenteVex.SharePoint.Control" Assembly="ZenteVex" %>
<html>
<head><title>Import document library</title></head>
<body>
<form id="SVForm" method="post" runat="server">
<ZenteVex:ImportDocumentLibraryMenuControl ID="SVMenu" runat="server" />
<%= GetMarkup() %>
</form>
</body>
</html>
