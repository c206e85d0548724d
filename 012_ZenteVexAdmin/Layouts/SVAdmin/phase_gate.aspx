<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.Admin.Page.PhaseGatePage, SVAdmin" %>
<%-- phase_gate.aspx?ID=<entry> edits a stored phase gate; the form posts Operation (addphase, writedata, ...) with the project fields. --%>
<html>
<head><title>Phase Gate</title>
<script language="javascript">
<%= GetPhaseGateData() %>
function SVOnLoad() {
  var f = document.forms[0];
  f.ProjectName.value = PHASE_GATE_DATA.Name; f.ProjectDescription.value = PHASE_GATE_DATA.Description;
  f.ProjectUrl.value = PHASE_GATE_DATA.Url; f.ProjectStartDate.value = PHASE_GATE_DATA.StartDate;
}
</script>
</head>
<body onload="SVOnLoad()">
<form id="SVForm" method="post" runat="server">
<table>
<tr><td>Name</td><td><input type="text" name="ProjectName"></td></tr>
<tr><td>Description</td><td><input type="text" name="ProjectDescription"></td></tr>
<tr><td>Site</td><td><input type="text" name="ProjectUrl"></td></tr>
<tr><td>Start date</td><td><input type="text" name="ProjectStartDate"></td></tr>
</table>
<input type="hidden" name="PhaseCount" value="0">
<input type="hidden" name="ProjectItemCount" value="0">
<input type="hidden" name="PhaseDataCount" value="0">
<select name="Operation"><option value="writedata">Save</option><option value="addphase">Add phase</option></select>
<input type="submit" value="OK">
</form>
</body>
</html>
