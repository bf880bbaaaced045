/*
 * Tests the licence client against a running LicenceServer hub that refuses every licence, and
 * against an unused port. xUnit builds a new instance per test, so each test starts with no stored
 * trial data and an empty event queue. The client's handlers fill that queue in order, and Until
 * polls for results that arrive asynchronously.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace LordeTec
{
    public class LicenceValidationClientTests
    {
        /// <summary>
        /// Holds events in arrival order, which the sequence asserts compare.
        /// </summary>
        private readonly ConcurrentQueue<string> _events = new ConcurrentQueue<string>();

        /// <summary>
        /// Passing false to DeleteSubKeyTree makes deleting an absent trial key do nothing.
        /// </summary>
        public LicenceValidationClientTests()
        {
            // As on a new machine: the key that Windows gives every user, holding no trial key.
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\Shell\Bags")
                .DeleteSubKeyTree(new LicenceValidationClient().trialDataKeyName, false);
        }

        [Fact]
        public async Task RefusedLicenceSessionEndsTrialOnceServerIsGone()
        {
            var port = FreePort();
            var output = new StringBuilder();
            var server = Process.Start(new ProcessStartInfo("dotnet",
                $"../../../../stubs/LicenceServer/bin/Debug/net10.0/LicenceServer.dll --urls http://127.0.0.1:{port}")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                RedirectStandardOutput = true,
                UseShellExecute = false
            });
            // Output arrives on a reader thread, so appending and reading both lock the builder.
            server.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            server.BeginOutputReadLine();
            try
            {
                Func<string> printed = () => { lock (output) return output.ToString(); };
                // ASP.NET Core prints "Now listening" once bound, so the client starts only after
                // the hub can accept it.
                Assert.True(Until(() => printed().Contains("Now listening")));

                var client = Client(port);
                await client.StartAsync("LordeTec", "Tests");
                // The hub refuses both initialization and validation; the test waits for two False
                // statuses and a trial time of 0.
                Assert.True(Until(() => _events.Count(e => e == "False") >= 2 && client.trialPeriodTime == 0));
                await client.SendState("Menu", "noon");
                Assert.True(Until(() => printed().Contains("{\"name\":\"Menu\",\"time\":\"noon\"}")));
                Assert.Contains("\"companyName\":\"LordeTec\",\"productName\":\"Tests\",\"hardwareId\":\"", printed());
            }
            finally
            {
                // Killing in finally leaves no server behind if an assert fails; afterwards the
                // test waits for the trial to end.
                server.Kill();
            }
            Assert.True(Until(() => _events.Contains("OnTrialPeriodEnded")));
            Assert.Equal(new[] { "OnStartTrialPeriod", "OnTrialPeriodEnded" }, _events.Skip(_events.Count - 2));
            Assert.All(_events.Take(_events.Count - 2), e => Assert.Equal("False", e));
        }

        [Fact]
        public async Task OfflineStartBeginsTrialOncePerMachine()
        {
            // Nothing listens on a fresh free port, so the client can't connect.
            var client = Client(FreePort());
            await client.StartAsync("LordeTec", "Tests");
            Assert.True(Until(() => _events.Contains("OnStartTrialPeriod")));
            // With defaultTrialPeriodTime 1, the time is expected near 3600 and then to count
            // down.
            Assert.InRange(client.trialPeriodTime, 3598, 3600);
            Assert.True(Until(() => client.trialPeriodTime == 3597));
            client.trialPeriodTime = 0;
            Assert.True(Until(() => _events.Contains("OnTrialPeriodEnded")));

            var later = Client(FreePort());
            await later.StartAsync("LordeTec", "Tests");
            // The stored trial is never cleared between the two clients, so the second is expected
            // to start and end at once with time 0.
            Assert.True(Until(() => _events.Count == 4));
            Assert.Equal(new[] { "OnStartTrialPeriod", "OnTrialPeriodEnded", "OnStartTrialPeriod", "OnTrialPeriodEnded" }, _events);
            Assert.Equal(0, later.trialPeriodTime);
        }

        private LicenceValidationClient Client(int port)
        {
            var client = new LicenceValidationClient { serverUrl = $"http://127.0.0.1:{port}/", defaultTrialPeriodTime = 1 };
            client.OnVlaidationStatusChanged += status => _events.Enqueue(status.ToString());
            client.OnStartTrialPeriod += () => _events.Enqueue("OnStartTrialPeriod");
            client.OnTrialPeriodEnded += () => _events.Enqueue("OnTrialPeriodEnded");
            return client;
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool Until(Func<bool> condition)
        {
            // Up to 200 checks 100 ms apart, about 20 seconds; the final call returns the last
            // result.
            for (var i = 0; i < 200 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }
    }
}
