<%@ Application Inherits="Brabefen.Cloud.Scm.Portal.MvcApplication" Language="C#" %>
