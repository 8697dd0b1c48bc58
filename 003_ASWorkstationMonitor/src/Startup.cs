using Owin;
using System.Web.Http;
using Microsoft.Owin.StaticFiles;
using Microsoft.Owin.StaticFiles.ContentTypes;
using Microsoft.Owin.FileSystems;
using System;
using System.Linq;
namespace ASWorkstationMonitor
{
    public class CustomContentTypeProvider : FileExtensionContentTypeProvider
    {
        public CustomContentTypeProvider()
        {
            Mappings.Add(".json", "application/json");
            // The default map already holds .exe, so it is set, not added.
            Mappings[".exe"] = "application/octet-stream";
        }
    }

    public class Startup
    {
        // This code configures Web API. The Startup class is specified as a type
        // parameter in the WebApp.Start method.
        public void Configuration(IAppBuilder appBuilder)
        {
            bool FileServingisPossible = false;
            FileServerOptions files = null;
            try
            {
                // The relative path resolves against the working directory, not the executable
                // folder.
                var fileSystem = new PhysicalFileSystem(@".\webroot");
                files = new FileServerOptions
                {
                    EnableDefaultFiles = true,
                    EnableDirectoryBrowsing = true,
                    FileSystem = fileSystem,
                    StaticFileOptions = { ContentTypeProvider = new CustomContentTypeProvider() },
                };
                // Set only after options were built, so a failed setup skips file serving but the
                // API still starts.
                FileServingisPossible = true;
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Client.exe and static content cannot be delivered due to '{0}'\n  {1}", e.GetType(), e.Message));
            }

            // Configure Web API for self-host.
            HttpConfiguration config = new HttpConfiguration();
            // Attribute routes ([RoutePrefix], [Route]) of the controllers.
            config.MapHttpAttributeRoutes();
            // Registered before ClusterApi so paths containing /workstation/ bind both ids; order
            // decides which template matches first.
            config.Routes.MapHttpRoute(
                "WorkstationApi", "api/{controller}/{id}/workstation/{workstationId}",
                new { workstationId = RouteParameter.Optional }
            );
            config.Routes.MapHttpRoute(
                "ClusterApi", "api/{controller}/{id}",
                new { id = RouteParameter.Optional }
            );
            // Dropping application/xml makes Web API answer browsers and clients asking for XML
            // with JSON instead.
            var matchingFormatter = config.Formatters.XmlFormatter.SupportedMediaTypes.FirstOrDefault(t => t.MediaType == "application/xml");
            config.Formatters.XmlFormatter.SupportedMediaTypes.Remove(matchingFormatter);

            if (FileServingisPossible)
            {
                // Placed before Web API so a file under webroot is served ahead of any route with
                // the same path.
                appBuilder.UseFileServer(files);       // serve any files from the webroot folder - worth a lot of functionality
            }
            appBuilder.UseWebApi(config);           // Serve up our API, configured above.
        }
    }
}
