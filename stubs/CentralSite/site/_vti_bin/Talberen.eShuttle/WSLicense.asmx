<%@ WebService Language="C#" Class="CentralSite.WSLicense, CentralSite" %>
