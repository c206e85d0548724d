<%@ Page Language="C#" MasterPageFile="~/Views/Shared/Site.Master" Inherits="System.Web.Mvc.ViewPage" %>
<asp:Content ContentPlaceHolderID="TitleContent" runat="server">Server Config</asp:Content>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"><h2>Server Config</h2></asp:Content>
