// Stand-in for the Furion framework's App, Oops, L and marker types (Furion is not served here).
// Only the members that the project calls, handing the work to ASP.NET Core.
using System.Reflection;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Furion
{
    public static class App
    {
        /// <summary>Root provider, set when the web application is built.</summary>
        public static IServiceProvider RootServices { get; set; }

        /// <summary>Assemblies of the project, set by the start.</summary>
        public static IEnumerable<Assembly> Assemblies { get; set; } = Array.Empty<Assembly>();

        /// <summary>Current request's user, null outside a request.</summary>
        public static ClaimsPrincipal User => RootServices?.GetService<IHttpContextAccessor>()?.HttpContext?.User;

        public static T GetService<T>(IServiceProvider serviceProvider = null) where T : class
            => (serviceProvider ?? RootServices).GetService<T>();
    }
}

namespace Furion.DependencyInjection
{
    /// <summary>Classes that the start registers as transient services.</summary>
    public interface ITransient { }

    public interface IPrivateDependency { }
}

namespace Furion.DynamicApiController
{
    /// <summary>Classes whose routed public methods become HTTP actions.</summary>
    public interface IDynamicApiController { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ApiDescriptionSettingsAttribute : Attribute
    {
        public ApiDescriptionSettingsAttribute(params string[] groups) => Groups = groups;

        public string[] Groups { get; }

        /// <summary>Controller name, the route is api/{camelCase Name}.</summary>
        public string Name { get; set; }

        public int Order { get; set; }
    }
}

namespace Furion.FriendlyException
{
    /// <summary>A failure the caller sees as HTTP 400 with its message.</summary>
    public class AppFriendlyException : Exception
    {
        public AppFriendlyException(string message, object errorCode) : base(message) => ErrorCode = errorCode;

        public object ErrorCode { get; }
    }

    /// <summary>Message of an error-code enum member.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ErrorCodeItemMetadataAttribute : Attribute
    {
        public ErrorCodeItemMetadataAttribute(string errorMessage) => ErrorMessage = errorMessage;

        public string ErrorMessage { get; }
    }

    public static class Oops
    {
        public static AppFriendlyException Bah(string errorMessage, params object[] args)
            => new(args?.Length > 0 ? string.Format(errorMessage, args) : errorMessage, null);

        public static AppFriendlyException Bah(Enum errorCode, params object[] args)
        {
            var message = errorCode.GetType().GetField(errorCode.ToString())?.GetCustomAttribute<ErrorCodeItemMetadataAttribute>()?.ErrorMessage ?? errorCode.ToString();
            return new((args?.Length > 0 ? string.Format(message, args) : message), errorCode);
        }
    }
}

namespace Furion.Localization
{
    /// <summary>Texts are their own keys; arguments are formatted into them.</summary>
    public static class L
    {
        public static TextLocalizer Text { get; } = new();

        public sealed class TextLocalizer
        {
            public LocalizedString this[string name] => new(name, name);

            public LocalizedString this[string name, params object[] arguments] => new(name, string.Format(name, arguments));
        }
    }
}
