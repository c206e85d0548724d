<%@ Page Language="C#" MasterPageFile="~/Views/Shared/Site.Master" Inherits="System.Web.Mvc.ViewPage" %>
<asp:Content ContentPlaceHolderID="TitleContent" runat="server">Participant Resolvers (server config)</asp:Content>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"><h2>Participant Resolvers (server config)</h2></asp:Content>
