<%@ Page Language="C#" AutoEventWireup="false" Inherits="ActivityWebApp.SearchWebForm" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8"/><title>Поиск техпроцессов</title></head>
<body>
<form id="Form1" runat="server">
<asp:PlaceHolder ID="PlaceHolder1" runat="server"/>
</form>
</body>
</html>
