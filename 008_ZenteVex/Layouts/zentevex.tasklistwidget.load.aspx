<%@ Page Language="C#" AutoEventWireup="true" Inherits="ZenteVex.SharePoint.WebPart.TaskListWidget, ZenteVex" %>
<html>
<head><title>Tasks</title></head>
<body>
<form id="SVForm" method="post" runat="server">
<asp:Label ID="LabelExpireNotice" runat="server" />
<asp:Label ID="LabelCurrentUser" runat="server" />
<asp:ImageButton ID="ImageButtonThisSite" runat="server" ImageUrl="/_layouts/images/zentevex_this_site.gif" OnClick="ImageButtonThisSite_Click" />
<asp:ImageButton ID="ImageButtonAllSites" runat="server" ImageUrl="/_layouts/images/zentevex_all_sites.gif" OnClick="ImageButtonAllSites_Click" />
<asp:Panel ID="PanelFilter" runat="server">
<asp:Panel ID="PanelSearch" runat="server">
  <asp:TextBox ID="TextBoxFilter" runat="server" />
  <asp:ImageButton ID="ImageButtonFilter" runat="server" ImageUrl="/_layouts/images/zentevex_search.png" OnClick="ImageButtonFilter_Click" />
  <asp:ImageButton ID="ImageButtonCancelFilter" runat="server" ImageUrl="/_layouts/images/zentevex_cancel_search.png" OnClick="ImageButtonCancelFilter_Click" />
</asp:Panel>
</asp:Panel>
<asp:Label ID="LabelFilterMessage" runat="server" />
<asp:Panel ID="SVWidgetPanel" runat="server">
<asp:Label ID="LabelNoItemsMsg" runat="server" />
<asp:GridView ID="GridView1" runat="server" AutoGenerateColumns="false" AllowSorting="true" OnRowCreated="GridView1_RowCreated" OnRowDataBound="GridView1_RowDataBound" OnSorting="GridView1_Sorting" OnPageIndexChanging="GridView1_PageIndexChanging">
  <Columns>
    <asp:TemplateField HeaderText=""><ItemTemplate><asp:Literal ID="LiteralIcon" runat="server" /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText=""><ItemTemplate><asp:Literal ID="LiteralNameScript" runat="server" /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="AdminWebPart.Item" SortExpression="WFPROCESS.TaskItemTitle"><ItemTemplate><asp:Literal ID="LiteralItem" runat="server" /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="AdminWebPart.Site" SortExpression="WFPROCDEF.ContextPath"><ItemTemplate><asp:Label ID="LabelSite" runat="server" Text='<%# Eval("ContextPath") %>' /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="AdminWebPart.ProcessTime" SortExpression="WFPROCESS.CreationDate"><ItemTemplate><asp:Label ID="LabelProcessTime" runat="server" Text='<%# Eval("CreationDate") %>' /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="AdminWebPart.DueDate" SortExpression="WFASSIGNMENT.DueDate"><ItemTemplate><asp:Label ID="LabelDueDate" runat="server" Text='<%# Eval("DueDate") %>' /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="Common.ActivityName" SortExpression="WFACTDEF.Name"><ItemTemplate><asp:Label ID="LabelTaskName" runat="server" Text='<%# Eval("ActivityName") %>' /></ItemTemplate></asp:TemplateField>
  </Columns>
</asp:GridView>
</asp:Panel>
<asp:Panel ID="PanelFooter" runat="server" Visible="false" />
</form>
</body>
</html>
