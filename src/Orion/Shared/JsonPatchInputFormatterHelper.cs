using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Orion.Shared;

/// <summary>The Newtonsoft JSON Patch input formatter alone, so that only PATCH bodies go through Newtonsoft.</summary>
public static class JsonPatchInputFormatterHelper
{
    public static IInputFormatter Get()
    {
        var services = new ServiceCollection().AddLogging().AddMvc().AddNewtonsoftJson().Services.BuildServiceProvider();
        return services.GetRequiredService<IOptions<MvcOptions>>().Value.InputFormatters
            .OfType<NewtonsoftJsonPatchInputFormatter>().First();
    }
}
