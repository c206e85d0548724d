<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.ApproveRejectPage, ZenteVex" %>
<%@ Import Namespace="ZenteVex.SharePoint.Page" %>
<html>
<head><title>Approve or reject</title></head>
<body>
<form id="SVForm" method="post" enctype="multipart/form-data" runat="server">
<%= GetMarkup() %>
<%= GetButtonMarkup(IsApproval ? SVButtonType.Approval : SVButtonType.Activity, ListGuid) %>
<%= GetDebuggingMarkup() %>
</form>
</body>
</html>
