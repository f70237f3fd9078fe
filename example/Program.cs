/*
 * Builds a TrialManager from the app name on the command line and an optional trial length, then
 * asks it for the trial status. Unless the status is Invalid, it also prints the days remaining
 * and the start and end dates in round-trip ISO 8601 form. It returns 1 when the app name is
 * missing and 0 otherwise.
 */
using System;
using OfflineLicensing;

namespace Example
{
    // Prints an app's trial status as a host program would check it at start.
    // Usage: Example.exe <appName> [trialDays]
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: Example.exe <appName> [trialDays]");
                return 1;
            }

            // int.Parse throws on a non-numeric second argument; with one argument the manager's
            // own default trial length applies.
            TrialManager manager = args.Length > 1
                ? new TrialManager(args[0], int.Parse(args[1]))
                : new TrialManager(args[0]);

            TrialStatus status = manager.GetTrialStatus();
            Console.WriteLine("Status: " + status);
            if (status != TrialStatus.Invalid)
            {
                Console.WriteLine("Days remaining: " + manager.GetDaysRemaining());
                Console.WriteLine("Start date: " + manager.GetStartDate().ToString("o"));
                Console.WriteLine("End date: " + manager.GetEndDate().ToString("o"));
            }
            return 0;
        }
    }
}
