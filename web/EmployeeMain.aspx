<%@ Page Language="C#" AutoEventWireup="false" Inherits="ActivityWebApp.EmployeeMainWebForm" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8"/><title>Техпроцессы</title></head>
<body>
<form id="Form1" runat="server">
<asp:PlaceHolder ID="NewPlaceHolder" runat="server"/>
<asp:PlaceHolder ID="CategoryPlaceHolder" runat="server"/>
<asp:PlaceHolder ID="ActivityPlaceHolder" runat="server"/>
<asp:PlaceHolder ID="SearchPlaceHolder" runat="server"><hr size="1"/>Поиск <asp:TextBox ID="SearchTextBox" runat="server" Width="300"/> <asp:Button ID="SearchButton" runat="server" Text="Искать"/></asp:PlaceHolder>
</form>
</body>
</html>
