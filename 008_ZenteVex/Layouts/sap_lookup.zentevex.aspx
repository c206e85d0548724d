<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.SapLookupPage, ZenteVex" %>
<html>
<head><title>Lookup</title></head>
<body>
<form id="SVForm" method="post" runat="server">
<%= GetJavaScript() %>
<asp:Label ID="lblHeading" runat="server" />
<input type="hidden" id="hdnPageSize" runat="server" />
<asp:GridView ID="GridView1" runat="server" AutoGenerateColumns="false" OnPreRender="GridView1_PreRender" OnRowDataBound="GridView1_RowDataBound">
  <Columns>
    <asp:TemplateField HeaderText="Value"><ItemTemplate><asp:HyperLink ID="ValueTracking" runat="server" Text='<%# Eval("Value") %>' /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="Description"><ItemTemplate><asp:HyperLink ID="DescriptionTracking" runat="server" Text='<%# Eval("Description") %>' /></ItemTemplate></asp:TemplateField>
  </Columns>
</asp:GridView>
</form>
</body>
</html>
