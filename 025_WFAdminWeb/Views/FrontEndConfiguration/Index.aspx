<%@ Page Language="C#" MasterPageFile="~/Views/Shared/Site.Master" Inherits="System.Web.Mvc.ViewPage" %>
<asp:Content ContentPlaceHolderID="TitleContent" runat="server">Front End Configuration</asp:Content>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"><h2>Front End Configuration</h2></asp:Content>
