<%@ WebService Language="C#" Class="CentralSite.WSFiles, CentralSite" %>
