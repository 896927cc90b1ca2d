<%@ WebService Language="C#" CodeBehind="ControlRule.asmx.cs" Class="middleware.galtavex.com.ControlRule" %>
