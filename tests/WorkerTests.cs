/*
 * Tests start the real host with Delay, Interval and Address passed as command-line settings and
 * log records captured in memory. Each test polls for an expected result, stops the host, then
 * asserts on the records. The cases cover repeated host-name logging, the reboot path through the
 * REBOOT_LOG file, and a Delay that cannot be parsed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using Xunit;

namespace DNSProbe.Tests
{
    public class WorkerTests
    {

        private static IHost Start(string delay, string interval, string address)
        {
            // The default builder turns each "--Key=value" argument into a configuration entry.
            IHost host = Program.CreateHostBuilder(new[] { "--Delay=" + delay, "--Interval=" + interval, "--Address=" + address })
                .ConfigureLogging(l => l.AddFakeLogging())
                .Build();
            host.Start();
            return host;
        }

        private static async Task Until(Func<bool> done)
        {
            // Polls at most 300 times at 100 ms, about 30 seconds, and returns quietly on timeout
            // so the asserts that follow report the failure.
            for (int i = 0; i < 300 && !done(); i++) {
                await Task.Delay(100);
            }
        }

        [Theory]
        [InlineData("localhost", "localhost", "127.0.0.1")]
        [InlineData("127.0.0.2", "127.0.0.2", "127.0.0.2")] // no reverse record
        public async Task ProbeLogsHostAndAddressesEveryInterval(string address, string hostName, string ip)
        {
            using IHost host = Start("0", "100", address);
            FakeLogCollector logs = host.Services.GetFakeLogCollector();
            // Two matching entries show that the probe ran again after the 100 ms interval.
            await Until(() => logs.GetSnapshot().Count(r => r.Message == "Host name : " + hostName) >= 2);
            await host.StopAsync();

            var records = logs.GetSnapshot();
            Assert.True(records.Count(r => r.Message == "Host name : " + hostName) >= 2);
            Assert.Contains(records, r => r.Message == ip);
            Assert.DoesNotContain(records, r => r.Level == LogLevel.Critical);
        }

        [Fact]
        public async Task FailedLookupRunsReboot()
        {
            // The temp file is created empty, so any length above zero means something has written
            // to it.
            string rebootLog = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("REBOOT_LOG", rebootLog);
            using IHost host = Start("0", "60000", "no-such-host.invalid");
            FakeLogCollector logs = host.Services.GetFakeLogCollector();
            await Until(() => File.ReadAllText(rebootLog).Length > 0);
            await host.StopAsync();

            Assert.Contains(logs.GetSnapshot(), r => r.Level == LogLevel.Critical && r.Message == "DNS Error: rebooting");
            Assert.Equal(new[] { "reboot now" }, File.ReadAllLines(rebootLog));
        }

        [Fact]
        public async Task NonNumericDelayEndsWorker()
        {
            using IHost host = Start("abc", "100", "localhost");
            Worker worker = host.Services.GetServices<IHostedService>().OfType<Worker>().Single();
            // The FormatException does not come out of host start; it faults the worker's
            // ExecuteTask instead.
            await Assert.ThrowsAsync<FormatException>(() => worker.ExecuteTask);
            await host.StopAsync();

            // No probe output appears because the worker fails before its first lookup.
            Assert.DoesNotContain(host.Services.GetFakeLogCollector().GetSnapshot(), r => r.Message.StartsWith("Host name"));
        }
    }
}
