<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.GetAjaxChunkPage, ZenteVex" %>
<%-- Writes the next chunk of a cached background job (BlobEntryId). --%>
