/*
 * Runs as a hosted background service that checks name resolution and reboots the machine when the
 * check fails. After an initial wait, ExecuteAsync loops until the stopping token is cancelled.
 * Each pass resolves the configured address and logs the host name and addresses. It marks the
 * check as failed on any exception or an empty address list. A failed check runs the system reboot
 * command and waits for it, then every pass sleeps for the configured interval.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;

namespace DNSProbe
{
    public class Worker : BackgroundService
    {

        private readonly ILogger<Worker> _logger;
        private readonly IConfiguration _config;

        public Worker(ILogger<Worker> logger, IConfiguration config)
        {
            _logger = logger;
            _config = config;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {

            // Delay is read as a millisecond string, so the default 300000 waits five minutes
            // before the first check; cancelling stoppingToken during the wait throws rather than
            // returning.
            await Task.Delay (int.Parse(_config.GetValue<string>("Delay", "300000").Trim()), stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                
                bool passed = true;

                try {
                    // Get host by domain name or human readable IP; an IP without a reverse
                    // record stands for itself, as its lookup needs no DNS
                    string address = _config.GetValue<string>("Address", "pool.ntp.org");
                    IPHostEntry entry;
                    try {
                        entry = Dns.GetHostEntry (address);
                    } catch (SocketException e) when (e.SocketErrorCode == SocketError.HostNotFound && IPAddress.TryParse(address, out IPAddress ip)) {
                        entry = new IPHostEntry { HostName = address, AddressList = new[] { ip } };
                    }
                    IPAddress[] list = entry.AddressList;
                    _logger.LogInformation("Host name : " + entry.HostName);

                    // A lookup that succeeds but yields no addresses counts as failed, the same as
                    // an exception.
                    if (list == null || list.Length == 0) {
                        passed = false;
                    } else {
                        _logger.LogInformation("IP Address list :");
                        for (int index = 0; index < list.Length; index++) {
                            _logger.LogInformation(list[index].ToString());
                        }
                   }

                } catch (SocketException e) {
                    _logger.LogError($"{nameof(SocketException)} caught!!!");
                    _logger.LogError("Source : " + e.Source );
                    _logger.LogError("Message : " + e.Message);
                    passed = false;

                } catch (ArgumentNullException e) {
                    _logger.LogError($"{nameof(ArgumentNullException)} caught!!!");
                    _logger.LogError("Source : " + e.Source );
                    _logger.LogError("Message : " + e.Message);
                    passed = false;

                } catch (NullReferenceException e) {
                    _logger.LogError($"{nameof(NullReferenceException)} caught!!!");
                    _logger.LogError("Source : " + e.Source );
                    _logger.LogError("Message : " + e.Message);
                    passed = false;

                } catch(Exception e) {
                    _logger.LogError($"{nameof(Exception)} caught!!!");
                    _logger.LogError("Source : " + e.Source );
                    _logger.LogError("Message : " + e.Message);
                    passed = false;
                }
                
                if (!passed) {
                    _logger.LogCritical("DNS Error: rebooting");

                    Process reboot;
                    // WaitForExit blocks the worker thread until the reboot command returns; if
                    // the machine is still up by then, the loop goes on to the next interval.
                    reboot = Process.Start("/usr/bin/reboot", "now");
                    reboot.WaitForExit();
                    reboot.Dispose();
                }

                // Interval is parsed outside the try, so a value int.Parse cannot read, such as
                // "10s", throws out of ExecuteAsync instead of counting as a failed check; the
                // default 10000 gives ten seconds between checks.
                await Task.Delay (int.Parse(_config.GetValue<string>("Interval", "10000").Trim()), stoppingToken);
            }
        }
    }
}
