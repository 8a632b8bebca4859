/*
 * Serves an HTML diagnostics page for any request whose path starts with a configurable base path,
 * and passes every other request to the next middleware. The segment after the base path picks a
 * handler from a keyed table, and each handler renders request headers, claims or assembly
 * versions as an HTML table through BuildTable. The same table of handler keys builds the
 * navigation menu, so adding a handler in the constructor also adds its link. The page is put
 * together from small TagBuilder pieces and encoded once, when it is written to the response.
 */
using System.Reflection;
using System.Security.Claims;
using System.Text.RegularExpressions;
using MileZo.Sessions;
using MileZo.TypeFinders;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using System;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using System.Text.Encodings.Web;


namespace MileZo.Diagnostics
{

    public class FwdevDiagnositicMiddleware
    {
        RequestDelegate _next;
        private readonly string _basePath;
        /// <summary>
        /// Maps a command segment to a function that renders that page's body. The key is used both
        /// for dispatch and as the visible link text and URL segment.
        /// </summary>
        Dictionary<string, Func<HttpContext, Task<IHtmlContent>>> _handlers = new();
        /// <summary>
        /// TryAdd leaves the first entry in place if a key is registered twice.
        /// </summary>
        public FwdevDiagnositicMiddleware(RequestDelegate next, string basePath = "/fwdev")
        {
            _next = next;
            _basePath = basePath;
            _handlers.TryAdd("ASSEMBLY_VERSIONS", AssemblyInfoResult);
            _handlers.TryAdd("HEADER_INFO", HeaderInfo);
            _handlers.TryAdd("IDENTITY_INFO", IdentityInfo);
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // Request.Path is relative to PathBase, and the match ignores case. A request to
            // "/fwdevX" also matches and is handled here, with "X" as its command.
            if (context.Request.Path.HasValue && context.Request.Path.Value.StartsWith(_basePath, StringComparison.OrdinalIgnoreCase))
            {
                await ProcessStatusPage(context);
            }
            else
            {
                await _next(context);
            }
        }

        private async Task ProcessStatusPage(HttpContext context)
        {
            // For example, with basePath "/fwdev", the path "/fwdev/HEADER_INFO/x" becomes
            // "/HEADER_INFO/x", splits to "", "HEADER_INFO" and "x", and the blank segment is
            // dropped by IsNotNullOrWhitespace. Only the first segment is used.
            var restPath = context.Request.Path.ToString().Substring(_basePath.Length).Split("/").Where(x => x.IsNotNullOrWhitespace()).ToList();
            IHtmlContent content = null;
            var rootCommand = restPath.FirstOrDefault();
            // The dictionary uses its default comparer, so the lookup here is case-sensitive even
            // though the base-path match is not. An unknown or missing command still produces a
            // page with the menu and no content.
            if (rootCommand != null && _handlers.ContainsKey(rootCommand))
            {
                content = await _handlers[rootCommand]?.Invoke(context);
            }


            // The command is used as the page title, and the CSS blocks are added before the menu
            // and the handler output.
            var page = new HtmlContentBuilder()
                .CreateHtmlPage(rootCommand)
                .AppendHtml(TableStyles)
                .AppendHtml(NavMenuStyles)
                .AppendHtml(NavMenu(context))
                .AppendHtml(content);

            using var writer = new StringWriter();
            // TagBuilder text added with Append is HTML-encoded here. Fragments added with
            // AppendHtml, such as the style blocks, are written as they are.
            page.WriteTo(writer, HtmlEncoder.Default);
            context.Response.ContentType = "text/html";
            // The status is 200 whatever the command, including when no handler matched.
            context.Response.StatusCode = StatusCodes.Status200OK;
            await context.Response.WriteAsync(writer.ToString(), context.RequestAborted);

        }

        public const string NavMenuStyles = """

            <style type="text/css">
            ul.navmenu {
              display: block;
            }
            
            ul.navmenu > li {
              list-style: none;
              display: inline-block;
              margin-left: 15px;
            }
            </style>

            """;

        private TagBuilder NavMenu(HttpContext httpContext)
        {
            // PathBase is put in front so the links still resolve when the app is mounted under a
            // sub-path. For example, PathBase "/app" gives links like "/app/fwdev/HEADER_INFO".
            var prePath = httpContext.Request.PathBase.HasValue ? httpContext.Request.PathBase.Value : string.Empty;
            prePath += _basePath;
            var menuBuilder = new TagBuilder("div");

            var menu = new TagBuilder("ul");
            menu.AddCssClass("navmenu");

            foreach (var handler in _handlers)
            {
                var li = new TagBuilder("li");
                var a = new TagBuilder("a");
                // Each link ends in the handler key, which InvokeAsync and ProcessStatusPage then
                // read back as the command.
                a.Attributes.TryAdd("href", prePath + "/" + handler.Key);
                a.InnerHtml.AppendHtml(handler.Key);
              
                li.InnerHtml.AppendHtml(a);
                menu.InnerHtml.AppendHtml(li);
            }
            menuBuilder.InnerHtml.AppendHtml(menu);
            return menuBuilder;
        }




        public async Task<IHtmlContent> AssemblyInfoResult(HttpContext httpContext)
        {
            string assemblyNameFilterPattern = "";
            // The ITypeFinder is resolved from the request's service scope each time this page is
            // requested.
            var typeFinder = httpContext.RequestServices.GetRequiredService<ITypeFinder>();
            var assemblies = typeFinder.GetAssemblies();
            var assemblyVersions = assemblies.Select(x =>
            {
                var assemblyName = x.GetName();
                return new
                {
                    Name = assemblyName.Name,
                    Version = assemblyName.Version,
                    FullName = assemblyName.FullName
                };
            }).Where(x => x.Version > new Version(0, 0, 0, 0)).OrderBy(x => x.Name).ToList();
            if (assemblyNameFilterPattern != null)
                assemblyVersions = assemblyVersions.Where(x => Regex.IsMatch(x.Name, assemblyNameFilterPattern, RegexOptions.IgnoreCase)).ToList();
            await Task.CompletedTask;
            return BuildTable(assemblyVersions);
        }


        public async Task<IHtmlContent> IdentityInfo(HttpContext httpContext)
        {
            // An unauthenticated user and an identity that is not a ClaimsIdentity both get the
            // same plain message instead of a table.
            if (!httpContext.User.Identity.IsAuthenticated) return new StringHtmlContent("Not Authenticated");
            if (httpContext.User.Identity is not ClaimsIdentity claimsIdentity) return new StringHtmlContent("Not Authenticated");

            // A claim type can occur more than once, and each occurrence becomes its own row.
            var headerInfos = claimsIdentity.Claims.Select(x => new { Key = x.Type, Value = x.Value }).ToList();


            headerInfos = headerInfos.OrderBy(x => x.Key).ToList();
            await Task.CompletedTask;
            return BuildTable(headerInfos);
        }


        public async Task<IHtmlContent> HeaderInfo(HttpContext httpContext)
        {
            var requestSession = httpContext.RequestServices.GetRequiredService<IRequestSession>();

            // A header with several values becomes one row with the values joined by commas. For
            // example, the values "a" and "b" become "a,b".
            var headerInfos = httpContext.Request.Headers.Select(x => new { Key = x.Key, Value = string.Join(",", x.Value) }).ToList();

            headerInfos.Add(new { Key = "Request.Scheme", Value = httpContext.Request.Scheme });
            headerInfos.Add(new { Key = "Request.Host", Value = httpContext.Request.Host.ToString() });

            // Cookies are shown as key=value pairs joined by commas in a single row.
            headerInfos.Add(new { Key = "Request.Cookies", Value = string.Join(",", httpContext.Request.Cookies.Select(x => $"{x.Key}={x.Value}")) });
            headerInfos.Add(new { Key = "Request.ContentType", Value = httpContext.Request.ContentType });
            headerInfos.Add(new { Key = "Request.Method", Value = httpContext.Request.Method });
            headerInfos.Add(new { Key = "Request.QueryString", Value = httpContext.Request.QueryString.ToString() });
            headerInfos.Add(new { Key = "Request.Protocol", Value = httpContext.Request.Protocol.ToString() });
            headerInfos.Add(new { Key = "Request.IsHttps", Value = httpContext.Request.IsHttps.ToString() });

            // These rows show the values IRequestSession computes for this request, next to the
            // raw request data above.
            headerInfos.Add(new { Key = "RequestSession_ClientIp", Value = requestSession.ClientIp });
            headerInfos.Add(new { Key = "RequestSession_HostWithScheme", Value = requestSession.HostWithScheme });
            headerInfos.Add(new { Key = "RequestSession_Scheme", Value = requestSession.Scheme });
            headerInfos.Add(new { Key = "RequestSession_UpstreamIp", Value = requestSession.UpstreamIp });

            var hostEnvironment = httpContext.RequestServices.GetRequiredService<IHostEnvironment>();
            headerInfos.Add(new { Key = nameof(hostEnvironment.ApplicationName), Value = hostEnvironment.ApplicationName });
            headerInfos.Add(new { Key = nameof(hostEnvironment.EnvironmentName), Value = hostEnvironment.EnvironmentName });

            // Header rows and the added request, session and environment rows are sorted together
            // by key.
            headerInfos = headerInfos.OrderBy(x => x.Key).ToList();
            await Task.CompletedTask;
            return BuildTable(headerInfos);
        }



        /// <summary>
        /// Builds a fieldset with a table. The public instance properties of T are found by
        /// reflection and become the columns, in the order reflection returns them. With the
        /// anonymous types used here, the columns are Key and Value, or Name, Version and FullName.
        /// </summary>
        public static IHtmlContent BuildTable<T>(List<T> records, string tableName = "Table")
        {
            var fieldset = new TagBuilder("fieldset");
            fieldset.InnerHtml.AppendTag("legend", tableName);

            var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);

            var table = new TagBuilder("table");
            table.AddCssClass("pure-table");


            // Property names are written into the header row as raw HTML, without encoding.
            table.InnerHtml.AppendHtml("<thead><tr>" + string.Join("", properties.Select(x => "<th>" + x.Name + "</th>")) + "</tr></thead>");
            for (int i = 0; i < records.Count; i++)
            {
                var record = records[i];
                TagBuilder tr = new TagBuilder("tr");
                // Indices 0, 2, 4 are the first, third and fifth rows, so they get the
                // "pure-table-odd" class used for shading in TableStyles.
                if (i % 2 == 0)
                    tr.AddCssClass("pure-table-odd");

                foreach (var header in properties)
                {
                    // A null property value becomes an empty cell. Cell text goes through
                    // AppendTag, so it is encoded when the page is written.
                    tr.AppendTag("td", header.GetValue(record)?.ToString() ?? string.Empty);
                }
                table.InnerHtml.AppendHtml(tr);
            }
            fieldset.InnerHtml.AppendHtml(table);
            return fieldset;
        }

        /// <summary>
        /// The "pure-table" and "pure-table-odd" classes here match the classes BuildTable assigns.
        /// </summary>
        public static string TableStyles = """

            <style type="text/css">
            html {
                font-family: sans-serif;    
                -ms-text-size-adjust: 100%;
                -webkit-text-size-adjust: 100%;
            }
            
            body {
                margin: 10px;
            }
            table {
                border-collapse: collapse;
                border-spacing: 0;
                font-size: 10px;
                width: 100%;
            }
             
            td,th {
                padding: 0;
            }
             
            .pure-table {
                border-collapse: collapse;
                border-spacing: 0;
                empty-cells: show;
                border: 1px solid #cbcbcb;
            }
             
            .pure-table caption {
                color: #000;
                font: italic 85%/1 arial,sans-serif;
                padding: 1em 0;
                text-align: center;
            }
             
            .pure-table td,.pure-table th {
                border-left: 1px solid #cbcbcb;
                border-width: 0 0 0 1px;
                margin: 0;
                overflow: visible;
                padding: .5em 1em;
            }
             
            .pure-table thead {
                background-color: #e0e0e0;
                color: #000;
                text-align: left;
                vertical-align: bottom;
            }
             
            .pure-table td {
                background-color: transparent;
            }
             
            .pure-table-odd td {
                background-color: #f2f2f2;
            }
            </style>

            """;

    }

    internal static class HtmlContentExtensions
    {
        /// <summary>
        /// Wraps content in a new element of the given tag. Append treats the content as text, so
        /// it is encoded on output, and the builder is returned for chaining.
        /// </summary>
        internal static IHtmlContent AppendTag(this IHtmlContentBuilder builder, string tag, string content)
        {
            var t = new TagBuilder(tag);
            t.InnerHtml.Append(content);
            builder.AppendHtml(t);
            return builder;
        }
        /// <summary>
        /// Lets a TagBuilder take a child element directly by forwarding to its InnerHtml.
        /// </summary>
        internal static IHtmlContent AppendTag(this TagBuilder builder, string tag, string content)
        {
            builder.InnerHtml.AppendTag(tag, content);
            return builder;
        }

        /// <summary>
        /// Appends an html element holding a head with the given title and an empty body, and
        /// returns the same builder so more content can be chained onto it.
        /// </summary>
        internal static IHtmlContentBuilder CreateHtmlPage(this IHtmlContentBuilder builder, string title)
        {
            var html = new TagBuilder("html");
            var head = new TagBuilder("head");
            head.AppendTag("title", title);
            html.InnerHtml.AppendHtml(head);
            var body = new TagBuilder("body");
            html.InnerHtml.AppendHtml(body);
            builder.AppendHtml(html);
            return builder;
        }
    }
}
