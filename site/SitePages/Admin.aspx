<%@ Page Language="C#" Inherits="Microsoft.SharePoint.WebPartPages.WebPartPage, Microsoft.SharePoint" %>
<%@ Register TagPrefix="ZenteVexWP" Namespace="ZenteVex.SharePoint.WebPart" Assembly="ZenteVex" %>
<%-- A web part page of the web (SitePages/), on the stand-in site, holding the product's process administration web part. --%>
<html>
<head><title>Process Administration</title></head>
<body>
<form id="aspnetForm" method="post" runat="server">
<ZenteVexWP:AdminWebPart ID="SVAdmin" runat="server" />
</form>
</body>
</html>
