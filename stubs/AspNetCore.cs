// Stand-in for ABP's Volo.Abp.AspNetCore.Mvc conventional controllers and exception handling, and for the sign-in
// server and identity module: users are listed in configuration ("Users") and a request names its user in X-User.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Authorization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Identity;

namespace Volo.Abp.Identity
{
    public class IdentityUser
    {
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public string[] Permissions { get; set; } = Array.Empty<string>();

        public ClaimsPrincipal CreatePrincipal() => new(new ClaimsIdentity(
            Permissions.Select(p => new Claim(PermissionPolicyProvider.PermissionClaimType, p))
                .Append(new Claim(ClaimTypes.NameIdentifier, Id.ToString())).Append(new Claim(ClaimTypes.Name, UserName ?? "")),
            "X-User"));
    }

    public interface IIdentityUserRepository
    {
        Task<IdentityUser> GetAsync(Guid id);
        Task<List<IdentityUser>> GetListAsync();
    }

    public class IdentityUserRepository : IIdentityUserRepository, ITransientDependency
    {
        private readonly IConfiguration _configuration;

        public IdentityUserRepository(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public Task<List<IdentityUser>> GetListAsync() =>
            Task.FromResult(_configuration.GetSection("Users").Get<List<IdentityUser>>() ?? new List<IdentityUser>());

        public async Task<IdentityUser> GetAsync(Guid id) =>
            (await GetListAsync()).FirstOrDefault(u => u.Id == id) ?? throw new EntityNotFoundException(typeof(IdentityUser), id);
    }
}

namespace Volo.Abp.AspNetCore.Mvc
{
    public class AbpAspNetCoreMvcOptions
    {
        public ConventionalControllerSetting ConventionalControllers { get; } = new();
    }

    public class ConventionalControllerSetting : List<Assembly>
    {
        public void Create(Assembly assembly) => Add(assembly);
    }
}

namespace Microsoft.AspNetCore.Builder
{
    public static class AbpConventionalEndpointExtensions
    {
        // Signs in the X-User user, then maps each public method of the application services ABP-style.
        public static void UseConfiguredEndpoints(this WebApplication app)
        {
            app.Use(async (http, next) =>
            {
                var userName = http.Request.Headers["X-User"].ToString();
                var users = await http.RequestServices.GetRequiredService<IIdentityUserRepository>().GetListAsync();
                Thread.CurrentPrincipal = http.User = users.FirstOrDefault(u => u.UserName == userName)?.CreatePrincipal() ?? new ClaimsPrincipal(new ClaimsIdentity());
                await next(http);
            });
            var types = app.Services.GetRequiredService<IOptions<AbpAspNetCoreMvcOptions>>().Value.ConventionalControllers
                .SelectMany(a => a.GetTypes()).Where(t => typeof(IApplicationService).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
            foreach (var type in types)
            {
                var service = type.Name.RemovePostFix("AppService").ToKebabCase();
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                             .Where(m => typeof(Task).IsAssignableFrom(m.ReturnType) && m.GetCustomAttribute<RemoteServiceAttribute>()?.IsEnabled != false))
                {
                    var action = method.Name.RemovePostFix("Async");
                    var verb = action.StartsWith("Get") ? "GET" : action.StartsWith("Create") ? "POST"
                        : action.StartsWith("Update") ? "PUT" : action.StartsWith("Delete") ? "DELETE" : "POST";
                    var route = $"/api/app/{service}";
                    if (action is "Get" or "Update" or "Delete" || (action is not "GetList" and not "Create" && method.GetParameters().FirstOrDefault()?.Name == "id"))
                    {
                        route += "/{id}";
                    }
                    if (action is not ("Get" or "Update" or "Delete" or "GetList" or "Create"))
                    {
                        route += "/" + (verb == "GET" ? action.RemovePreFix("Get") : action).ToKebabCase();
                    }
                    app.MapMethods(route, new[] { verb }, http => InvokeAsync(http, type, method, verb));
                }
            }
        }

        private static async Task InvokeAsync(HttpContext http, Type type, MethodInfo method, string verb)
        {
            try
            {
                var args = new List<object>();
                foreach (var parameter in method.GetParameters())
                {
                    var type0 = parameter.ParameterType;
                    if (!IsSimple(type0))
                    {
                        args.Add(verb is "POST" or "PUT"
                            ? await JsonSerializer.DeserializeAsync(http.Request.Body, type0, JsonSerializerOptions.Web)
                            : FromQuery(type0, http.Request.Query));
                        continue;
                    }
                    var raw = http.Request.RouteValues.TryGetValue(parameter.Name!, out var value) ? value?.ToString() : http.Request.Query[parameter.Name!].FirstOrDefault();
                    args.Add(raw == null ? (type0.IsValueType ? Activator.CreateInstance(type0) : null) : Convert(raw, type0));
                }
                var task = (Task)method.Invoke(http.RequestServices.GetRequiredService(type), args.ToArray())!;
                await task;
                if (method.ReturnType.IsGenericType)
                {
                    await http.Response.WriteAsJsonAsync(task.GetType().GetProperty("Result")!.GetValue(task), method.ReturnType.GetGenericArguments()[0]);
                }
                else
                {
                    http.Response.StatusCode = StatusCodes.Status204NoContent;
                }
            }
            catch (Exception exception)
            {
                exception = exception is TargetInvocationException { InnerException: not null } ? exception.InnerException : exception;
                http.Response.StatusCode = exception switch
                {
                    UserFriendlyException => StatusCodes.Status403Forbidden,
                    AbpAuthorizationException => http.User.Identity?.IsAuthenticated == true ? StatusCodes.Status403Forbidden : StatusCodes.Status401Unauthorized,
                    EntityNotFoundException => StatusCodes.Status404NotFound,
                    JsonException or FormatException or ArgumentException => StatusCodes.Status400BadRequest,
                    _ => StatusCodes.Status500InternalServerError
                };
                var message = http.Response.StatusCode == 500 ? "An internal error occurred during your request!" : exception.Message;
                await http.Response.WriteAsJsonAsync(new { error = new { message } });
            }
        }

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) || type == typeof(DateTime) || type == typeof(decimal);
        }

        private static object Convert(string raw, Type type) => TypeDescriptor.GetConverter(type).ConvertFromInvariantString(raw);

        private static object FromQuery(Type type, IQueryCollection query)
        {
            var input = Activator.CreateInstance(type)!;
            foreach (var property in type.GetProperties().Where(p => p.CanWrite && query.ContainsKey(p.Name)))
            {
                property.SetValue(input, Convert(query[property.Name].ToString(), property.PropertyType));
            }
            return input;
        }
    }
}
