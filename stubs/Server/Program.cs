// Stand-in for the Eureka content server at AppConfig.BaseUrl, written from the app's calls
// (Services/HttpAuthService, HttpDocumentsService, HttpVideosService, HttpAppErrorListener,
// ApiClientManager, FileSystemAnnotationsService, FilesystemLocalDocumentService), and the video
// storage (Media.cs: VideoDownloadService, VideoVariantEstimator, VideoProxyModule).
//
//   dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 [--data <dir>]
//
// The data folder is --data, else env EUREKA_SERVER_DATA, else the copy of data/ beside the program.
// The server writes into it, so tests should point it at a temporary copy.
using System.Text.Encodings.Web;
using System.Text.Json;
using Eureka.Server;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.Logging.AddSimpleConsole(o => { o.SingleLine = true; o.TimestampFormat = "HH:mm:ss "; });
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

string dataDir = DataStore.Resolve(builder.Configuration["data"], Environment.GetEnvironmentVariable("EUREKA_SERVER_DATA"));
var store = new DataStore(dataDir);
builder.Services.AddSingleton(store);
builder.Services.AddSingleton(new UrlSigner(store.LoadOrCreateSecret()));
builder.Services.ConfigureHttpJsonOptions(o =>
{
    // Replies carry the app's own property names (Newtonsoft reads them in any case anyway).
    o.SerializerOptions.PropertyNamingPolicy = null;
    o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
});

var app = builder.Build();
var log = app.Logger;
log.LogInformation("Eureka content server stand-in; data folder {Dir}", store.Directory);

// One line per request, and a plain-text 500 for anything unexpected (e.g. a half-edited data file).
app.Use(async (ctx, next) =>
{
    try
    {
        await next(ctx);
    }
    catch (Exception ex) when (!ctx.Response.HasStarted)
    {
        log.LogError(ex, "{Method} {Path} failed", ctx.Request.Method, ctx.Request.Path);
        ctx.Response.StatusCode = StatusCodes.Status500InternalServerError;
        ctx.Response.ContentType = "text/plain; charset=utf-8";
        await ctx.Response.WriteAsync("Server error: " + ex.Message);
    }
    log.LogInformation("{Method} {Path} -> {Status}", ctx.Request.Method, ctx.Request.Path, ctx.Response.StatusCode);
});

app.MapMedia(store, log);
app.MapEurekaApi();
app.MapStorage();

app.Run();
