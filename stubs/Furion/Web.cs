// Stand-in for the Furion web pieces: dynamic API controllers, friendly exceptions, unit of work,
// and the service registration that Furion's start performs.
using System.Reflection;
using Furion.DependencyInjection;
using Furion.DynamicApiController;
using Furion.EventBus;
using Furion.FriendlyException;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;

namespace Furion.DatabaseAccessor
{
    /// <summary>Runs the action in one transaction of the SqlSugar client: commit on success, rollback on a throw.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class UnitOfWorkAttribute : Attribute, IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var db = context.HttpContext.RequestServices.GetRequiredService<ISqlSugarClient>();
            db.Ado.BeginTran();
            var executed = await next();
            if (executed.Exception != null && !executed.ExceptionHandled)
                db.Ado.RollbackTran();
            else
                db.Ado.CommitTran();
        }
    }
}

namespace Furion
{
    public static class WebStandIns
    {
        /// <summary>Registers the project's services and controllers the way Furion's start does.</summary>
        public static IServiceCollection AddFurionStandIns(this IServiceCollection services, params Assembly[] assemblies)
        {
            App.Assemblies = assemblies;
            services.AddHttpContextAccessor();
            services.AddMemoryCache();
            services.AddSingleton<IEventPublisher, LogEventPublisher>();
            foreach (var type in assemblies.SelectMany(u => u.GetTypes()).Where(u => u.IsClass && !u.IsAbstract && !u.IsGenericTypeDefinition
                && (typeof(ITransient).IsAssignableFrom(u) || typeof(IDynamicApiController).IsAssignableFrom(u))))
                services.AddTransient(type);
            services.AddControllers(options =>
                {
                    options.Conventions.Add(new DynamicApiConvention());
                    options.Filters.Add(new FriendlyExceptionFilter());
                    options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
                })
                .ConfigureApplicationPartManager(manager =>
                {
                    foreach (var assembly in assemblies.Where(a => manager.ApplicationParts.OfType<AssemblyPart>().All(p => p.Assembly != a)))
                        manager.ApplicationParts.Add(new AssemblyPart(assembly));
                    manager.FeatureProviders.Add(new DynamicApiControllerFeatureProvider());
                })
                .AddControllersAsServices()
                .AddJsonOptions(options => options.JsonSerializerOptions.ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles);
            return services;
        }

        public static WebApplication UseFurionStandIns(this WebApplication app)
        {
            App.RootServices = app.Services;
            return app;
        }
    }

    internal class DynamicApiControllerFeatureProvider : ControllerFeatureProvider
    {
        protected override bool IsController(TypeInfo typeInfo)
            => typeInfo.IsClass && typeInfo.IsPublic && !typeInfo.IsAbstract && !typeInfo.ContainsGenericParameters
               && typeof(IDynamicApiController).IsAssignableFrom(typeInfo);
    }

    /// <summary>Routes api/{camelCase Name}/{template of the Http attribute}; methods without one are no actions.</summary>
    internal class DynamicApiConvention : IApplicationModelConvention
    {
        public void Apply(ApplicationModel application)
        {
            foreach (var controller in application.Controllers.Where(u => typeof(IDynamicApiController).IsAssignableFrom(u.ControllerType)))
            {
                // Without a Name on the attribute, this uses ASP.NET Core's controller name, which
                // drops only a Controller suffix. Furion also trims suffixes such as Service or
                // AppService.
                var name = controller.ControllerType.GetCustomAttribute<ApiDescriptionSettingsAttribute>()?.Name ?? controller.ControllerName;
                var prefix = new AttributeRouteModel(new RouteAttribute("api/" + char.ToLowerInvariant(name[0]) + name[1..]));
                foreach (var action in controller.Actions.ToList())
                {
                    var selectors = action.Selectors.Where(u => u.AttributeRouteModel != null).ToList();
                    if (selectors.Count == 0)
                    {
                        // Actions without an attribute route are removed here. Furion's dynamic
                        // API instead turns every public method into an action and takes its verb
                        // and route from the method name.
                        controller.Actions.Remove(action);
                        continue;
                    }
                    foreach (var selector in selectors)
                        selector.AttributeRouteModel = AttributeRouteModel.CombineAttributeRouteModel(prefix, selector.AttributeRouteModel);
                    if (!action.Attributes.OfType<HttpPostAttribute>().Any()) continue;
                    foreach (var parameter in action.Parameters.Where(u => u.BindingInfo?.BindingSource == null && !IsSimple(u.ParameterType)))
                        parameter.BindingInfo = new BindingInfo { BindingSource = BindingSource.Body };
                }
            }
        }

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid);
        }
    }

    internal class FriendlyExceptionFilter : IExceptionFilter, IActionFilter
    {
        /// <summary>A body or query that does not bind answers 400 with the binding errors.</summary>
        public void OnActionExecuting(ActionExecutingContext context)
        {
            if (!context.ModelState.IsValid)
                context.Result = new BadRequestObjectResult(context.ModelState);
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
        }

        public void OnException(ExceptionContext context)
        {
            // Friendly errors and argument errors reach the caller as 400 with their message.
            if (context.Exception is not (AppFriendlyException or ArgumentException)) return;
            context.Result = new ContentResult { StatusCode = StatusCodes.Status400BadRequest, Content = context.Exception.Message, ContentType = "text/plain; charset=utf-8" };
            context.ExceptionHandled = true;
        }
    }
}
