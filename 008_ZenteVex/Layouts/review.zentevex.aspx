<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.ReviewPage, ZenteVex" %>
<html>
<head><title>Review</title></head>
<body>
<%-- Streams the document under review (AssignmentId) or redirects. --%>
</body>
</html>
