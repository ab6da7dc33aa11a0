<%@ Assembly Name="SharePointRsync, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null" %>
<%@ Page Language="C#" Inherits="SharePointRsync.RsyncJobControl" %>
<html>
<head><title>Run all sync jobs now</title></head>
<body><p>The sync of all items of <%: ListTitle %> was started.</p></body>
</html>
