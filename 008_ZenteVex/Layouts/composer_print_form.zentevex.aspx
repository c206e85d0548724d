<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.PrintFormPage, ZenteVex" %>
<%-- The printable form of a composer form. --%>
