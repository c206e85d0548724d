<%@ Page Language="C#" AutoEventWireup="true" Inherits="ZenteVex.SharePoint.WebPart.FormLibraryWidget, ZenteVex" %>
<html>
<head><title>Forms</title></head>
<body>
<form id="SVForm" method="post" runat="server">
<asp:Label ID="LabelExpireNotice" runat="server" />
<asp:DropDownList ID="DropDownListForms" runat="server" />
<asp:ImageButton ID="ImageButtonDisplayForm" runat="server" AlternateText="New form" />
<asp:ImageButton ID="ImageButtonRunning" runat="server" ImageUrl="/_layouts/images/zentevex_running_process_filter_unselected.png" OnClick="ImageButtonRunning_Click" />
<asp:ImageButton ID="ImageButtonCompleted" runat="server" ImageUrl="/_layouts/images/zentevex_completed_process_filter_unselected.png" OnClick="ImageButtonCompleted_Click" />
<asp:ImageButton ID="ImageButtonRejected" runat="server" ImageUrl="/_layouts/images/zentevex_rejected_process_filter_unselected.png" OnClick="ImageButtonRejected_Click" />
<asp:ImageButton ID="ImageButtonSaved" runat="server" ImageUrl="/_layouts/images/zentevex_saved_process_filter_unselected.png" OnClick="ImageButtonSaved_Click" />
<asp:Panel ID="PanelParticipantFilter" runat="server">
  <asp:Label ID="LabelParticipantFilter" runat="server" />
  <asp:DropDownList ID="DropDownListParticipantFilter" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDownListParticipantFilter_SelectedIndexChanged" />
</asp:Panel>
<asp:Label ID="LabelFilter" runat="server" />
<asp:Panel ID="PanelFilter" runat="server">
<asp:Panel ID="PanelSearch" runat="server">
  <asp:TextBox ID="TextBoxFilter" runat="server" />
  <asp:ImageButton ID="ImageButtonFilter" runat="server" ImageUrl="/_layouts/images/zentevex_search.png" OnClick="ImageButtonFilter_Click" />
  <asp:ImageButton ID="ImageButtonCancelFilter" runat="server" ImageUrl="/_layouts/images/zentevex_cancel_search.png" OnClick="ImageButtonCancelFilter_Click" />
</asp:Panel>
</asp:Panel>
<asp:Label ID="LabelFilterMessage" runat="server" />
<asp:Panel ID="PanelDayLimit" runat="server">
  <asp:Label ID="LabelDayLimit" runat="server" />
  <asp:TextBox ID="TextBoxDayLimit" runat="server" Columns="4" />
  <asp:Button ID="ButtonDaylimit" runat="server" OnClick="ButtonDaylimit_Click" />
</asp:Panel>
<asp:Panel ID="SVWidgetPanel" runat="server">
<asp:GridView ID="GridView1" runat="server" AutoGenerateColumns="false" AllowSorting="true" OnRowCreated="GridView1_RowCreated" OnRowDataBound="GridView1_RowDataBound" OnSorting="GridView1_Sorting" OnPageIndexChanging="GridView1_PageIndexChanging">
  <Columns>
    <asp:TemplateField HeaderText=""><ItemTemplate><asp:ImageButton ID="imgExpandParent" runat="server" ImageUrl="/_layouts/images/plus.gif" CommandArgument="Show" OnClick="imgExpandParent_Click" /><asp:HiddenField ID="ParentProcessId" runat="server" Value='<%# Eval("ProcessId") %>' /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText=""><ItemTemplate><asp:Literal ID="LiteralIcon" runat="server" /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="AdminWebPart.Item" SortExpression="CreationDate"><ItemTemplate><asp:Literal ID="LiteralNameScript" runat="server" /><asp:Literal ID="LiteralItem" runat="server" /><asp:Panel ID="pnlChildProcesses" runat="server" Visible="false">
<asp:GridView ID="gvChildren" runat="server" AutoGenerateColumns="false" OnRowCreated="gvChildren_RowCreated" OnRowDataBound="gvChildren_RowDataBound" AllowPaging="true" OnPageIndexChanging="OnChildGrid_PageIndexChanging">
  <Columns>
    <asp:TemplateField HeaderText=""><ItemTemplate><asp:Literal ID="LiteralIcon" runat="server" /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="AdminWebPart.Item"><ItemTemplate><asp:Literal ID="LiteralNameScript" runat="server" /><asp:Literal ID="LiteralItem" runat="server" /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="FormLibraryWebPart.Name"><ItemTemplate><asp:Label ID="LabelTitle" runat="server" Text='<%# Eval("Title") %>' /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="FormLibraryWebPart.Type"><ItemTemplate><asp:Label ID="LabelType" runat="server" Text='<%# Eval("ListName") %>' /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="Common.CreationDate"><ItemTemplate><asp:Label ID="LabelCreationDate" runat="server" Text='<%# Eval("CreationDate") %>' /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="FormLibraryWebPart.Description"><ItemTemplate><asp:Label ID="LabelDescription" runat="server" Text='<%# Eval("SVDescription") %>' /></ItemTemplate></asp:TemplateField>
  </Columns>
</asp:GridView>
</asp:Panel></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="FormLibraryWebPart.Name" SortExpression="Title"><ItemTemplate><asp:Label ID="LabelTitle" runat="server" Text='<%# Eval("Title") %>' /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="FormLibraryWebPart.Type" SortExpression="ListName"><ItemTemplate><asp:Label ID="LabelType" runat="server" Text='<%# Eval("ListName") %>' /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="Common.CreationDate" SortExpression="CreationDate"><ItemTemplate><asp:Label ID="LabelCreationDate" runat="server" Text='<%# Eval("CreationDate") %>' /></ItemTemplate></asp:TemplateField>
    <asp:TemplateField HeaderText="FormLibraryWebPart.Description" SortExpression="SVDescription"><ItemTemplate><asp:Label ID="LabelDescription" runat="server" Text='<%# Eval("SVDescription") %>' /></ItemTemplate></asp:TemplateField>
  </Columns>
</asp:GridView>
</asp:Panel>
<asp:Panel ID="PanelFooter" runat="server" Visible="false" />
</form>
</body>
</html>
