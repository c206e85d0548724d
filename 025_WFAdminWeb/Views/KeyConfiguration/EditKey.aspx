<%@ Page Language="C#" MasterPageFile="~/Views/Shared/Site.Master" Inherits="System.Web.Mvc.ViewPage" %>
<asp:Content ContentPlaceHolderID="TitleContent" runat="server">Edit Key (key configuration)</asp:Content>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"><h2>Edit Key (key configuration)</h2></asp:Content>
