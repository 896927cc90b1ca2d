<%@ WebService Language="C#" CodeBehind="DeviceRegister.asmx.cs" Class="middleware.galtavex.com.DeviceRegister" %>
