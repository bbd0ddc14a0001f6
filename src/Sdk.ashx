<%@ WebHandler Language="C#" Class="Sdk" %>
