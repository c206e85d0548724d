<%@ WebService Language="C#" Class="WFServices.WFServices, WFServices" %>
