<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Service/Webhard.aspx.cs" Inherits="Service.Webhard" %>

<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>웹하드</title>
    <script type="text/javascript">
        function fnDelete(name) {
            document.getElementById('<%= hdnFileName.ClientID %>').value = name;
            __doPostBack('<%= btnDelete.UniqueID %>', '');
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Panel ID="pnlUpload" runat="server" Visible="false">
            <asp:FileUpload ID="fileupload" runat="server" />
            <asp:Button ID="btnUpload" runat="server" Text="업로드" OnClick="btnUpload_Click" />
        </asp:Panel>
        <div>
            <asp:Literal ID="litFiles" runat="server" />
        </div>
        <asp:HiddenField ID="hdnFileName" runat="server" />
        <asp:Button ID="btnDelete" runat="server" Text="삭제" OnClick="btnDelete_Click" style="display:none" />
    </form>
</body>
</html>
