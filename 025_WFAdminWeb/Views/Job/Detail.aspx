<%@ Page Language="C#" MasterPageFile="~/Views/Shared/Site.Master" Inherits="System.Web.Mvc.ViewPage" %>
<asp:Content ContentPlaceHolderID="TitleContent" runat="server">Detail (job)</asp:Content>
<asp:Content ContentPlaceHolderID="MainContent" runat="server"><h2>Detail (job)</h2></asp:Content>
