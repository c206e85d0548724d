<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.NewFormPage, ZenteVex" %>
<%-- Creates a new form of a form library and redirects to fill_out_form.zentevex.aspx. --%>
