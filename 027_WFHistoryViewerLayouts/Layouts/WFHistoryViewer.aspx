<%@ Page Language="C#" AutoEventWireup="true" Inherits="WFHistoryViewer.Layouts.WFHistoryViewer, WFHistoryViewer" %>
<%-- The archived workflow history of one list item: WFHistoryViewer.aspx?ListId=<list guid>&ItemId=<item id> --%>
<html>
<head><title>Workflow History</title></head>
<body>
<form id="form1" runat="server">
<asp:Label ID="lblMessage" runat="server" />
<asp:Table ID="tblItemHistory" runat="server" Width="100%" CellSpacing="0" CellPadding="2">
    <asp:TableHeaderRow ID="TableHeaderRow1" runat="server">
        <asp:TableHeaderCell />
        <asp:TableHeaderCell HorizontalAlign="Left">ProcessName</asp:TableHeaderCell>
        <asp:TableHeaderCell HorizontalAlign="Left">CreationDate</asp:TableHeaderCell>
        <asp:TableHeaderCell HorizontalAlign="Left">CompletionDate</asp:TableHeaderCell>
        <asp:TableHeaderCell HorizontalAlign="Left">ProcessType</asp:TableHeaderCell>
        <asp:TableHeaderCell HorizontalAlign="Left">Note</asp:TableHeaderCell>
    </asp:TableHeaderRow>
</asp:Table>
</form>
</body>
</html>
