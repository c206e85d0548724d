<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.TalberenWebServiceLookupPage, ZenteVex" %>
<html>
<head><title>Lookup</title></head>
<body>
<form id="SVForm" method="post" runat="server">
<asp:Label ID="lblMessage" runat="server" />
<asp:Panel ID="Panel1" runat="server">
  <asp:Table ID="Table1" runat="server" />
  <asp:Button ID="btnSearch" runat="server" Text="Search" OnClick="btnSearch_Click" />
</asp:Panel>
<input type="hidden" id="hdnPageSize" runat="server" />
<asp:GridView ID="GridViewRecords" runat="server" AutoGenerateColumns="false" OnPreRender="GridView1_PreRender"
    OnRowDataBound="GridView1_RowDataBound" OnSelectedIndexChanged="GridView1_SelectedIndexChanged" />
</form>
</body>
</html>
