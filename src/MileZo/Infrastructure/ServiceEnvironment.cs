using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace MileZo.Infrastructure
{
    public class ServiceEnvironment
    {
        private readonly static string _computerName;
        private readonly static string _computerAddress;
        private readonly static string _processInfo;
        private readonly static string _workPath;
        private readonly static int _pid;

        static ServiceEnvironment()
        {
            Process procCurrent = Process.GetCurrentProcess();

            ServiceName = GetAppNamespace(procCurrent);
            _computerName = System.Environment.MachineName;

            _workPath = AppDomain.CurrentDomain.BaseDirectory;
            _pid = procCurrent.Id;
            // For example, pid 4242 running "dotnet" gives "4242-dotnet".
            _processInfo = $"{_pid}-{procCurrent.ProcessName}";

            try
            {
                if (string.IsNullOrEmpty(_computerAddress))
                {
                    // Only InterNetwork (IPv4) addresses are accepted, and the first one in DNS
                    // order wins.
                    foreach (var ip in Dns.GetHostAddresses(Dns.GetHostName()))
                    {
                        if (ip.AddressFamily == AddressFamily.InterNetwork)
                        {
                            _computerAddress = ip.ToString();
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                _computerAddress = "0.0.0.0";
            }

            EnvironmentInfo = "c:" + _computerName + " i:" + _computerAddress;
        }

        public static string WorkPath
        {
            get { return _workPath; }
        }

        public static int ProcessId
        {
            get { return _pid; }
        }

        public static string ProcessInfo
        {
            get { return _processInfo; }
        }

        public static string ServiceName { get; set; }

        // 计算机名
        public static string ComputerName
        {
            get { return _computerName; }
        }

        //获得Ip地址
        public static string ComputerAddress
        {
            get { return _computerAddress; }
        }

        public static string HostName
        {
            get { return _computerName; }
        }

        public static string HostIp
        {
            get { return _computerAddress; }
        }

        public static string EnvironmentInfo { get; set; }

        public static string GetAppNamespace(Process process)
        {
            // The process name is used only when this returns null or empty.
            var appNamespace = GetIISAppPoolName(process.Id);

            if (!string.IsNullOrEmpty(appNamespace))
            {
                return appNamespace;
            }

            return process.ProcessName;
        }

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        public static string GetIISAppPoolName(int pID)
        {
            return AppDomain.CurrentDomain.FriendlyName;
        }

        public static bool IsRunningInContainer()
        {
            // The variable must parse as a boolean equal to true, in any letter case; a missing or
            // unparseable value gives false.
            return bool.TryParse(System.Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER"),
                       out var runningInContainer) && runningInContainer;
        }

        public static bool IsRunningInK8s()
        {
            // Any non-blank value counts as running in Kubernetes.
            return System.Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_HOST").IsNotNullOrWhitespace();
        }

        public static string GetVersionString()
        {
            // Looks for version.txt next to the app and returns null when it is absent; otherwise
            // its text is returned unchanged, including any trailing newline.
            var path = Path.Combine(AppContext.BaseDirectory, "version.txt");
            if (!File.Exists(path))
            {
                return null;
            }

            return File.ReadAllText(path);
        }

        public static bool IsDebug(Assembly assembly = null)
        {
            // Counts as debug only when a DebuggableAttribute enables JIT tracking; a null entry
            // assembly gives false through "is true".
            return ((assembly ?? Assembly.GetEntryAssembly())?.GetCustomAttributes(false)
                    .OfType<DebuggableAttribute>()
                    .Any(attribute => attribute.IsJITTrackingEnabled)) is true;
        }
    }
}
