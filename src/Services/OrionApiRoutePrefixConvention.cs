/*
 * Runs while ASP.NET Core builds the application model and puts an "api" segment in front of every
 * attribute route of controllers whose type is defined in OrionControllerBase's assembly.
 * Controllers from any other assembly keep their routes.
 */
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Orion.Shared.Controllers;

namespace Norvanex.Services;

/// <summary>
/// Prefixes the attribute routes of all controllers from OrionControllerBase's assembly with "api/".
/// </summary>
public class OrionApiRoutePrefixConvention : IApplicationModelConvention
{
    public void Apply(ApplicationModel application)
    {
        var orionAssembly = typeof(OrionControllerBase).Assembly;

        foreach (var controller in application.Controllers)
        {
            if (controller.ControllerType.Assembly != orionAssembly)
                continue;

            foreach (var selector in controller.Selectors)
            {
                if (selector.AttributeRouteModel is null)
                    continue;

                // Combining "api" with "notes/{id}" gives "api/notes/{id}". Selectors without an
                // attribute route were skipped above.
                selector.AttributeRouteModel = AttributeRouteModel.CombineAttributeRouteModel(
                    new AttributeRouteModel(new Microsoft.AspNetCore.Mvc.RouteAttribute("api")),
                    selector.AttributeRouteModel);
            }
        }
    }
}
