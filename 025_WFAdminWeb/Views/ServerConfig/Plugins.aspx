<%@ Page Language="C#" MasterPageFile="~/Views/Shared/Site.Master" Inherits="System.Web.Mvc.ViewPage" %>
<asp:Content ContentPlaceHolderID="TitleContent" runat="server">Plugins (server config)</asp:Content>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"><h2>Plugins (server config)</h2></asp:Content>
