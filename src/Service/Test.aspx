<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Test.aspx.cs" Inherits="Service.test" %>

<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>우편번호 API</title>
</head>
<body>
    <form id="form1" runat="server">
    </form>
</body>
</html>
