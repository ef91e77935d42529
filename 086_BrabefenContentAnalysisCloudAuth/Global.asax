<%@ Application Language="C#" %>
<script runat="server">
    // ASP.NET's start and end hooks run the WebActivatorEx start/shutdown methods of the service (its Unity activators)
    void Application_Start(object sender, EventArgs e)
    {
        WebActivatorEx.ActivationManager.RunPreStartMethods(typeof(Brabefen.ContentAnalysis.CloudAuthentication.Startup).Assembly);
    }

    void Application_End(object sender, EventArgs e)
    {
        WebActivatorEx.ActivationManager.RunShutdownMethods(typeof(Brabefen.ContentAnalysis.CloudAuthentication.Startup).Assembly);
    }
</script>
