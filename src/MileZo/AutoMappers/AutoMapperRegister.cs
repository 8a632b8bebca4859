/*
 * Registers AutoMapper by scanning assemblies for non-generic Profile subclasses, creating each
 * one and adding it to the mapper configuration, which is registered as a singleton.
 */
using MileZo.Infrastructure;
using MileZo.TypeFinders;
using MileZo.WebApp.Hosting;
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;


namespace MileZo.AutoMappers
{
    /// <summary>
    /// AutoMapper启动服务
    /// </summary>
    public class AutoMapperRegister : IServiceRegister
    {
        public void ConfigureServices(IServiceCollection services, AppBuildContext buildContext)
        {
            // Falls back to a new DefaultTypeFinder when no shared instance has been set.
            var typeFinder = Singleton<ITypeFinder>.Instance ?? new DefaultTypeFinder(null);
            var allAssemblies = typeFinder.GetAssemblies(true);

            services.AddAutoMapper(
               (serviceProvider, cfg) =>
               {
                   //加载所有 Profile 的配置文件
                   var mappingType = typeFinder.FindClassesOfType<Profile>(true);
                   // Generic profile types are skipped because they cannot be instantiated without
                   // type arguments.
                   foreach (var t in mappingType.Where(x => !x.IsGenericType))
                   {
                       // Activator needs a parameterless constructor, so a profile without one
                       // throws here.
                       if (Activator.CreateInstance(t) is Profile profile)
                       {
                           buildContext.BootstrapLogger.LogInformation("Add AutoMapper Profile: " + t.FullName);
                           cfg.AddProfile(profile);
                       }
                   }
               },
               allAssemblies,
               ServiceLifetime.Singleton);
        }
    }
}
