<%@ Page Language="C#" MasterPageFile="~/Views/Shared/Site.Master" Inherits="System.Web.Mvc.ViewPage" %>
<asp:Content ContentPlaceHolderID="TitleContent" runat="server">Archive Obsolete Workflow Solution (scheduler)</asp:Content>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"><h2>Archive Obsolete Workflow Solution (scheduler)</h2></asp:Content>
