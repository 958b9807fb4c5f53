// Stands in for the Drarotec cloud analysis service (its partner API), which cannot be reached
// here: one in-memory account that answers from what the client sends. See README "Stand-ins".
using System.Text.Json;

namespace DrarotecApi;

public static class Program
{
    public static void Main(string[] args) => StandIn.Build(args).Run();
}

/// <summary>
/// Start options: --email and --password (the account login), --api-key (an organization key,
/// none by default), --base-path, --analyses (how many analyses the account may run) and
/// --token-seconds (how long a login token lasts). Everything else goes to the web host (--urls).
/// </summary>
public sealed record StandInOptions(string Email, string Password, string ApiKey, string BasePath, int Analyses, int TokenSeconds)
{
    public static StandInOptions Parse(string[] args)
    {
        string Opt(string name, string fallback)
        {
            var i = Array.IndexOf(args, "--" + name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }
        return new(Opt("email", "demo@example.com"), Opt("password", "demo"), Opt("api-key", ""),
            "/" + Opt("base-path", "/partner-api").Trim('/'), int.Parse(Opt("analyses", "100")), int.Parse(Opt("token-seconds", "3600")));
    }
}

public static class StandIn
{
    /// <summary>The stand-in as a web application, to Run from the command line or StartAsync in-process.</summary>
    public static WebApplication Build(string[] args)
    {
        var options = StandInOptions.Parse(args);
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var account = new Account(options);
        builder.Services.AddSingleton(account);
        var app = builder.Build();

        // Open to all: the login, and the presigned upload and download links.
        var root = app.MapGroup(options.BasePath);
        root.MapPost("/v2/auth/token", (TokenRequest body) => account.Login(body));
        root.MapGet("/v2/files/{id}", (string id) => account.Download(id));
        root.MapPut("/v2/uploads/{session}/{index:int}", async (string session, int index, HttpRequest q) =>
        {
            using var data = new MemoryStream();
            await q.Body.CopyToAsync(data);
            return account.Put(session, index, data.ToArray());
        });

        // Everything else needs a token: a login's, or the API key (as Bearer or x-api-key).
        var api = root.MapGroup("/v2").AddEndpointFilter(async (ctx, next) =>
            account.Authorize(ctx.HttpContext) ? await next(ctx) : Account.Error(401, "missing, unknown or expired token"));
        api.MapGet("/users/me", (HttpContext c) => account.Me(c));
        api.MapPost("/patients", (HttpRequest q, PatientBody body) => account.CreatePatient(q, body));
        api.MapGet("/patients", (HttpRequest q) => account.ListPatients(q));
        api.MapGet("/patients/{uid}", (HttpRequest q, string uid) => account.GetPatient(q, uid));
        api.MapPatch("/patients/{uid}", (HttpRequest q, string uid, PatientBody body) => account.UpdatePatient(q, uid, body));
        api.MapGet("/patients/{uid}/analyses", (HttpRequest q, string uid) => account.ListAnalyses(q, uid));
        api.MapPost("/patients/{uid}/studies", (string uid, StudyBody body) => account.CreateStudy(uid, body));
        api.MapGet("/studies/{uid}", (string uid) => account.GetStudy(uid));
        api.MapGet("/studies/{uid}/images", (HttpRequest q, string uid) => account.ListImages(q, uid));
        api.MapPost("/studies/{uid}/analyses", (HttpRequest q, string uid, AnalysisBody body) => account.RequestAnalysis(q, uid, body));
        api.MapPost("/uploads", (UploadBody body) => account.OpenUpload(body));
        api.MapPost("/uploads/urls", (HttpRequest q, UploadBody body) => account.UploadUrls(q, body));
        api.MapPost("/uploads/progress", (UploadBody body) => account.Progress(body));
        api.MapPost("/uploads/close", (UploadBody body) => account.CloseUpload(body));
        api.MapGet("/analyses", (HttpRequest q) => account.ListAnalyses(q, null));
        api.MapGet("/analyses/{uid}", (HttpRequest q, string uid) => account.Poll(q, uid));
        api.MapGet("/analyses/{uid}/pdf", (string uid) => account.Artifact(uid, r => r.PdfId));
        api.MapGet("/analyses/{uid}/stl", (string uid) => account.Artifact(uid, r => r.StlId));
        api.MapPost("/image-detections/search", (HttpRequest q, DetectionSearch body) => account.Detections(q, body));

        // The web app's pages that webpage_url points at.
        app.MapGet("/patients/{**rest}", (string rest) => Results.Text("Drarotec web app (stand-in): patients/" + rest));
        return app;
    }
}
