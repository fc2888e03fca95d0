<%@ Page Language="C#" %>
<html>
<body>
    <form runat="server">
        Default.aspx
    </form>
</body>
</html>
