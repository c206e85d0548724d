<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.WorkflowPageBase, ZenteVex" %>
<%-- The re-authentication target of approvereject and fill_out_form: they request it with the credentials typed into the form and take 200 for a valid sign-in. The sign-in itself is the web server's (IIS Windows authentication in SharePoint). --%>
OK
