<%@ Control Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Control.ReportControl, ZenteVex" %>
<%@ Register TagPrefix="ZenteVex" TagName="ChartUserControl" Src="chartusercontrol.zentevex.ascx" %>
<table>
<tr><td>Report</td><td><asp:DropDownList ID="reporttypelist" runat="server" AutoPostBack="true" /></td></tr>
<tr><td>Chart</td><td><asp:DropDownList ID="chartypelist" runat="server" /></td></tr>
<tr><td>Process</td><td><asp:DropDownList ID="processnamelist" runat="server" /></td></tr>
<tr><td>Task</td><td><asp:DropDownList ID="tasklist" runat="server" /></td></tr>
<tr><td>Assignee</td><td><asp:DropDownList ID="assigneelist" runat="server" /></td></tr>
<tr><td>Period</td><td><asp:DropDownList ID="reportPeriodlist" runat="server" /></td></tr>
</table>
<asp:Button ID="genreportbutton" runat="server" Text="Generate" />
<ZenteVex:ChartUserControl ID="ChartUserControl1" runat="server" />
