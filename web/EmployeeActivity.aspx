<%@ Page Language="C#" AutoEventWireup="false" Inherits="ActivityWebApp.EmployeeActivityWebForm" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8"/><title>Задача</title></head>
<body>
<form id="Form1" runat="server">
<asp:Table ID="MainTable" runat="server" Width="100%">
<asp:TableRow><asp:TableCell ColumnSpan="2"/></asp:TableRow>
<asp:TableRow><asp:TableCell ColumnSpan="2"/></asp:TableRow>
<asp:TableRow VerticalAlign="Top"><asp:TableCell/><asp:TableCell/></asp:TableRow>
</asp:Table>
</form>
</body>
</html>
