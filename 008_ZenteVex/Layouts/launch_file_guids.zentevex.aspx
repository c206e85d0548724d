<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.LaunchFileGuidsPage, ZenteVex" %>
<%-- Opens a file by web, list and item GUIDs (WebGuid, ...) by redirect. --%>
