using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Server.ErrorStatusCodePage;
using Oblatix.ManicTime.Server.ServerVersioning;
using Oblatix.ManicTime.Server.Web;

namespace ManicTimeServer;

/// <summary>The server's ASP.NET pipeline.</summary>
public class ServerStartup
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        services.AddControllers()
            .AddJsonOptions(options => options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)));
    }

    public void Configure(IApplicationBuilder app)
    {
        app.UseMiddleware<ErrorStatusCodePageMiddleware>();
        app.UseMiddleware<ApiHomeMiddleware>();
        app.UseMiddleware<MinServerVersionCheckMiddleware>();
        app.UseMiddleware<AddServerVersionMiddleware>();
        if (Directory.Exists(FileServer.RootDir))
        {
            var fileProvider = new PhysicalFileProvider(FileServer.RootDir);
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = fileProvider });
            app.UseStaticFiles(new StaticFileOptions { FileProvider = fileProvider });
        }
        app.UseRouting();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
    }
}
