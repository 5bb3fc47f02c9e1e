// Stand-in for the part of ASP.NET Core 8's minimal-API surface that SyncServer calls
// (WebApplication, CreateSlimBuilder, Use, MapGet/MapPost/MapPut, Results, IResult,
// ConfigureHttpJsonOptions), which does not exist for .NET Framework 4.8. It hands the real work
// to the Kestrel 2.3 packages: the server, TLS, limits, HttpContext and the request pipeline.
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Microsoft.AspNetCore.Builder
{
    public sealed class WebApplicationBuilder
    {
        sealed class LoggingBuilder(IServiceCollection services) : ILoggingBuilder { public IServiceCollection Services { get; } = services; }

        public IServiceCollection Services { get; } = new ServiceCollection();
        public ILoggingBuilder Logging { get; }
        public IWebHostBuilder WebHost { get; } = new WebHostBuilder().UseKestrel();

        internal WebApplicationBuilder() { Logging = new LoggingBuilder(Services); Services.AddLogging(); }

        public WebApplication Build()
        {
            var app = new WebApplication();
            app.Host = WebHost
                .ConfigureServices(services => { foreach (var d in Services) services.Add(d); })
                .Configure(pipeline => pipeline.Run(app.RunAsync))
                .Build();
            return app;
        }
    }

    /// <summary>Middleware registered with Use runs in order, then the first route that matches.</summary>
    public sealed class WebApplication : IAsyncDisposable
    {
        readonly List<Func<HttpContext, Func<Task>, Task>> middleware = [];
        readonly List<(string Method, string[] Segments, Delegate Handler)> routes = [];
        internal IWebHost Host = null!;

        internal WebApplication() { }

        public static WebApplicationBuilder CreateSlimBuilder() => new();

        public void Use(Func<HttpContext, Func<Task>, Task> step) => middleware.Add(step);
        public void MapGet(string pattern, Delegate handler) => Map("GET", pattern, handler);
        public void MapPost(string pattern, Delegate handler) => Map("POST", pattern, handler);
        public void MapPut(string pattern, Delegate handler) => Map("PUT", pattern, handler);
        void Map(string method, string pattern, Delegate handler) => routes.Add((method, pattern.Trim('/').Split('/'), handler));

        public Task StartAsync(CancellationToken cancellationToken = default) => Host.StartAsync(cancellationToken);
        public Task StopAsync(CancellationToken cancellationToken = default) => Host.StopAsync(cancellationToken);
        public ValueTask DisposeAsync() { Host.Dispose(); return default; }

        internal Task RunAsync(HttpContext ctx) => Step(ctx, 0);

        Task Step(HttpContext ctx, int index) =>
            index < middleware.Count ? middleware[index](ctx, () => Step(ctx, index + 1)) : EndpointAsync(ctx);

        async Task EndpointAsync(HttpContext ctx)
        {
            var path = ctx.Request.Path.Value?.Trim('/').Split('/') ?? [];
            foreach (var (method, segments, handler) in routes)
            {
                if (method != ctx.Request.Method || !Match(segments, path, out var values)) continue;
                var parameters = handler.Method.GetParameters();
                var args = new object?[parameters.Length];
                // Arguments come only from HttpContext and route values in this stub. ASP.NET Core
                // also binds query strings, headers, bodies and services. Here a parameter that
                // matches no route value answers 400 instead of being bound from elsewhere.
                for (int i = 0; i < args.Length; i++)
                {
                    if (parameters[i].ParameterType == typeof(HttpContext)) args[i] = ctx;
                    else if (!values.TryGetValue(parameters[i].Name!, out var raw)) { ctx.Response.StatusCode = StatusCodes.Status400BadRequest; return; }
                    else if (parameters[i].ParameterType == typeof(Guid)) args[i] = Guid.Parse(raw);
                    else args[i] = raw;
                }
                object? result;
                try { result = handler.DynamicInvoke(args); }
                catch (TargetInvocationException ex) when (ex.InnerException is not null) { throw ex.InnerException; }
                if (result is Task<IResult> pending) result = await pending;
                else if (result is Task task) { await task; result = null; }
                // Only IResult values are written here. ASP.NET Core would also write a returned
                // string as text and any other object, including the value of a Task<T>, as JSON;
                // this stub discards both.
                if (result is IResult answer) await answer.ExecuteAsync(ctx);
                return;
            }
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
        }

        /// <summary>Literal segments compare ignoring case; "{name}" takes any segment and "{name:guid}" only a Guid.</summary>
        static bool Match(string[] pattern, string[] path, out Dictionary<string, string> values)
        {
            values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (pattern.Length != path.Length) return false;
            for (int i = 0; i < pattern.Length; i++)
            {
                var segment = pattern[i];
                if (segment.StartsWith("{") && segment.EndsWith("}"))
                {
                    var parts = segment.Trim('{', '}').Split(':');
                    var value = Uri.UnescapeDataString(path[i]);
                    if (parts.Length > 1 && parts[1] == "guid" && !Guid.TryParse(value, out _)) return false;
                    values[parts[0]] = value;
                }
                else if (!segment.Equals(path[i], StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }
    }
}

namespace Microsoft.AspNetCore.Hosting
{
    public static class KestrelConfigurationExtensions
    {
        public static IWebHostBuilder ConfigureKestrel(this IWebHostBuilder builder, Action<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions> options) =>
            builder.ConfigureServices(services => services.Configure(options));
    }
}

namespace Microsoft.AspNetCore.Http
{
    public interface IResult
    {
        Task ExecuteAsync(HttpContext httpContext);
    }

    public sealed class JsonOptions
    {
        public JsonSerializerOptions SerializerOptions { get; } = new(JsonSerializerDefaults.Web);
    }

    public static class Results
    {
        sealed class StatusResult(int status) : IResult
        {
            public Task ExecuteAsync(HttpContext httpContext) { httpContext.Response.StatusCode = status; return Task.CompletedTask; }
        }

        sealed class EmptyResult : IResult
        {
            public Task ExecuteAsync(HttpContext httpContext) => Task.CompletedTask;
        }

        sealed class JsonResult(object? value, JsonSerializerOptions? options, int? status) : IResult
        {
            public async Task ExecuteAsync(HttpContext httpContext)
            {
                var settings = options ?? httpContext.RequestServices?.GetService<IOptions<JsonOptions>>()?.Value.SerializerOptions ?? new JsonSerializerOptions(JsonSerializerDefaults.Web);
                var body = JsonSerializer.SerializeToUtf8Bytes(value, value?.GetType() ?? typeof(object), settings);
                httpContext.Response.StatusCode = status ?? StatusCodes.Status200OK;
                httpContext.Response.ContentType = "application/json; charset=utf-8";
                httpContext.Response.ContentLength = body.Length;
                await httpContext.Response.Body.WriteAsync(body, 0, body.Length, httpContext.RequestAborted);
            }
        }

        /// <summary>Does nothing, for a handler that has already written its response.</summary>
        public static IResult Empty { get; } = new EmptyResult();
        public static IResult Ok() => new StatusResult(StatusCodes.Status200OK);
        /// <summary>
        /// contentType is ignored in this stub, which always sends application/json; charset=utf-8,
        /// unlike ASP.NET Core, which uses a content type that is passed in.
        /// </summary>
        public static IResult Json(object? data, JsonSerializerOptions? options = null, string? contentType = null, int? statusCode = null) => new JsonResult(data, options, statusCode);
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class HttpJsonServiceExtensions
    {
        public static IServiceCollection ConfigureHttpJsonOptions(this IServiceCollection services, Action<Microsoft.AspNetCore.Http.JsonOptions> configure) => services.Configure(configure);
    }
}
