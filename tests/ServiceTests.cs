using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace ecarddispatcher.Tests
{
    /// <summary>
    /// Runs the service in this process on the fixed port 24727, so the tests of this class run
    /// one after another. This process plays the program in a user's session.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\LT_Dispatcher";

        /// <summary>
        /// Exposes the protected OnStart and OnStop so a test can start and stop the service
        /// directly, without a service controller.
        /// </summary>
        private class Service : DispatchingService
        {
            public void RunOnStart() => OnStart(new string[0]);
            public void RunOnStop() => OnStop();
        }

        /// <summary>
        /// Null while no service runs, so Dispose can skip the stop call.
        /// </summary>
        private Service service;

        static ServiceTests()
        {
            // Read on the first registry use; the service key is made as installing would.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",
                Path.Combine(Path.GetTempPath(), "lt_dispatcher_tests_" + Guid.NewGuid()));
            Registry.LocalMachine.CreateSubKey(ServiceKey).Close();
        }

        /// <summary>
        /// The registry directory is shared by every test in this run, so bindings left by an
        /// earlier test would otherwise still be present here.
        /// </summary>
        public ServiceTests()
        {
            using (var sessions = Sessions())
                foreach (var name in sessions.GetValueNames())
                    sessions.DeleteValue(name);
        }

        public void Dispose()
        {
            service?.RunOnStop();
        }

        private void Start()
        {
            service = new Service();
            service.RunOnStart();
            // Mono's registry drops every open handle to a key when one of them closes, so the
            // cleaner's first pass, due at once, is let finish before the test touches Sessions.
            Thread.Sleep(500);
        }

        private static RegistryKey Sessions()
        {
            return Registry.LocalMachine.CreateSubKey(ServiceKey + @"\Sessions");
        }

        /// <summary>
        /// Relies on the request's Connection: close header so the service closes the stream.
        /// Without it, ReadToEnd would wait for a close that never comes.
        /// </summary>
        private static string Http(string request)
        {
            using (var client = new TcpClient("127.0.0.1", 24727))
            {
                var stream = client.GetStream();
                var bytes = Encoding.ASCII.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        private static string Post(string body)
        {
            // Content-Length can be body.Length only because the text is ASCII, where each
            // character is one byte.
            return Http("POST /dp/register HTTP/1.1\r\nHost: 127.0.0.1:24727\r\nContent-Length: " +
                        body.Length + "\r\nConnection: close\r\n\r\n" + body);
        }

        private static string Get(string path)
        {
            return Http("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1:24727\r\nConnection: close\r\n\r\n");
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose a free port. Stopping the listener at once leaves a
        /// port that nothing listens on.
        /// </summary>
        private static int UnusedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Tries up to 100 times, 50 ms apart, for about 5 seconds in all. It returns quietly on
        /// timeout, so a later assertion is what reports the failure.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 100; i++, Thread.Sleep(50))
            {
                try
                {
                    if (condition())
                        return;
                }
                catch (SocketException)
                {
                    // not listening yet
                }
            }
        }

        [Fact]
        public void StartSetsModeAndListens_StopClosesThePort()
        {
            Start();
            using (var mode = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DorteLio"))
                Assert.Equal("True", mode.GetValue("Dispatcher_Mode"));
            Assert.StartsWith("HTTP/1.1 404", Get("/"));

            // Clearing the field keeps Dispose from stopping the service a second time. After the
            // stop, connecting to the port must be refused.
            service.RunOnStop();
            service = null;
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 24727));
        }

        [Fact]
        public void Register_StoresThisSessionsPort()
        {
            Start();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;

            Assert.StartsWith("HTTP/1.1 204", Post("port=" + port));
            // The session of a process is field 6 of /proc/PID/stat, as getsid gives it.
            var session = File.ReadAllText("/proc/self/stat").Split(')')[1].Split(' ')[4];
            // Splitting after ')' skips the command name, which may itself contain spaces. With
            // the leading space, " S ppid pgrp session ..." splits into "", "S", ppid, pgrp,
            // session, so index 4 is the session.
            using (var sessions = Sessions())
                Assert.Equal(port, sessions.GetValue(session));
            listener.Stop();
        }

        [Fact]
        public void Register_RefusesPortsWithoutListenerAndMalformedBodies()
        {
            Start();
            // A port with no listener gets 404, a non-numeric value is echoed back, 0 is out of
            // range, and an empty body is named. None of these may leave a binding behind.
            Assert.StartsWith("HTTP/1.1 404", Post("port=" + UnusedPort()));
            Assert.Contains("(Port=x)", Post("port=x"));
            Assert.Contains("admissible range", Post("port=0"));
            Assert.Contains("No Body in POST!", Post(""));
            using (var sessions = Sessions())
                Assert.Empty(sessions.GetValueNames());
        }

        [Fact]
        public void Redirect_SendsThisSessionToItsPort()
        {
            Start();
            // With no binding, the service answers with a message. Once the session registers, it
            // answers with a 302 that keeps both the path and the query.
            Assert.Contains("No port binding was found.", Get("/app?x=1"));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Post("port=" + port);

            var answer = Get("/app?x=1");
            Assert.StartsWith("HTTP/1.1 302", answer);
            Assert.Contains("Location: http://127.0.0.1:" + port + "/app?x=1\r\n", answer);
            listener.Stop();
        }

        [Fact]
        public void Clean_DropsOnlyBindingsWhosePortIsUnused()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Both bindings are written before Start, so the cleaner's immediate first pass sees
            // them. Only the one whose port has a listener may survive.
            RegistryHandler.RegisterNewBinding("900001", ((IPEndPoint)listener.LocalEndpoint).Port);
            RegistryHandler.RegisterNewBinding("900002", UnusedPort());

            Start();
            using (var sessions = Sessions())
                Assert.Equal(new[] { "900001" }, sessions.GetValueNames());
            listener.Stop();
        }

        [Fact]
        public void BodilessPost_LeavesTheServiceAnswering()
        {
            // The test host outlives unhandled exceptions, so this runs the service as
            // mono-service does, in a process of its own.
            var lockFile = Path.Combine(Path.GetTempPath(), "lt_dispatcher_test_" + Guid.NewGuid());
            // A unique lock file is used, and the working directory is set so mono-service finds
            // ecarddispatcher.exe next to the test binaries.
            var start = new ProcessStartInfo("mono-service",
                "--no-daemon -l:" + lockFile + " ecarddispatcher.exe")
            {
                UseShellExecute = false,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            using (var process = Process.Start(start))
            {
                WaitFor(() => Get("/").StartsWith("HTTP/1.1 "));
                // The POST has no Content-Length header, which must get 411. The service must
                // still answer a GET half a second later.
                Assert.StartsWith("HTTP/1.1 411",
                    Http("POST /dp/register HTTP/1.1\r\nHost: 127.0.0.1:24727\r\nConnection: close\r\n\r\n"));
                Thread.Sleep(500);
                Assert.StartsWith("HTTP/1.1 ", Get("/"));
                process.Kill();
                process.WaitForExit();
            }
            File.Delete(lockFile);
        }

        [Fact]
        public void Clean_PassesOverTwoSessionsBoundToOnePort()
        {
            // Two sessions share one port with no listener. The test expects exactly one of the
            // two values to remain after the first clean.
            var port = UnusedPort();
            RegistryHandler.RegisterNewBinding("900001", port);
            RegistryHandler.RegisterNewBinding("900002", port);

            Start();
            using (var sessions = Sessions())
                Assert.Single(sessions.GetValueNames());
        }
    }
}
