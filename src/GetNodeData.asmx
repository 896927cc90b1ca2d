<%@ WebService Language="C#" CodeBehind="GetNodeData.asmx.cs" Class="middleware.galtavex.com.GetNodeData" %>
