<%@ Page Language="C#" %>
<%@ Register TagPrefix="ZenteVex" Namespace="ZenteVex.SharePoint.Control" Assembly="ZenteVex" %>
<%-- SharePoint's view page of a document library (<library>/Forms/AllItems.aspx), on the stand-in site: the product's library toolbar. --%>
<html>
<head><title>All Documents</title></head>
<body>
<form id="aspnetForm" method="post" runat="server">
<ZenteVex:DocumentLibraryContentsControl ID="SVDocumentLibraryContents" runat="server" />
</form>
</body>
</html>
