<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.LaunchFilePage, ZenteVex" %>
<%-- Opens a file or its form (ReferenceId) by redirect. --%>
