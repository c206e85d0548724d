<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.ProcessAdminPage, ZenteVex" %>
<%-- Runs an administrative operation on a process and redirects. --%>
