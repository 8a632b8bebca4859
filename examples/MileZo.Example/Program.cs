using MileZo.WebApp;
using MileZo.WebApp.Hosting;

return await AppBootstrapper.RunAsync<DefaultMvcApplicationOptions>(args);
