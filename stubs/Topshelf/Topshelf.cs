// Stand-in for the Topshelf service host (not served by NuGet here), written from the calls in
// WindowsServiceClient/Program.cs. There is no Windows service manager on this machine:
// with no argument the service runs in the console until Ctrl+C or HostControl.Stop; `install`
// and `uninstall` run the install hooks and say that no service manager is here.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Topshelf
{
    /// <summary>What the running service may ask of its host.</summary>
    public interface HostControl
    {
        void Stop();
        void Restart();
    }

    public class InstallHostSettings
    {
        public InstallHostSettings(string serviceName)
        {
            ServiceName = serviceName;
        }

        public string ServiceName { get; private set; }
    }

    /// <summary>Recovery options are a service manager's work; they are kept and not applied.</summary>
    public class ServiceRecoveryConfigurator
    {
        /// <summary>
        /// Empty in this stub; in Topshelf these calls configure the recovery actions the service
        /// gets when it is installed.
        /// </summary>
        public void OnCrashOnly() { }
        public void RestartService(int delayInMinutes) { }
        public void SetResetPeriod(int days) { }
    }

    public class ServiceConfigurator<T>
    {
        internal Func<string, T> Factory;
        internal Func<T, HostControl, bool> Start;
        internal Func<T, HostControl, bool> Stop;

        public void ConstructUsing(Func<string, T> factory) { Factory = factory; }
        public void WhenStarted(Func<T, HostControl, bool> start) { Start = start; }
        public void WhenStopped(Func<T, HostControl, bool> stop) { Stop = stop; }
    }

    public class HostConfigurator
    {
        internal string ServiceName;
        internal Func<HostControl, bool> StartService;
        internal Func<HostControl, bool> StopService;
        internal Action<InstallHostSettings> BeforeInstallAction;
        internal Action<InstallHostSettings> AfterInstallAction;
        internal Action<Exception> ExceptionAction;

        public void Service<T>(Action<ServiceConfigurator<T>> configure)
        {
            var configurator = new ServiceConfigurator<T>();
            configure(configurator);
            T service = default(T);
            StartService = hostControl =>
            {
                service = configurator.Factory(ServiceName);
                return configurator.Start(service, hostControl);
            };
            StopService = hostControl => configurator.Stop(service, hostControl);
        }

        /// <summary>
        /// Empty in this stub, as are the four setters that follow, except SetServiceName; in
        /// Topshelf they set the start mode, account, dependency, description and display name used
        /// at install.
        /// </summary>
        public void StartAutomatically() { }
        public void RunAsLocalSystem() { }
        public void DependsOnEventLog() { }
        public void SetDescription(string description) { }
        public void SetDisplayName(string displayName) { }
        public void SetServiceName(string serviceName) { ServiceName = serviceName; }
        public void BeforeInstall(Action<InstallHostSettings> action) { BeforeInstallAction = action; }
        public void AfterInstall(Action<InstallHostSettings> action) { AfterInstallAction = action; }
        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure) { configure(new ServiceRecoveryConfigurator()); }
        public void OnException(Action<Exception> action) { ExceptionAction = action; }
    }

    public static class HostFactory
    {
        /// <summary>
        /// Runs the configured service as the command line asks; returns the process exit code.
        /// </summary>
        public static int Run(Action<HostConfigurator> configure)
        {
            var configurator = new HostConfigurator();
            configure(configurator);
            string[] args = Environment.GetCommandLineArgs().Skip(1).ToArray();
            string verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            int exitCode;
            switch (verb)
            {
                case "":
                    exitCode = new ConsoleHost(configurator).Run();
                    break;
                case "install":
                    exitCode = Install(configurator);
                    break;
                case "uninstall":
                    // Topshelf removes the installed service here; this stub only prints a
                    // message.
                    Console.WriteLine("No Windows service manager on this machine: nothing to uninstall for " + configurator.ServiceName + ".");
                    exitCode = 0;
                    break;
                default:
                    Console.WriteLine("Usage: [install | uninstall] (no argument runs the service in this console).");
                    exitCode = 1;
                    break;
            }
            Environment.ExitCode = exitCode;
            return exitCode;
        }

        static int Install(HostConfigurator configurator)
        {
            var settings = new InstallHostSettings(configurator.ServiceName);
            try
            {
                configurator.BeforeInstallAction?.Invoke(settings);
                // Topshelf registers the service with the Windows service manager at this point;
                // this stub only runs the hooks around a message.
                Console.WriteLine("No Windows service manager on this machine: " + settings.ServiceName + " is not registered with one.");
                configurator.AfterInstallAction?.Invoke(settings);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Install stopped at the service manager, which this machine lacks: " + ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
        }
    }

    /// <summary>Runs the service in this console until Ctrl+C or HostControl.Stop.</summary>
    internal class ConsoleHost : HostControl
    {
        private readonly HostConfigurator configurator;
        private readonly ManualResetEvent stopRequested = new ManualResetEvent(false);
        private bool restartRequested;

        public ConsoleHost(HostConfigurator configurator)
        {
            this.configurator = configurator;
        }

        public void Stop()
        {
            stopRequested.Set();
        }

        public void Restart()
        {
            restartRequested = true;
            stopRequested.Set();
        }

        public int Run()
        {
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                Stop();
            };
            Console.WriteLine(configurator.ServiceName + ": starting (Ctrl+C stops it).");
            if (!Call(configurator.StartService))
            {
                Console.WriteLine(configurator.ServiceName + ": the service did not start.");
                return 1;
            }
            Console.WriteLine(configurator.ServiceName + ": started.");
            stopRequested.WaitOne();
            Console.WriteLine(configurator.ServiceName + ": stopping.");
            bool stopped = Call(configurator.StopService);
            Console.WriteLine(configurator.ServiceName + ": stopped.");
            if (restartRequested)
            {
                StartAgain();
            }
            return stopped ? 0 : 1;
        }

        private bool Call(Func<HostControl, bool> action)
        {
            try
            {
                return action(this);
            }
            catch (Exception ex)
            {
                configurator.ExceptionAction?.Invoke(ex);
                return false;
            }
        }

        /// <summary>
        /// A restart is a new process of the same program with the same arguments (under Mono,
        /// the runtime is the process and the program its first argument).
        /// </summary>
        private static void StartAgain()
        {
            string[] commandLine = Environment.GetCommandLineArgs();
            bool mono = Type.GetType("Mono.Runtime") != null;
            var startInfo = new ProcessStartInfo
            {
                FileName = mono ? Process.GetCurrentProcess().MainModule.FileName : commandLine[0],
                Arguments = string.Join(" ", commandLine.Skip(mono ? 0 : 1).Select(a => "\"" + a + "\"")),
                UseShellExecute = false
            };
            Process.Start(startInfo);
        }
    }
}
