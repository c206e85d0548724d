<%@ Page Language="C#" AutoEventWireup="true" Inherits="ZenteVex.SharePoint.Page.AutoSavePage, ZenteVex" %>
<%-- Writes the auto-save frame for a form library (SVLibraryName, SVReferenceId). --%>
