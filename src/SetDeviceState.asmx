<%@ WebService Language="C#" CodeBehind="SetDeviceState.asmx.cs" Class="middleware.galtavex.com.SetDeviceState" %>
