/*
 * Registers AutoMapper with dependency injection. Concrete, non-generic Profile subclasses found
 * by the build context's type finder are collected at registration time. One MapperConfiguration
 * and one IMapper are built lazily, as singletons, on first resolution.
 */
using AutoMapper;
using MileZo.WebApp.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;

namespace MileZo.ModelMapper
{
    public static class ModelMapperRegisterExtension
    {
        public static IServiceCollection RegisterModelMapperServices(
            this IServiceCollection services,
            AppBuildContext buildContext)
        {
            var _profileTypes =
                buildContext.TypeFinder.FindClassesOfType<Profile>(true)
                .Where(type => !type.IsGenericTypeDefinition && !type.IsAbstract).ToArray();

            services.AddSingleton<IConfigurationProvider>(serviceProvider =>
            {
                var profileTypes = _profileTypes;

                return new MapperConfiguration(cfg =>
                {
                    // Services are taken from the container when registered; otherwise
                    // ActivatorUtilities creates them, filling constructor dependencies from the
                    // container.
                    cfg.ConstructServicesUsing(
                        type => serviceProvider.GetService(type)
                                ?? ActivatorUtilities.CreateInstance(serviceProvider, type));

                    foreach (Type profileType in profileTypes)
                    {
                        // Logged when the configuration is first built, on the first resolution of
                        // IConfigurationProvider or IMapper, not during registration.
                        buildContext.BootstrapLogger.LogInformation("Add ModelMapper Profile: {Profile}", profileType.FullName);
                        cfg.AddProfile(profileType);
                    }
                });
            });

            services.AddSingleton<IMapper>(serviceProvider =>
            {
                // The mapper uses the same resolve-or-create fallback for services it needs at
                // mapping time.
                return serviceProvider.GetRequiredService<IConfigurationProvider>()
                            .CreateMapper(type => serviceProvider.GetService(type)
                                ?? ActivatorUtilities.CreateInstance(serviceProvider, type));
            });

            return services;
        }
    }
}
