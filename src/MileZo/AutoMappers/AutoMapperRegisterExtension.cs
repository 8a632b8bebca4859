/*
 * Registers AutoMapper in the service container with singleton lifetime, scanning the assemblies
 * supplied by the build context's type finder. When the mapper configuration is built, it reads
 * the license key from configuration and falls back to a fixed literal if none is set. It then
 * creates each non-generic Profile class the type finder returns and adds it to the configuration,
 * logging each one through the bootstrap logger.
 */
using MileZo.WebApp.Hosting;
using AutoMapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MileZo.AutoMappers;

public static class AutoMapperRegisterExtension
{
    public static void RegisterAutoMapperServices(this IServiceCollection services, AppBuildContext buildContext)
    {
        var typeFinder = buildContext.TypeFinder;
        var assemblies = typeFinder.GetAssemblies();
        // This lambda runs when the mapper configuration is built, not when this method is called,
        // so configuration is read from the service provider at that point.
        services.AddAutoMapper(
         (serviceProvider, cfg) =>
         {
             var configuration = serviceProvider.GetRequiredService<IConfiguration>();
             // Reads the configuration key AutoMapper:License; a missing section or value yields
             // null.
             cfg.LicenseKey = configuration.GetSection("AutoMapper").GetValue<string>("License");
             if (cfg.LicenseKey == null || cfg.LicenseKey.IsNullOrEmpty())
             {
                 cfg.LicenseKey = "YOUR_AUTOMAPPER_LICENSE_KEY";
             }

             if (cfg.LicenseKey.IsNotNullOrEmpty())
             {
                 buildContext.BootstrapLogger.LogInformation("AutoMapper license loaded");
             }
             // Open generic types are filtered out below because Activator cannot construct them
             // without type arguments.
             var types = typeFinder.FindClassesOfType<Profile>(true);
             //启动类型自动扫描并加载automapper映射配置
             foreach (var type in types.Where(x => !x.IsGenericType))
             {
                 // Requires a public parameterless constructor; Activator throws for types without
                 // one.
                 var mapFactory = Activator.CreateInstance(type) as Profile;
                 if (mapFactory != null)
                 {
                     buildContext.BootstrapLogger.LogInformation("Add AutoMapper Profile: " + type.FullName);
                     cfg.AddProfile(mapFactory);
                 }
             }
         }
         , assemblies, ServiceLifetime.Singleton);
    }
}
