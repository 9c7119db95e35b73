// Stand-in for GitHub (github.com OAuth and api.github.com) and Atlassian (auth.atlassian.com and api.atlassian.com),
// which can't be reached here: it serves on 127.0.0.1 the calls the GitHub plug-in and JiraAuthentication make, answering
// from its own data (a JSON file, read again when it changes) and the request.
//
//   dotnet run --project stubs/ExternalApis -- --urls http://127.0.0.1:18101 --data stubs/ExternalApis/data.json
//
// Point the server at it: gitHub.url and gitHub.apiUrl, jira.app.authUrl ("<url>/") and jira.app.apiUrl.
using Microsoft.AspNetCore.Builder;

namespace Stubs;

public static class ExternalApisProgram
{
    public static void Main(string[] args)
    {
        var dataFile = Path.GetFullPath(args.SkipWhile(a => a != "--data").Skip(1).FirstOrDefault() ?? Path.Combine(AppContext.BaseDirectory, "data.json"));
        var app = Create(args, new StubWorld(dataFile));
        app.Run();
    }

    /// <summary>The stand-in over a world; with "--urls http://127.0.0.1:0" it takes a free port (app.Urls once started).</summary>
    public static WebApplication Create(string[] args, StubWorld world)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        GitHubApi.Map(app, world);
        AtlassianApi.Map(app, world);
        return app;
    }
}
