<%@ WebService Language="C#" Class="CentralSite.WSSiteConfiguration, CentralSite" %>
