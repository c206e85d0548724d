<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.FillOutFormPage, ZenteVex" %>
<%@ Import Namespace="ZenteVex.SharePoint.Page" %>
<asp:Content ContentPlaceHolderID="PlaceHolderAdditionalPageHead" runat="server">
<%= GetCss() %>
<%= GetCustomFormCSS(GetDirectory()) %>
<%= GetJavascriptInclude() %>
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<%= GetMarkup() %>
<%= GetControlMarkup() %>
<%= GetFileUploadRequiredMapJavaScript() %>
<%= GetButtonMarkup(RunningProcess ? (IsApproval ? SVButtonType.ApprovalForForm : SVButtonType.ActivityForForm) : SVButtonType.StartProcessForForm, ListGuid, ViewName) %>
<%= GetCustomFormJS(GetDirectory()) %>
<%= GetDebuggingMarkup() %>
</asp:Content>
