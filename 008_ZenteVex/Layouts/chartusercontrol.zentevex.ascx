<%@ Control Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Control.ChartUserControl, ZenteVex" %>
<%@ Register TagPrefix="zgw" Namespace="ZedGraph" Assembly="ZedGraph.Web" %>
<zgw:ZedGraphWeb ID="ZedGraphWeb1" runat="server" Width="600" Height="400" />
