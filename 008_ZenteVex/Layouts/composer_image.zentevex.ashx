<%@ WebHandler Language="C#" Class="ZenteVex.SharePoint.Page.ComposerImageHandler" %>
