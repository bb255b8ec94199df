/*
 * Shared helpers for the tests. The static constructor points Mono's event log at a folder unique
 * to this process, so event-log writes and reads in one run share it and don't see other runs.
 * `UseEventLog` picks the source name that entries are written under, and `EventLogMessages` reads
 * them back by that source. `FreePort` and `WaitFor` support tests that need a network port or
 * must wait for work on other threads. `DeclarationOrderer` makes xUnit run a class's tests by
 * method metadata token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Tests
{
    internal static class TestSupport
    {
        /// <summary>The folder where Mono keeps the event log of this test run.</summary>
        public static readonly string EventLogFolder = Path.Combine(Path.GetTempPath(), "synctests-eventlog-" + Process.GetCurrentProcess().Id);

        /// <summary>ClientSynchService.config beside the service's assembly (its CodeBase: the tests run shadow-copied).</summary>
        public static readonly string ServiceConfigFile = Path.Combine(
            Path.GetDirectoryName(new Uri(typeof(WindowsServiceClient.ConnectedService).Assembly.CodeBase).LocalPath), "ClientSynchService.config");

        static TestSupport()
        {
            // The class has an explicit static constructor, so it runs before any member of this
            // class is first used and the variable is set before the first read through
            // `EventLogMessages`.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
        }

        public static void UseEventLog(string source)
        {
            SharedUtils.LogHelper.AppName = source;
        }

        public static IEnumerable<string> EventLogMessages(string source)
        {
            using (var log = new EventLog("Application"))
            {
                // `ToList` reads every matching entry while the log is still open; returning the
                // lazy query would enumerate it after `Dispose`.
                return log.Entries.Cast<EventLogEntry>().Where(e => e.Source == source).Select(e => e.Message).ToList();
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port, which is read back and released by
            // stopping the listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            // The condition is checked before any sleep, so an already true condition returns at
            // once; otherwise it is polled every 100 ms, about 200 checks for the default 20
            // seconds.
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }

    /// <summary>Runs the tests of a class in the order they are written.</summary>
    public class DeclarationOrderer : Xunit.Sdk.ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            // `ToRuntimeMethod` turns xUnit's method info into a reflection method whose
            // `MetadataToken` is the sort key; `OrderBy` is stable, so cases of one method keep
            // their input order.
            return testCases.OrderBy(t => t.TestMethod.Method.ToRuntimeMethod().MetadataToken);
        }
    }
}
