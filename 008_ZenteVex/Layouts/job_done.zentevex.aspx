<%@ Page Language="C#" AutoEventWireup="true" Inherits="ZenteVex.SharePoint.Page.JobDone, ZenteVex" %>
<%-- Marks an external job done (apid, wfid). --%>
