<%@ WebService Language="C#" CodeBehind="SetSensorCalibration.asmx.cs" Class="middleware.galtavex.com.SetSensorCalibration" %>
