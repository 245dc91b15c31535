<%@ Page Language="C#" AutoEventWireup="false" Inherits="ActivityWebApp.ShowAllWebPage" %>
