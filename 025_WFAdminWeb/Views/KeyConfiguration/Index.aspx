<%@ Page Language="C#" MasterPageFile="~/Views/Shared/Site.Master" Inherits="System.Web.Mvc.ViewPage" %>
<asp:Content ContentPlaceHolderID="TitleContent" runat="server">Key Configuration</asp:Content>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"><h2>Key Configuration</h2></asp:Content>
