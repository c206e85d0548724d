<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.FillOutFormPage, ZenteVex" %>
<%@ Import Namespace="ZenteVex.SharePoint.Page" %>
<%-- The printable form of a composer form: the form page on print_form's arguments (SVReadOnly=1: no action buttons; no margin, no SharePoint header). --%>
<asp:Content ContentPlaceHolderID="PlaceHolderAdditionalPageHead" runat="server">
<%= GetCss() %>
<%= GetCustomFormCSS(GetDirectory()) %>
<%= GetJavascriptInclude() %>
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<%= GetMarkup() %>
<%= GetControlMarkup() %>
<%= GetButtonMarkup(RunningProcess ? (IsApproval ? SVButtonType.ApprovalForForm : SVButtonType.ActivityForForm) : SVButtonType.StartProcessForForm, ListGuid, ViewName) %>
<%= GetCustomFormJS(GetDirectory()) %>
</asp:Content>
