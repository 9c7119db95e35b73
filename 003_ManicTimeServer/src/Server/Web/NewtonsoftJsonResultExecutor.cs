using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Writes a <see cref="JsonResult"/> whose serializer settings are Newtonsoft's (a controller's Json(value, settings))
/// with Newtonsoft.Json; other JSON results go to MVC's own writer.
/// </summary>
public class NewtonsoftJsonResultExecutor : IActionResultExecutor<JsonResult>
{
    private readonly IActionResultExecutor<JsonResult> _mvcExecutor;

    private NewtonsoftJsonResultExecutor(IActionResultExecutor<JsonResult> mvcExecutor)
    {
        _mvcExecutor = mvcExecutor;
    }

    /// <summary>Puts this writer in front of the one MVC registered.</summary>
    public static void Register(IServiceCollection services)
    {
        var mvcExecutor = services.Single(service => service.ServiceType == typeof(IActionResultExecutor<JsonResult>));
        services.Remove(mvcExecutor);
        services.AddSingleton<IActionResultExecutor<JsonResult>>(provider => new NewtonsoftJsonResultExecutor((IActionResultExecutor<JsonResult>)ActivatorUtilities.CreateInstance(provider, mvcExecutor.ImplementationType)));
    }

    public async Task ExecuteAsync(ActionContext context, JsonResult result)
    {
        if (result.SerializerSettings is not JsonSerializerSettings settings)
        {
            await _mvcExecutor.ExecuteAsync(context, result);
            return;
        }

        var response = context.HttpContext.Response;
        response.ContentType = result.ContentType ?? "application/json; charset=utf-8";
        if (result.StatusCode != null)
            response.StatusCode = result.StatusCode.Value;
        await response.WriteAsync(JsonConvert.SerializeObject(result.Value, settings), context.HttpContext.RequestAborted);
    }
}
