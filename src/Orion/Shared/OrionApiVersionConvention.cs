using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace Orion.Shared;

/// <summary>
/// Serves the actions of the chosen controllers as version 1 at their own route and as version 2 under
/// "api/v2/"; each version is the group of its Swagger document ("v1", "v2").
/// </summary>
public class OrionApiVersionConvention : IApplicationModelConvention
{
    private readonly Func<ControllerModel, bool> _appliesTo;

    public OrionApiVersionConvention(Func<ControllerModel, bool> appliesTo)
    {
        _appliesTo = appliesTo;
    }

    public void Apply(ApplicationModel application)
    {
        foreach (var controller in application.Controllers.Where(_appliesTo))
        {
            var controllerRoute = controller.Selectors.FirstOrDefault()?.AttributeRouteModel;
            foreach (var action in controller.Actions.ToList())
            {
                action.ApiExplorer.GroupName = "v1";
                var v2 = new ActionModel(action);
                v2.ApiExplorer.GroupName = "v2";
                foreach (var selector in v2.Selectors)
                {
                    var template = AttributeRouteModel.CombineAttributeRouteModel(controllerRoute, selector.AttributeRouteModel)?.Template;
                    if (template == null)
                        continue;
                    template = template.StartsWith("api/", StringComparison.OrdinalIgnoreCase) ? "api/v2/" + template[4..] : "v2/" + template;
                    selector.AttributeRouteModel = new AttributeRouteModel { Template = "/" + template };
                }
                controller.Actions.Add(v2);
            }
        }
    }
}
