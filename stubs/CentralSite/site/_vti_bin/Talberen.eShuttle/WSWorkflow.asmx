<%@ WebService Language="C#" Class="CentralSite.WSWorkflow, CentralSite" %>
