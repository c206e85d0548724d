<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.AdminPage, ZenteVex" %>
<%@ Register TagPrefix="ZenteVex" Namespace="ZenteVex.SharePoint.Control" Assembly="ZenteVex" %>
<html>
<head><title>Administration</title>
<%= GetCustomCss() %>
</head>
<body>
<form id="SVForm" method="post" runat="server">
<ZenteVex:AdminMenuControl ID="SVAdminMenu" runat="server" />
<%= GetDistinctValuesMarkup() %>
<%= GetMarkup() %>
<ZenteVex:AdminContentsControl ID="SVAdminContents" runat="server" />
<%= GetPageMarkup() %>
</form>
</body>
</html>
