<%@ Page Language="C#" AutoEventWireup="true" Inherits="ZenteVex.SharePoint.Page.WorkflowPageBase, ZenteVex" %>
<%@ Register TagPrefix="ZenteVex" Namespace="ZenteVex.SharePoint.Control" Assembly="ZenteVex" %>
<html>
<head><title>Bulk reassignment</title></head>
<body>
<form id="SVForm" method="post" runat="server">
<%-- Reached by Server.Transfer from bulk_reassignment.zentevex.aspx with its form. --%>
<script language="javascript">
function SVSetAll(on) { var e = document.getElementsByTagName("INPUT"); for (var i = 0; i < e.length; i++) if (e[i].type == "checkbox") e[i].checked = on; }
function SVSelectAll() { SVSetAll(true); }
function SVUnselectAll() { SVSetAll(false); }
function GoBack() { history.back(); }
</script>
<ZenteVex:BulkReassignmentConfirmationMenuControl ID="SVMenu" runat="server" />
</form>
</body>
</html>
