<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.QueryRunPage, ZenteVex" %>
<html>
<head><title>Query</title></head>
<body>
<script language="javascript">
<%= GetJavascript() %>
</script>
</body>
</html>
