/*
 * Replaces the "[action]" token in attribute route templates with the method name minus its
 * "Async" suffix, leaving other methods and templates unchanged.
 */
using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace RendaLia.Web.Services;

public class RemoveAsyncSuffixFromActionRouteConvention : IActionModelConvention
{
    public void Apply(ActionModel action)
    {
        var name = action.ActionMethod.Name;
        if (!name.EndsWith("Async")) return;
        // Drops the five characters of "Async", so "ExportAsync" becomes "Export".
        var actionName = name[0..^5];
        foreach (var selector in action.Selectors)
        {
            if (selector.AttributeRouteModel?.Template?.Contains("[action]") != true) continue;
            selector.AttributeRouteModel.Template = selector.AttributeRouteModel.Template.Replace("[action]", actionName);
        }
    }
}
