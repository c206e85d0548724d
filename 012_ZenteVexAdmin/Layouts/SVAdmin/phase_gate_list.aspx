<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.Admin.Page.PhaseGateListPage, SVAdmin" %>
<html>
<head><title>Phase Gates</title>
<script language="javascript">
function SVOnDelete(id) { if (confirm("Delete this phase gate?")) { document.getElementById("ID").value = id; document.forms[0].submit(); } }
</script>
</head>
<body>
<form id="SVForm" method="post" runat="server">
<input type="hidden" name="ID" id="ID" value="">
<%= GetMarkup() %>
<p><a href="phase_gate.aspx">New phase gate</a></p>
</form>
</body>
</html>
