/*
 * Registers the settings, the file provider and a named HTTP client, and serves the user-file root
 * as static files under "/files". GetRoot resolves the folder the same way as the provider's
 * settings-based constructor: it defaults to "userfiles", expands environment variables and places
 * relative paths under the content root. It also creates the folder if it is missing.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Quasar.Common.Userfiles;

public static class Startup
{
    public static IServiceCollection AddUserfiles(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<Settings>(configuration.GetSection("Userfiles"));
        // Transient, so each resolution builds a new root-level provider.
        services.AddTransient<UserFilesProvider,PhysicalUserFilesProvider>();
        services.AddHttpClient(PhysicalUserFilesProvider.ClientName);
        return services;
    }

    public static IApplicationBuilder UseUserfiles(this IApplicationBuilder app, IHostEnvironment environment)
    {
        var root = GetRoot(app,environment);
        app.UseStaticFiles(new StaticFileOptions
        {
            RequestPath = "/files",
            FileProvider = new PhysicalFileProvider(root)
        });
        return app;
    }

    private static string GetRoot(IApplicationBuilder app, IHostEnvironment environment)
    {
        var options = app.ApplicationServices.GetService<IOptions<Settings>>()?.Value;
        var root = options?.Folder ?? "userfiles";
        root = Environment.ExpandEnvironmentVariables(root);
        if (!Path.IsPathRooted(root))
        {
            root = Path.Combine(environment.ContentRootPath, root);
        }
        // PhysicalFileProvider needs an existing directory, so the folder is created before the
        // static-files middleware is set up.
        if (!Directory.Exists(root))
        {
            Directory.CreateDirectory(root);
        }
        return root;
    }

    /// <summary>
    /// True for null, empty or whitespace-only strings.
    /// </summary>
    public static bool IsBlank(this string? value) => string.IsNullOrWhiteSpace(value);
}
