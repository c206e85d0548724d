<%@ Page Language="C#" MasterPageFile="~/Views/Shared/Site.Master" Inherits="System.Web.Mvc.ViewPage" %>
<asp:Content ContentPlaceHolderID="TitleContent" runat="server">Add Plugin (server config)</asp:Content>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"><h2>Add Plugin (server config)</h2></asp:Content>
