<%@ Page Language="C#" MasterPageFile="~/Views/Shared/Site.Master" Inherits="System.Web.Mvc.ViewPage" %>
<asp:Content ContentPlaceHolderID="TitleContent" runat="server">Add Key (key configuration)</asp:Content>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"><h2>Add Key (key configuration)</h2></asp:Content>
