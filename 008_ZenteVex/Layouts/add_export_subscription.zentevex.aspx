<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.AddExportSubscriptionPage, ZenteVex" %>
<%-- Stores the export subscription posted by export_assignments_select.zentevex.aspx and redirects. --%>
