<%@ Page Language="C#" AutoEventWireup="true" Inherits="ZenteVex.SharePoint.Page.UploadPage, ZenteVex" %>
<%@ Register TagPrefix="ZenteVex" Namespace="ZenteVex.SharePoint.Control" Assembly="ZenteVex" %>
<html>
<head><title>Upload document</title></head>
<body>
<form id="SVForm" method="post" enctype="multipart/form-data" runat="server">
<script language="javascript">var SVUploadTimeout = <%= GetUploadTimeout() %>;</script>
<%= GetWebInfoMarkup() %>
<input type="file" id="InputFile" name="InputFile" runat="server" />
<ZenteVex:SharePointFieldsControl ID="SVSharePointFields" runat="server" />
<%= GetParticipantMarkup() %>
<%= GetGroupMarkup() %>
<%= GetExcludeFieldMarkup() %>
<asp:Button ID="SVSubmit" runat="server" Text="OK" OnClick="OnSVSubmit" />
<%= GetEdgeUploadMarkup() %>
<%= GetDebuggingMarkup() %>
</form>
</body>
</html>
