// Stand-in for the OWIN (Katana) packages, which the package registry here does not serve:
// Owin, Microsoft.Owin.Hosting, Microsoft.Owin.StaticFiles, Microsoft.Owin.FileSystems and
// Microsoft.AspNet.WebApi.Owin. Only the members that the project calls. WebApp.Start listens with
// System.Net.HttpListener and runs each request through the registered handlers in order: the
// file server, then Web API (System.Web.Http.HttpServer); what none handles gets 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Owin.StaticFiles;

namespace Owin
{
    /// <summary>
    /// Requests go from one HttpListener to a list of handlers. Start builds the Host, passes it to
    /// the startup type's public Configuration method to register the handlers, and only then
    /// starts listening, so the list is filled before any request comes in. Each request then runs
    /// on its own task, where the first handler returning true ends the search. An exception from
    /// any handler is printed and answered with 500.
    /// </summary>
    public interface IAppBuilder
    {
        /// <summary>Adds a handler; it returns true when it has answered the request.</summary>
        void Use(Func<HttpListenerContext, bool> handler);
    }

    public static class AppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration config)
        {
            var invoker = new HttpMessageInvoker(new HttpServer(config));
            app.Use(context =>
            {
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                if (context.Request.HasEntityBody) request.Content = new StreamContent(context.Request.InputStream);
                foreach (string name in context.Request.Headers)
                {
                    var values = context.Request.Headers.GetValues(name);
                    if (!request.Headers.TryAddWithoutValidation(name, values)) request.Content?.Headers.TryAddWithoutValidation(name, values);
                }
                using (var response = invoker.SendAsync(request, CancellationToken.None).Result)
                {
                    context.Response.StatusCode = (int)response.StatusCode;
                    var headers = response.Content == null ? response.Headers : response.Headers.Concat(response.Content.Headers);
                    foreach (var header in headers.Where(h => h.Key != "Content-Length"))
                        context.Response.Headers[header.Key] = string.Join(", ", header.Value);
                    var body = response.Content?.ReadAsByteArrayAsync().Result ?? new byte[0];
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                return true;
            });
            return app;
        }

        public static IAppBuilder UseFileServer(this IAppBuilder app, FileServerOptions options)
        {
            app.Use(context =>
            {
                if (context.Request.HttpMethod != "GET" && context.Request.HttpMethod != "HEAD") return false;
                string urlPath = context.Request.Url.AbsolutePath;
                string path = Path.GetFullPath(Path.Combine(options.FileSystem.Root, Uri.UnescapeDataString(urlPath).TrimStart('/')));
                if (!path.StartsWith(options.FileSystem.Root)) return false;
                if (Directory.Exists(path))
                {
                    string defaultFile = options.EnableDefaultFiles
                        ? new[] { "default.htm", "default.html", "index.htm", "index.html" }.Select(n => Path.Combine(path, n)).FirstOrDefault(File.Exists)
                        : null;
                    if (defaultFile != null) path = defaultFile;
                    else if (options.EnableDirectoryBrowsing)
                    {
                        string prefix = urlPath.TrimEnd('/') + "/";
                        var listing = new StringBuilder($"<html><body><h1>Index of {WebUtility.HtmlEncode(urlPath)}</h1><ul>");
                        foreach (string entry in Directory.GetFileSystemEntries(path).Select(Path.GetFileName).OrderBy(n => n))
                            listing.Append($"<li><a href=\"{prefix}{Uri.EscapeDataString(entry)}\">{WebUtility.HtmlEncode(entry)}</a></li>");
                        listing.Append("</ul></body></html>");
                        return Send(context, Encoding.UTF8.GetBytes(listing.ToString()), "text/html; charset=utf-8");
                    }
                    else return false;
                }
                if (!File.Exists(path) || !options.StaticFileOptions.ContentTypeProvider.Mappings.TryGetValue(Path.GetExtension(path), out string contentType))
                    return false;
                return Send(context, File.ReadAllBytes(path), contentType);
            });
            return app;
        }

        static bool Send(HttpListenerContext context, byte[] body, string contentType)
        {
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            if (context.Request.HttpMethod == "GET") context.Response.OutputStream.Write(body, 0, body.Length);
            return true;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url)
        {
            var host = new Host(url);
            typeof(TStartup).GetMethod("Configuration").Invoke(Activator.CreateInstance<TStartup>(), new object[] { host });
            host.Listen();
            return host;
        }

        class Host : global::Owin.IAppBuilder, IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            readonly List<Func<HttpListenerContext, bool>> handlers = new List<Func<HttpListenerContext, bool>>();

            public Host(string url) { listener.Prefixes.Add(url); }

            public void Use(Func<HttpListenerContext, bool> handler) { handlers.Add(handler); }

            public void Listen()
            {
                listener.Start();
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = await listener.GetContextAsync(); }
                        catch (Exception) { return; }
                        var _ = Task.Run(() => Answer(context));
                    }
                });
            }

            void Answer(HttpListenerContext context)
            {
                try
                {
                    if (!handlers.Any(handle => handle(context))) context.Response.StatusCode = 404;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }

            public void Dispose() { listener.Close(); }
        }
    }
}

namespace Microsoft.Owin.FileSystems
{
    public class PhysicalFileSystem
    {
        public string Root { get; }

        /// <summary>Throws DirectoryNotFoundException when the folder is missing.</summary>
        public PhysicalFileSystem(string root)
        {
            Root = Path.GetFullPath(root.Replace('\\', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Directory.Exists(Root)) throw new DirectoryNotFoundException($"The folder '{Root}' does not exist.");
        }
    }
}

namespace Microsoft.Owin.StaticFiles
{
    public class FileServerOptions
    {
        /// <summary>
        /// Both switches start false in this stub. Katana's FileServerOptions turns default files
        /// on in its constructor, so a caller relying on that default gets no index page here.
        /// </summary>
        public bool EnableDefaultFiles { get; set; }
        public bool EnableDirectoryBrowsing { get; set; }
        public FileSystems.PhysicalFileSystem FileSystem { get; set; }
        public StaticFileOptions StaticFileOptions { get; } = new StaticFileOptions();
    }

    public class StaticFileOptions
    {
        public ContentTypes.FileExtensionContentTypeProvider ContentTypeProvider { get; set; } = new ContentTypes.FileExtensionContentTypeProvider();
    }
}

namespace Microsoft.Owin.StaticFiles.ContentTypes
{
    public class FileExtensionContentTypeProvider
    {
        /// <summary>
        /// This stub holds only a short list of extensions, where Katana's provider maps hundreds,
        /// including .json. A file whose extension is missing here is passed on to the next handler
        /// instead of being served.
        /// </summary>
        public IDictionary<string, string> Mappings { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".htm", "text/html" }, { ".html", "text/html" }, { ".css", "text/css" }, { ".js", "application/javascript" },
            { ".txt", "text/plain" }, { ".xml", "text/xml" }, { ".csv", "text/csv" }, { ".pdf", "application/pdf" },
            { ".zip", "application/zip" }, { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" },
            { ".gif", "image/gif" }, { ".svg", "image/svg+xml" }, { ".ico", "image/x-icon" }, { ".woff", "font/woff" }, { ".exe", "application/octet-stream" },
        };
    }
}
