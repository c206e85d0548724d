<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.SVOperationPage, ZenteVex" %>
<%-- Runs an operation on an item and redirects. --%>
