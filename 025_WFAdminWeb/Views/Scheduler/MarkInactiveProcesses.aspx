<%@ Page Language="C#" MasterPageFile="~/Views/Shared/Site.Master" Inherits="System.Web.Mvc.ViewPage" %>
<asp:Content ContentPlaceHolderID="TitleContent" runat="server">Mark Inactive Processes (scheduler)</asp:Content>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"><h2>Mark Inactive Processes (scheduler)</h2></asp:Content>
