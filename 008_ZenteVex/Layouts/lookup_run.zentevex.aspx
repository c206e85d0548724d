<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.LookupRunPage, ZenteVex" %>
<html>
<head><title>Lookup</title></head>
<body>
<script language="javascript">
<%= GetJavascript() %>
</script>
</body>
</html>
