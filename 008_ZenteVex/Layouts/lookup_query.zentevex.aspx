<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.LookupQueryPage, ZenteVex" %>
<html>
<head><title>Lookup</title></head>
<body>
<script language="javascript">
<%= GetJavascript() %>
</script>
</body>
</html>
