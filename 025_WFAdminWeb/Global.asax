<%@ Application Codebehind="Global.asax.cs" Inherits="WFAdminWeb.MvcApplication" Language="C#" %>
