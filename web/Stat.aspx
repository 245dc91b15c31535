<%@ Page Language="C#" AutoEventWireup="false" Inherits="ActivityWebApp.Stat" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8"/><title>Статистика техпроцессов</title></head>
<body>
<form id="Form1" runat="server">
<asp:PlaceHolder ID="FilterPlaceHolder" runat="server"/>
<asp:PlaceHolder ID="DiagramPlaceHolder" runat="server"/>
</form>
</body>
</html>
