<%@ WebService Language="C#" Class="CentralSite.WSServer, CentralSite" %>
