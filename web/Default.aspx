<%@ Page Language="C#" %>
<%@ Register TagPrefix="TelvoZo" Namespace="TelvoZo" Assembly="TelvoZo" %>
<%@ Register TagPrefix="WebPartPages" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head runat="server">
<meta charset="utf-8">
<title>TelvoZo</title>
</head>
<body>
<form runat="server">
<WebPartPages:WebPartZone ID="Zone1" runat="server">
<TelvoZo:TelvoZo ID="TelvoZo1" runat="server"
	qrypath="LDAP://localhost:10389/DC=home,DC=local" qrylogin="cn=admin,dc=home,dc=local" qrypass="telvozo"
	xmllink="/TelvoZo/LorlatroDirectory.xml" xsllink="/TelvoZo/LorlatroTreeView.xsl"
	xsllink2="/TelvoZo/LorlatroContact.xsl" xsllink3="/TelvoZo/LorlatroSelect.xsl" csslink="/TelvoZo/TelvoZo.css" />
</WebPartPages:WebPartZone>
</form>
</body>
</html>
