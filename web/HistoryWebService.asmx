<%@ WebService Language="C#" Class="ObnoDexHistory.HistoryWebService" %>
