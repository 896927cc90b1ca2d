<%@ WebService Language="C#" CodeBehind="GetNodeState.asmx.cs" Class="middleware.galtavex.com.GetNodeState" %>
