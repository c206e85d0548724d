<%@ Page Language="C#" AutoEventWireup="true" Inherits="ZenteVex.SharePoint.Page.FileUploadPage, ZenteVex" %>
<html>
<head><title>File upload</title></head>
<body>
<script language="javascript">
<%= GetJavascript() %>
</script>
</body>
</html>
