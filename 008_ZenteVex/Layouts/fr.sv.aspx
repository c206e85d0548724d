<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.FormRedirectPage, ZenteVex" %>
<%-- Redirects to the form of a reference id: fr.sv.aspx?rid=<reference id>. --%>
