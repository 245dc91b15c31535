<%@ Page Language="C#" AutoEventWireup="false" Inherits="ActivityWebApp.StepExecutorList" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8"/><title>Исполнители шага</title></head>
<body>
<form id="Form1" runat="server">
<asp:Table ID="MainTable" runat="server"><asp:TableRow><asp:TableCell/></asp:TableRow></asp:Table>
</form>
</body>
</html>
