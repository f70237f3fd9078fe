/*
 * Runs TrialManager and SecureStorage against the real current-user registry and the local
 * application data folder. Each test uses its own app name, and Dispose deletes the Software
 * registry tree and the data folder for that name. StoreTrial seeds start and last-run dates under
 * InitialData and LatestData, so tests can fake an old trial, a clock turned back or an unreadable
 * start. The tests expect Trialing for a new app and Expired once the period has passed. They
 * expect Invalid for inconsistent dates, and TrialTamperException once the registry value or the
 * data file is changed.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace OfflineLicensing.Tests
{
    // Each test gets its own app name, so no run sees another's trial data.
    public class TrialTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens.
        /// </summary>
        private readonly string _app = "OfflineLicensingTest-" + Guid.NewGuid().ToString("N");

        private string DataDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _app); }
        }

        public void Dispose()
        {
            // Passing false means no exception when the key tree was never created, as in tests
            // that store nothing.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + _app, false);
            if (Directory.Exists(DataDirectory))
            {
                // The recursive delete also removes data.dat and anything else in the folder.
                Directory.Delete(DataDirectory, true);
            }
        }

        // Stores trial data under the keys that TrialManager reads.
        private void StoreTrial(string startDate, string lastRunDate)
        {
            new SecureStorage(_app).SetInitialValues(new Dictionary<string, string>
            {
                { "InitialData", startDate },
                { "LatestData", lastRunDate }
            });
        }

        [Fact]
        public void FreshAppIsTrialingAndStaysSoOnNextCall()
        {
            var manager = new TrialManager(_app);

            Assert.Equal(TrialStatus.Trialing, manager.GetTrialStatus());
            // A second manager for the same app must also report Trialing, so the state the first
            // call stored reads back as consistent.
            Assert.Equal(TrialStatus.Trialing, new TrialManager(_app).GetTrialStatus());
        }

        [Fact]
        public void DaysRemainingRightAfterStartIsTheTrialPeriod()
        {
            var manager = new TrialManager(_app, 14);
            // The status call comes first because the last test shows that, without it, the dates
            // lie in the past; right after the start all 14 days remain.
            manager.GetTrialStatus();

            Assert.Equal(14, manager.GetDaysRemaining());
        }

        [Fact]
        public void EndDateIsStartDatePlusTrialPeriodAndStartIsNow()
        {
            var manager = new TrialManager(_app, 10);
            manager.GetTrialStatus();

            DateTime start = manager.GetStartDate();
            Assert.Equal(start.AddDays(10), manager.GetEndDate());
            // The start must fall within one minute before now, which allows for the time the test
            // takes to run.
            Assert.InRange(DateTime.Now - start, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void StoredValuesComeBackAndAreNotPlainInRegistry()
        {
            var storage = new SecureStorage(_app);
            storage.SetInitialValues(new Dictionary<string, string> { { "first", "one" }, { "second", "two" } });
            storage.SetValue("second", "changed");

            var reopened = new SecureStorage(_app);
            Assert.Equal("one", reopened.GetValue("first"));
            Assert.Equal("changed", reopened.GetValue("second"));
            // The raw registry values must differ from the plain text, so SecureStorage does not
            // write values as given.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\" + _app + @"\Data"))
            {
                Assert.NotEqual("one", key.GetValue("first"));
                Assert.NotEqual("changed", key.GetValue("second"));
            }
        }

        [Fact]
        public void StartOlderThanTrialPeriodIsExpiredWithNoDaysLeft()
        {
            // Started 31 days ago with a 30-day period puts the end one day back, so the status is
            // Expired and days remaining is 0, not negative.
            StoreTrial(DateTime.Now.AddDays(-31).ToString("o"), DateTime.Now.AddDays(-1).ToString("o"));
            var manager = new TrialManager(_app, 30);

            Assert.Equal(TrialStatus.Expired, manager.GetTrialStatus());
            Assert.Equal(0, manager.GetDaysRemaining());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ClockTurnedBackOrUnreadableStartIsInvalid(bool clockTurnedBack)
        {
            string now = DateTime.Now.ToString("o");
            if (clockTurnedBack)
            {
                // A last run one day in the future looks as if the clock was set back since then.
                StoreTrial(now, DateTime.Now.AddDays(1).ToString("o"));
            }
            else
            {
                StoreTrial("not a date", now);
            }

            Assert.Equal(TrialStatus.Invalid, new TrialManager(_app).GetTrialStatus());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ChangedRegistryOrDeletedFileIsTampering(bool deleteFile)
        {
            var manager = new TrialManager(_app);
            manager.GetTrialStatus();
            if (deleteFile)
            {
                File.Delete(Path.Combine(DataDirectory, "data.dat"));
            }
            else
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\" + _app + @"\Data", true))
                {
                    // Overwrites the stored value with different Base64 data without going through
                    // SecureStorage.
                    key.SetValue("InitialData", Convert.ToBase64String(new byte[] { 1, 2, 3 }));
                }
            }

            // Both a fresh read and the manager created earlier must notice the change: the read
            // throws and the manager reports Invalid.
            Assert.Throws<TrialTamperException>(() => new SecureStorage(_app).GetValue("InitialData"));
            Assert.Equal(TrialStatus.Invalid, manager.GetTrialStatus());
        }

        [Fact]
        public void WithoutTrialKeysReadNullAndDatesLieInThePast()
        {
            var manager = new TrialManager(_app, 30);

            // With nothing stored and no status call, GetValue returns null and both dates lie in
            // the past.
            Assert.Null(new SecureStorage(_app).GetValue("InitialData"));
            Assert.True(manager.GetStartDate() < DateTime.Now.AddDays(-30));
            Assert.True(manager.GetEndDate() < DateTime.Now);
        }
    }
}
