using System;
using Talberen.Athena.AthenaEngine;
using Xunit;
using Trigger = Talberen.Athena.AthenaEngine.JobInfo.CronTriggerInfo;
using TriggerType = Talberen.Athena.AthenaEngine.JobInfo.CronTriggerType;

namespace Enterprise.Tests.Athena
{
    /// <summary>A scheduled query run as its job description stores it: the job's XML and its repeat trigger.</summary>
    public class ScheduledJobTests
    {
        /// <summary>
        /// Round trip through the job's XML, as the job is stored.
        /// </summary>
        static JobInfo ReadBack(JobInfo job)
        {
            var read = new JobInfo();
            read.FromXML(job.ToXML());
            return read;
        }

        [Fact]
        public void ScheduledRunIsStoredAndReadBackWithItsTrigger()
        {
            var job = new JobInfo { TaskName = "Customers DE", QueryFileName = @"C:\Queries\customers.qsq", EmailAddresses = "ops@example.test,lead@example.test",
                NextRunTimeInUTC = new DateTime(2026, 3, 14, 6, 0, 0, DateTimeKind.Utc), MaxNoOfRec = 500, IsQueryFileWithAlf = true, RunTimeVar = "", RunReason = "" };
            job.SetCronTrigger(new Trigger { TriggerType = TriggerType.Weekly, IntInterval = 2, Weekdays = new[] { DaysOfWeek.Monday, DaysOfWeek.Friday } });

            JobInfo read = ReadBack(job);

            // The run time is compared in UTC, since the read-back value may carry another
            // DateTimeKind.
            Assert.Equal(new object[] { "Customers DE", @"C:\Queries\customers.qsq", 500, true, job.NextRunTimeInUTC },
                new object[] { read.TaskName, read.QueryFileName, read.MaxNoOfRec, read.IsQueryFileWithAlf, read.NextRunTimeInUTC.ToUniversalTime() });
            // The comma-separated addresses come back one by one, in order.
            Assert.Equal(new[] { "ops@example.test", "lead@example.test" }, read.GetAllEmailAddressesToBeNotified());
            Trigger trigger = read.GetCronTriggerInfoStruct();
            Assert.Equal(TriggerType.Weekly, trigger.TriggerType);
            Assert.Equal(2, trigger.IntInterval);
            Assert.Equal(new[] { DaysOfWeek.Monday, DaysOfWeek.Friday }, trigger.Weekdays);
        }

        [Fact]
        public void EveryRepeatKindComesBackFromItsCronText()
        {
            var job = new JobInfo { NextRunTimeInUTC = new DateTime(2026, 3, 14, 6, 0, 0, DateTimeKind.Utc), RunTimeVar = "", RunReason = "" };
            var months = new[] { MonthsOfTheYear.January, MonthsOfTheYear.July };

            // The same job is reused. Each SetCronTrigger replaces the trigger before, as each
            // read-back shows only the newer kind.
            job.SetCronTrigger(new Trigger { TriggerType = TriggerType.Daily, IntInterval = 3 });
            // The exact cron text is checked as well as the value read back from it.
            Assert.Equal("2/3 * ?", job.CronString);
            Assert.Equal(3, ReadBack(job).GetCronTriggerInfoStruct().IntInterval);

            job.SetCronTrigger(new Trigger { TriggerType = TriggerType.Monthly_Day, IntInterval = 15, MonthsOfYear = months });
            Trigger monthly = ReadBack(job).GetCronTriggerInfoStruct();
            // IntInterval and the months must both come back from the cron text alone.
            Assert.Equal(new object[] { TriggerType.Monthly_Day, 15 }, new object[] { monthly.TriggerType, monthly.IntInterval });
            Assert.Equal(months, monthly.MonthsOfYear);

            job.SetCronTrigger(new Trigger { TriggerType = TriggerType.Monthly_DayOfWeek, IntInterval = 2, MonthsOfYear = months, Weekdays = new[] { DaysOfWeek.Wednesday } });
            Trigger nth = ReadBack(job).GetCronTriggerInfoStruct();
            Assert.Equal(new object[] { TriggerType.Monthly_DayOfWeek, 2 }, new object[] { nth.TriggerType, nth.IntInterval });
            Assert.Equal(new[] { DaysOfWeek.Wednesday }, nth.Weekdays);
            Assert.Equal(months, nth.MonthsOfYear);
        }
    }
}
