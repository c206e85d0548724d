<%@ Page Language="C#" AutoEventWireup="true" Inherits="ZenteVex.SharePoint.WebPart.ProcessListWidget, ZenteVex" %>
<html>
<head><title>Processes</title></head>
<body>
<form id="SVForm" method="post" runat="server">
<asp:Label ID="LabelExpireNotice" runat="server" />
<asp:Panel ID="PanelFilter" runat="server">
<asp:Panel ID="PanelSearch" runat="server">
  <asp:TextBox ID="TextBoxFilter" runat="server" />
  <asp:ImageButton ID="ImageButtonFilter" runat="server" ImageUrl="/_layouts/images/zentevex_search.png" OnClick="ImageButtonFilter_Click" />
  <asp:ImageButton ID="ImageButtonCancelFilter" runat="server" ImageUrl="/_layouts/images/zentevex_cancel_search.png" OnClick="ImageButtonCancelFilter_Click" />
</asp:Panel>
</asp:Panel>
<asp:Label ID="LabelFilterMessage" runat="server" />
<asp:Panel ID="SVWidgetPanel" runat="server">
<asp:GridView ID="GridView1" runat="server" AutoGenerateColumns="false" AllowSorting="true" OnRowCreated="GridView1_RowCreated" OnRowDataBound="GridView1_RowDataBound" OnSorting="GridView1_Sorting" OnPageIndexChanging="GridView1_PageIndexChanging">
  <Columns>
    <asp:TemplateField HeaderText=""><ItemTemplate><asp:ImageButton ID="imgExpandParent" runat="server" ImageUrl="/_layouts/images/plus.gif" CommandArgument="Show" OnClick="imgExpandParent_Click" /><asp:HiddenField ID="ParentProcessId" runat="server" Value='<%# Eval("ProcessId") %>' /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText=""><ItemTemplate><asp:Literal ID="LiteralIcon" runat="server" /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="AdminWebPart.Item" SortExpression="TaskItemTitle %SORTDIRECTION%,WFASSIGNMENT.AssignedDate"><ItemTemplate><asp:Literal ID="LiteralItem" runat="server" /><asp:Panel ID="pnlChildProcesses" runat="server" Visible="false">
<asp:GridView ID="gvChildren" runat="server" AutoGenerateColumns="false" OnRowCreated="gvChildren_RowCreated" OnRowDataBound="gvChildren_RowDataBound" AllowPaging="true" OnPageIndexChanging="OnChildGrid_PageIndexChanging">
  <Columns>
    <asp:TemplateField HeaderText=""><ItemTemplate><asp:Literal ID="LiteralIcon" runat="server" /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="AdminWebPart.Item"><ItemTemplate><asp:Literal ID="LiteralItem" runat="server" /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="AdminWebPart.Site"><ItemTemplate><asp:Label ID="LabelSite" runat="server" Text='<%# Eval("ContextPath") %>' /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="AdminWebPart.ProcessTime"><ItemTemplate><asp:Label ID="LabelProcessTime" runat="server" Text='<%# Eval("CreationDate") %>' /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="AdminWebPart.DueDate"><ItemTemplate><asp:Label ID="LabelDueDate" runat="server" Text='<%# Eval("DueDate") %>' /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="Common.ActivityName"><ItemTemplate><asp:Label ID="LabelTaskName" runat="server" Text='<%# Eval("ActivityName") %>' /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="WorkflowFormatterSPImpl.Assignee"><ItemTemplate><asp:Label ID="LabelAssignee" runat="server" Text='<%# Eval("AssignmentActor") %>' /></ItemTemplate></asp:TemplateField>
  </Columns>
</asp:GridView>
</asp:Panel></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="AdminWebPart.Site" SortExpression="WFPROCDEF.ContextPath"><ItemTemplate><asp:Label ID="LabelSite" runat="server" Text='<%# Eval("ContextPath") %>' /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="AdminWebPart.ProcessTime" SortExpression="p.CreationDate"><ItemTemplate><asp:Label ID="LabelProcessTime" runat="server" Text='<%# Eval("CreationDate") %>' /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="AdminWebPart.DueDate" SortExpression="p.DueDate"><ItemTemplate><asp:Label ID="LabelDueDate" runat="server" Text='<%# Eval("DueDate") %>' /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="Common.ActivityName" SortExpression="WFACTDEF.Name"><ItemTemplate><asp:Label ID="LabelTaskName" runat="server" Text='<%# Eval("ActivityName") %>' /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="WorkflowFormatterSPImpl.Assignee" SortExpression="WFASSIGNMENT.Actor"><ItemTemplate><asp:Label ID="LabelAssignee" runat="server" Text='<%# Eval("AssignmentActor") %>' /></ItemTemplate></asp:TemplateField>
  </Columns>
</asp:GridView>
</asp:Panel>
<asp:Panel ID="PanelFooter" runat="server" Visible="false" />
</form>
</body>
</html>
