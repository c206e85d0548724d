<%@ Page Language="C#" AutoEventWireup="false" ContentType="text/javascript" Inherits="ZenteVex.SharePoint.Page.BuildTaskMenuPage, ZenteVex" %>
<%= GetJavascript() %>
