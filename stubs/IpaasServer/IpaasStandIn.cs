// Stand-in for the integration platform (iPaaS) that the service reports to. It serves the paths in
// SydetixConstants on the address given with --urls, refuses any call whose Authentication header
// is not its --ApiKey (401), records each call it takes (method, path and body) on the console
// and as one JSON line in --RecordFile, answers the heartbeat GET with a status, and hands out the
// agent configuration read from --ConfigFile (404 without one).
using System.Text.Json;

namespace IpaasServer
{
    public static class IpaasStandIn
    {
        private static readonly object RecordLock = new();

        public static Task Main(string[] args) => Build(args).RunAsync();

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            var apiKey = app.Configuration["ApiKey"];
            var recordFile = app.Configuration["RecordFile"];
            var configFile = app.Configuration["ConfigFile"];

            app.Use(async (context, next) =>
            {
                if (string.IsNullOrEmpty(apiKey) || context.Request.Headers["Authentication"] != apiKey)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                await next();
            });

            foreach (var path in new[] { "ipaas/v1/ingestion/safety", "ipaas/v1/ingestion/itsm", "ipaas/v1/ingestion/itsm/close", "ipaas/v1/ingestion/safety/readers", "ipaas/v1/agent/heartbeat" })
            {
                app.MapPost(path, context => Record(context, recordFile));
            }
            app.MapDelete("ipaas/v1/ingestion/safety/readersmapping", context => Record(context, recordFile));
            app.MapGet("ipaas/v1/agent/heartbeat", () => Results.Json(new { status = "OK" }));
            app.MapGet("v1/agent/configuration", async context =>
            {
                await Record(context, recordFile);
                if (string.IsNullOrEmpty(configFile) || !File.Exists(configFile))
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(File.ReadAllText(configFile));
            });
            return app;
        }

        private static async Task Record(HttpContext context, string recordFile)
        {
            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            var line = JsonSerializer.Serialize(new { time = DateTime.UtcNow, method = context.Request.Method, path = context.Request.Path.Value, body });
            lock (RecordLock)
            {
                Console.WriteLine(line);
                if (!string.IsNullOrEmpty(recordFile))
                {
                    File.AppendAllText(recordFile, line + Environment.NewLine);
                }
            }
            context.Response.StatusCode = StatusCodes.Status200OK;
        }
    }
}
