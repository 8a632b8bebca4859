using MileZo.Infrastructure;
using MileZo.Interceptron;
using MileZo.WebApp.Hosting;
using MileZo.WebApp.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;

namespace MileZo.Tests;

public class InfrastructureTests
{
    public interface ICalculator
    {
        int Add(int a, int b);
    }

    private class Calculator : ICalculator
    {
        public int Add(int a, int b) => a + b;
    }

    [Fact]
    public void Singletons_share_one_value_per_type_and_record_it_in_the_registry()
    {
        Singleton<Calculator>.Instance = new Calculator();
        Assert.Same(Singleton<Calculator>.Instance, BaseSingleton.AllSingletons[typeof(Calculator)]);

        SingletonList<Calculator>.Instance.Add(new Calculator());
        Assert.Single(SingletonList<Calculator>.Instance);
        SingletonDictionary<string, int>.Instance["a"] = 1;
        Assert.Equal(1, SingletonDictionary<string, int>.Instance["a"]);
    }

    [Fact]
    public void The_dispatch_proxy_runs_every_call_through_the_interceptor()
    {
        var calls = new List<object>();
        var proxy = InterceptronDispatchProxy.GetDispatchProxy<ICalculator>(new Calculator(), invoke =>
        {
            var result = invoke();
            calls.Add(result);
            return (int)result * 10;
        });

        Assert.Equal(50, proxy.Add(2, 3));
        Assert.Equal([5], calls);
        Assert.Throws<ArgumentNullException>(() => InterceptronDispatchProxy.GetDispatchProxy<ICalculator>(new Calculator(), null));
    }

    [Fact]
    public void The_data_folder_follows_AG_APP_DATA_only_when_it_is_absolute()
    {
        try
        {
            Environment.SetEnvironmentVariable("AG_APP_DATA", "/srv/data");
            Assert.Equal(Path.Combine("/srv/data", "logs", "a.txt"), AppData.GetPath("logs", "a.txt"));
            Environment.SetEnvironmentVariable("AG_APP_DATA", "relative");
            Assert.Equal(Path.Combine(Environment.CurrentDirectory, "app_data"), AppData.Path);
        }
        finally
        {
            Environment.SetEnvironmentVariable("AG_APP_DATA", null);
        }

        Assert.Equal(typeof(int), TypeUtil.GetUnNullableType(typeof(int?)));
        Assert.Equal(typeof(string), TypeUtil.GetUnNullableType(typeof(string)));
    }

    private class TestHostEnvironment(string name) : IHostEnvironment
    {
        public string EnvironmentName { get; set; } = name;
        public string ApplicationName { get; set; }
        public string ContentRootPath { get; set; }
        public Microsoft.Extensions.FileProviders.IFileProvider ContentRootFileProvider { get; set; }
    }

    [Fact]
    public void Serilog_levels_come_from_the_environment_and_LOG_MINI_LEVEL_wins()
    {
        var configuration = new ConfigurationBuilder().Build();
        var before = LoggingLevelControl.LevelSwitch.MinimumLevel;
        try
        {
            new LoggerConfiguration().ConfigureSerilog(new TestHostEnvironment(Environments.Development), configuration);
            Assert.Equal(LogEventLevel.Debug, LoggingLevelControl.LevelSwitch.MinimumLevel);

            Environment.SetEnvironmentVariable("LOG_MINI_LEVEL", "error");
            new LoggerConfiguration().ConfigureSerilog(new TestHostEnvironment(Environments.Development), configuration);
            Assert.Equal(LogEventLevel.Error, LoggingLevelControl.LevelSwitch.MinimumLevel);
        }
        finally
        {
            Environment.SetEnvironmentVariable("LOG_MINI_LEVEL", null);
            LoggingLevelControl.LevelSwitch.MinimumLevel = before;
        }
    }
}
