<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.TalberenLookupPage, ZenteVex" %>
<html>
<head><title>Lookup</title></head>
<body>
<script language="javascript">
<%= GetJavascript() %>
</script>
</body>
</html>
