<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.NavigateToFormPage, ZenteVex" %>
<%-- Redirects to the form of an item, or writes the script that opens it. --%>
