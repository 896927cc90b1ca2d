<%@ Application Codebehind="Global.asax.cs" Inherits="middleware.galtavex.com.Global" Language="C#" %>
