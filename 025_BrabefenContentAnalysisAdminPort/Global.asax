<%@ Application Inherits="Brabefen.ContentAnalysis.Admin.Portal.MvcApplication" Language="C#" %>
