<%@ Page Language="C#" AutoEventWireup="false" Inherits="ZenteVex.SharePoint.Page.CheckinPage, ZenteVex" %>
<html>
<head><title>Check in</title></head>
<body>
<form id="SVForm" method="post" runat="server">
<script>var SVInits = new Array();</script>
<asp:Label ID="PageTitleLabel" runat="server" />
<asp:PlaceHolder ID="PlaceHolderTitleBreadcrumb" runat="server" />
<%= GetMarkup() %>
<%= GetGroupMarkup() %>
<p>Comments<br><textarea name="SVComments" rows="4" cols="60"></textarea></p>
<input type="hidden" name="CheckinAction" id="CheckinAction" value="">
<input type="submit" value="Check in" onclick="document.getElementById('CheckinAction').value = 'ActionCheckin';">
<input type="submit" value="Discard check out" onclick="document.getElementById('CheckinAction').value = 'ActionUndoCheckout';">
<input type="submit" value="Cancel" onclick="document.getElementById('CheckinAction').value = 'Cancel';">
<%= GetFormUpdateMarkup() %>
<%= GetJavascriptInitializationMarkup() %>
<%= GetDebuggingMarkup() %>
</form>
</body>
</html>
