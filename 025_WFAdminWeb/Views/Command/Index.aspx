<%@ Page Language="C#" MasterPageFile="~/Views/Shared/Site.Master" Inherits="System.Web.Mvc.ViewPage" %>
<asp:Content ContentPlaceHolderID="TitleContent" runat="server">Command</asp:Content>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"><h2>Command</h2></asp:Content>
