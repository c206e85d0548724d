<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.AssignmentCompletionPage, ZenteVex" %>
<%-- Runs the assignment's completion plug-in (SVAssignmentId) and redirects. --%>
