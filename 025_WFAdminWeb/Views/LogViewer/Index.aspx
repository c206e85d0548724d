<%@ Page Language="C#" MasterPageFile="~/Views/Shared/Site.Master" Inherits="System.Web.Mvc.ViewPage" %>
<asp:Content ContentPlaceHolderID="TitleContent" runat="server">Log Viewer</asp:Content>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"><h2>Log Viewer</h2></asp:Content>
