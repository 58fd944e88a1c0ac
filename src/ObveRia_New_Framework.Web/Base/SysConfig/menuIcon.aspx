<%@ Page Language="C#" AutoEventWireup="true" Inherits="Base_SysConfig_menuIcon" %>
<html>
<body>
    <form id="form1" runat="server">
        <asp:Image ID="Image1" runat="server" />
        <asp:FileUpload ID="FileUpload1" runat="server" />
        <asp:Button ID="Button1" runat="server" Text="上传" OnClick="Button1_Click" />
    </form>
</body>
</html>
