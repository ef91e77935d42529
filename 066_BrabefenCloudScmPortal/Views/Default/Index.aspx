<%@ Page Language="C#" Inherits="System.Web.Mvc.ViewPage" %>
<!DOCTYPE html>
<html>
<head>
    <title>Scm Portal</title>
</head>
<body>
    <h1>Scm Portal</h1>
    <p>Content: <a id="content-location" href="<%: ViewBag.ContentLocation %>"><%: ViewBag.ContentLocation %></a></p>
</body>
</html>
