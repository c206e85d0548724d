<%@ Page Language="C#" MasterPageFile="~/Views/Shared/Site.Master" Inherits="System.Web.Mvc.ViewPage" %>
<asp:Content ContentPlaceHolderID="TitleContent" runat="server">Purge Background Jobs (scheduler)</asp:Content>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"><h2>Purge Background Jobs (scheduler)</h2></asp:Content>
