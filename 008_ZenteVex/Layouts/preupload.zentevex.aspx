<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.PreUploadPage, ZenteVex" %>
<%-- Validates an upload (ValidateOnly) and records the pre-upload entry for the site (SiteGuid). --%>
