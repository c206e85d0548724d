<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.ProcessViewPage, ZenteVex" %>
<%-- Sends the process design of processId in webGuid as an image (the workflow designer renders it). --%>
