<%@ Page Language="C#" Inherits="ActivityWebApp.ShowAllWebPage" %>
