<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.FormValidatorPage, ZenteVex" %>
<html>
<head><title>Validation</title></head>
<body>
<script language="javascript">
<%= GetJavascript() %>
</script>
</body>
</html>
