<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.RunEmbeddedPluginPage, ZenteVex" %>
<%-- Runs a form plug-in (PluginName, FormXml) and redirects. --%>
