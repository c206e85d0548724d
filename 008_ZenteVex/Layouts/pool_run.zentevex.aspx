<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.PoolRunPage, ZenteVex" %>
<html>
<head><title>Pool</title></head>
<body>
<script language="javascript">
<%= GetJavascript() %>
</script>
</body>
</html>
