/*
 * Tracks a time-limited trial by keeping two timestamps in SecureStorage: the trial start and the
 * most recent status check. When no start date exists, GetTrialStatus writes both values as the
 * current time. Later calls reject a clock set earlier than the last check, advance the last-check
 * time, and compare elapsed days with the trial length. The date helpers read only the start date
 * and fall back to values outside the trial window when it cannot be parsed.
 */
using System;
using System.Collections.Generic;

namespace OfflineLicensing
{
    public enum TrialStatus
    {
        Trialing,
        Expired,
        Invalid
    }
    public class TrialManager
    {

        private readonly string _appName;
        private readonly SecureStorage _secureStorage;

        /// <summary>
        /// Both dates are stored as round-trip "o" strings, for example
        /// 2000-01-01T10:00:00.0000000+00:00.
        /// </summary>
        private const string TrialStartDateKey = "InitialData";
        private const string LastRunDateKey = "LatestData";
        private int TrialPeriodDays = 30;

        public TrialManager(string appName, int trialPeriodDays = 30)
        {
            _appName = appName;
            _secureStorage = new SecureStorage(appName);
            TrialPeriodDays = trialPeriodDays;
        }

        /// <summary>
        /// Any exception, including tamper or corruption errors from SecureStorage, is reported as
        /// Invalid. A start date absent from both stores begins a new trial.
        /// </summary>
        public TrialStatus GetTrialStatus()
        {
            try
            {
                string startDateStr = _secureStorage.GetValue(TrialStartDateKey);
                string lastRunDateStr = _secureStorage.GetValue(LastRunDateKey);

                if (string.IsNullOrEmpty(startDateStr))
                {
                    StartTrial();
                    return TrialStatus.Trialing; // Freshly started trial
                }

                DateTime trialStart;
                DateTime latestRun;
                // A missing or unparsable last-run value also yields Invalid, even when the start
                // date is fine.
                if (!DateTime.TryParse(startDateStr, out trialStart) || !DateTime.TryParse(lastRunDateStr, out latestRun))
                {
                    return TrialStatus.Invalid;
                }

                // For example, if the last run was 10:00 today and the clock now reads 09:00, the
                // result is Invalid and the last-run value is left unchanged.
                if (DateTime.Now < latestRun) // Clock tampering detected
                {
                    return TrialStatus.Invalid;
                }

                // Update last run date to prevent rollback attacks
                _secureStorage.SetValue(LastRunDateKey, DateTime.Now.ToString("o"));


                // The last-run time has already been advanced, even for runs that end up Expired.
                // With 30 days, a start 30.5 days ago gives 30.5 > 30, so the result is Expired,
                // while exactly 30.0 still counts as Trialing.
                if ((DateTime.Now - trialStart).TotalDays > TrialPeriodDays)
                {
                    return TrialStatus.Expired;
                }

                return TrialStatus.Trialing; // Valid trial
             }
            catch (Exception ex)
            {
                Console.WriteLine("Error in GetTrialStatus: " + ex.Message);
                return TrialStatus.Invalid;
            }
        }


        public int GetDaysRemaining()
        {

            DateTime trialStart;

            if (DateTime.TryParse(_secureStorage.GetValue(TrialStartDateKey), out trialStart))
            {
                // The cast truncates, so 2.9 elapsed days counts as 2 and a 30-day trial shows 28
                // left; the result is clamped at 0.
                var daysElapsed = (int)(DateTime.Now - trialStart).TotalDays;
                var daysLeft = TrialPeriodDays - daysElapsed;

                return daysLeft <= 0 ? 0 : daysLeft; // Remaining days
            }
            return 0;
        }


        public DateTime GetStartDate()
        {
            DateTime trialStart;
            if (DateTime.TryParse(_secureStorage.GetValue(TrialStartDateKey), out trialStart))
            {
                return trialStart;
            }
            // With a 30-day period this returns a date 31 days ago, which places the start outside
            // the trial window.
            return DateTime.Now.AddDays(-(TrialPeriodDays + 1));

        }


        public DateTime GetEndDate()
        {
            DateTime trialStart;
            if (DateTime.TryParse(_secureStorage.GetValue(TrialStartDateKey), out trialStart))
            {
                return trialStart.AddDays(TrialPeriodDays);
            }
            return DateTime.Now.AddDays(-1);
        }

        /// <summary>
        /// Both keys receive one shared timestamp and are written together, so the registry and
        /// file copies match from the start.
        /// </summary>
        private void StartTrial()
        {
            var currentDateTime = DateTime.Now.ToString("o");
            Dictionary<string, string> values = new Dictionary<string, string>();
            values[TrialStartDateKey] = currentDateTime;
            values[LastRunDateKey] = currentDateTime;



            _secureStorage.SetInitialValues(values);
        }
    }
}
