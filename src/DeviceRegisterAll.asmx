<%@ WebService Language="C#" CodeBehind="DeviceRegisterAll.asmx.cs" Class="middleware.galtavex.com.DeviceRegisterAll" %>
