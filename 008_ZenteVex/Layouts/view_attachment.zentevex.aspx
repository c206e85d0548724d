<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.ViewAttachmentPage, ZenteVex" %>
<html>
<head><title>Attachment</title></head>
<body>
<%-- Streams the attachment named by Name. --%>
</body>
</html>
