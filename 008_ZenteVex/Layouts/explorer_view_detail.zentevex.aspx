<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.ExplorerViewDetailPage, ZenteVex" %>
<%@ Register TagPrefix="ZenteVexWP" Namespace="ZenteVex.SharePoint.WebPart" Assembly="ZenteVex" %>
<html>
<head><title>Documents</title></head>
<body>
<form id="SVForm" method="post" runat="server">
<ZenteVexWP:ExplorerWebPart ID="SVExplorer" runat="server" />
</form>
</body>
</html>
