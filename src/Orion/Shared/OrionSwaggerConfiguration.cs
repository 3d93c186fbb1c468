using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi;
using Orion.Shared.Controllers;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Orion.Shared;

/// <summary>The Swagger documents of the API: one a version, the API key scheme and the XML comments.</summary>
public static class OrionSwaggerConfiguration
{
    public const string SecuritySchemeName = "OrionApiKey";

    public static void AddVersionedDocuments(SwaggerGenOptions options, string title, string v1Version, string v2Version, string description)
    {
        options.SwaggerDoc("v1", new OpenApiInfo { Title = title, Version = v1Version, Description = description });
        options.SwaggerDoc("v2", new OpenApiInfo { Title = title, Version = v2Version, Description = description });
        options.DocInclusionPredicate((documentName, api) => api.GroupName == documentName);
        options.EnableAnnotations();
    }

    public static void AddOrionSecurity(SwaggerGenOptions options)
    {
        options.AddSecurityDefinition(SecuritySchemeName, new OpenApiSecurityScheme
        {
            Type = SecuritySchemeType.Http,
            Scheme = "bearer",
            Description = "Your API key, sent as \"Authorization: Bearer {key}\"."
        });
        options.AddSecurityRequirement(document => new OpenApiSecurityRequirement
        {
            [new OpenApiSecuritySchemeReference(SecuritySchemeName, document)] = new List<string>()
        });
    }

    public static void AddOrionXmlComments(SwaggerGenOptions options)
    {
        foreach (var assembly in new[] { typeof(OrionControllerBase).Assembly, Assembly.GetEntryAssembly() })
        {
            var path = Path.Combine(AppContext.BaseDirectory, assembly?.GetName().Name + ".xml");
            if (assembly != null && File.Exists(path))
                options.IncludeXmlComments(path);
        }
    }
}
