<%@ WebService Language="C#" Class="CentralSite.WSLogging, CentralSite" %>
