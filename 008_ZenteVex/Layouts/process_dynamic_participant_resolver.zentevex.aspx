<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.ProcessDynamicParticipantResolverPage, ZenteVex" %>
<html>
<head><title>Participants</title></head>
<body>
<%= GetJavascript() %>
</body>
</html>
