<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.PrintFormPage, ZenteVex" %>
<%-- Writes the printable form (XSL ZenteVexProcessControl.xsl) or redirects to composer_print_form.zentevex.aspx. --%>
