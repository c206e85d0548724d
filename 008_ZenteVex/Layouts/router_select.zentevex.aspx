<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.RouterSelectPage, ZenteVex" %>
<%-- Picks the routing for a document and redirects to router.zentevex.aspx or the error page. --%>
