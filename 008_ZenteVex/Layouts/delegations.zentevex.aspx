<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.DelegationsPage, ZenteVex" %>
<html>
<head><title>Delegations</title></head>
<body>
<form id="SVForm" method="post" runat="server">
<script language="javascript">
function SVSwap(upper, lower) { document.getElementById("swap1").value = upper; document.getElementById("swap2").value = lower; document.forms[0].submit(); }
</script>
<input type="hidden" name="swap1" id="swap1" value="">
<input type="hidden" name="swap2" id="swap2" value="">
<a href="add_delegation.zentevex.aspx?Source=<%= Server.UrlEncode(Request.Url.ToString()) %>">Add delegation</a>
<%= GetMarkup() %>
<input type="submit" value="Remove selected">
</form>
</body>
</html>
