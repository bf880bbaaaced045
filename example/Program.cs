/*
 * Runs the licence client as a console tool: it connects to the server URL in the first argument
 * and prints each status and trial event. It then sends each typed line as a state stamped with
 * local time, until an empty line or end of input, and stops the client.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace LordeTec
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            // The host's part: Windows gives every user this key, Mono's registry starts empty.
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\Shell\Bags").Close();

            // With no argument, args[0] throws before anything starts.
            var client = new LicenceValidationClient { serverUrl = args[0], defaultTrialPeriodTime = 1 };
            client.OnVlaidationStatusChanged += status => Console.WriteLine($"OnVlaidationStatusChanged {status}, trialPeriodTime {client.trialPeriodTime}");
            client.OnStartTrialPeriod += () => Console.WriteLine($"OnStartTrialPeriod, trialPeriodTime {client.trialPeriodTime}");
            client.OnTrialPeriodEnded += () => Console.WriteLine($"OnTrialPeriodEnded, trialPeriodTime {client.trialPeriodTime}");

            await client.StartAsync("LordeTec", "Example");
            Console.WriteLine($"userName {client.userName}, machineName {client.machineName}, trialPeriodTime {client.trialPeriodTime}");

            string line;
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                Console.WriteLine($"trialPeriodTime {client.trialPeriodTime}");
                try
                {
                    // The "o" format gives a round-trip ISO 8601 timestamp; an
                    // InvalidOperationException is only printed, so reading goes on.
                    await client.SendState(line, DateTime.Now.ToString("o"));
                }
                catch (InvalidOperationException e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            await client.StopAsync();
        }
    }
}
