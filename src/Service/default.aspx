<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="default.aspx.cs" Inherits="Service._default" %>

<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>로그인</title>
</head>
<body>
    <form id="form1" runat="server">
        <div>
            아이디 <input type="text" id="txtID" runat="server" /><br />
            비밀번호 <input type="password" id="txtPWD" runat="server" /><br />
            <button type="submit" id="btnLogin" runat="server" onserverclick="btnLogin_Click">로그인</button>
        </div>
    </form>
</body>
</html>
