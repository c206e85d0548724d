<%@ Page Language="C#" %>
<%@ Register TagPrefix="ZenteVex" Namespace="ZenteVex.SharePoint.Control" Assembly="ZenteVex" %>
<%-- SharePoint's edit form of a document library (<library>/Forms/EditForm.aspx), where an upload returns with Mode=Upload, on the stand-in site. --%>
<html>
<head><title>Edit Item</title></head>
<body>
<form id="aspnetForm" method="post" runat="server">
<ZenteVex:EditRedirectControl ID="SVEditRedirect" runat="server" />
</form>
</body>
</html>
