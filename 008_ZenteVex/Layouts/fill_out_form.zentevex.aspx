<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.FillOutFormPage, ZenteVex" %>
<html>
<head><title>Form</title>
<%= GetCss() %>
<%= GetCustomFormCSS(GetDirectory()) %>
<%= GetJavascriptInclude() %>
</head>
<body>
<form id="SVForm" method="post" runat="server">
<%= GetMarkup() %>
<%= GetControlMarkup() %>
<%= GetFileUploadRequiredMapJavaScript() %>
<%= GetButtonMarkup(RunningProcess ? (IsApproval ? SVButtonType.ApprovalForForm : SVButtonType.ActivityForForm) : SVButtonType.StartProcessForForm, ListGuid, ViewName) %>
<%= GetCustomFormJS(GetDirectory()) %>
<%= GetDebuggingMarkup() %>
</form>
</body>
</html>
