<%@ Page Language="C#" %>
<%@ Register TagPrefix="WebPartPages" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="ValsaTo" Namespace="ValsaTo" Assembly="ValsaTo" %>
<html>
<head><title>Survey Archive</title></head>
<body>
<form id="form1" runat="server">
<WebPartPages:WebPartZone ID="Zone1" runat="server">
<ValsaTo:AESurveyArchive ID="SurveyArchive" runat="server" Title="Survey Archive" ListName="QuickPolls" />
</WebPartPages:WebPartZone>
</form>
</body>
</html>
