<%@ WebService Language="C#" Class="TordaDor.Service" %>
