<%@ WebService Language="C#" CodeBehind="GetHostCam.asmx.cs" Class="middleware.galtavex.com.GetHostCam" %>
