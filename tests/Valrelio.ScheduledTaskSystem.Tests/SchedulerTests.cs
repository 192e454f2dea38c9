/*
 * Runs TaskJobScheduler.StartDueJobsAsync twice at one fixed instant against seeded TaskJob rows
 * and checks which jobs ran, what status each kept, and each job's last run time. It also checks
 * that the built executable, given an unknown job name, exits with code 2 and lists a known name.
 * NearTime compares a status exactly and a time within a millisecond.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;
using Valrelio.ScheduledTaskSystem.Model.Entity.ScheduledTask;

namespace Valrelio.ScheduledTaskSystem.Tests;

[Collection("program")]
public class SchedulerTests(ProgramFixture program)
{
    [Fact]
    public async Task RunsDueJobsOnce_LeavesOthers_RecordsErrors()
    {
        await program.Clear(typeof(TaskJob), typeof(SalesOrder));
        var now = DateTime.Now;
        var before = now.AddMinutes(-30);
        // Deleting the key file makes the due CommitUrls run fail.
        File.Delete(Path.Combine(Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "App_Data")).FullName, "client_secrets.json"));
        // Every job last ran 30 minutes before now. The invalid cron expression is skipped, the
        // five-minute and every-minute jobs are due, one job is disabled, and one runs yearly at
        // the start of the first of January.
        await program.Db.Insertable(new List<TaskJob>
        {
            new() { TaskJobName = "AutoAnalyseCrawler", Cron = "every minute", IsEnabled = true, LatestRunTime = before }, // skipped
            new() { TaskJobName = "CancelSalesOrder", Cron = "*/5 * * * *", IsEnabled = true, LatestRunTime = before },
            new() { TaskJobName = "CommitUrls", Cron = "* * * * *", IsEnabled = true, LatestRunTime = before }, // throws: no client_secrets.json
            new() { TaskJobName = "ClearExpiredRecord", Cron = "* * * * *", IsEnabled = false, LatestRunTime = before },
            new() { TaskJobName = "DisableObsoletePrice", Cron = "0 0 1 1 *", IsEnabled = true, LatestRunTime = before },
        }).ExecuteCommandAsync();
        // A 16-hour-old unpaid order gives the CancelSalesOrder run a visible effect.
        await program.Db.Insertable(new SalesOrder { OrderStatus = 1, CreateTime = now.AddHours(-16) }).ExecuteCommandAsync();

        var scheduler = program.Services.GetRequiredService<TaskJobScheduler>();
        // Each call returns a task whose result is another task: the outer await waits for the
        // start, the inner one for the started jobs to finish.
        await await scheduler.StartDueJobsAsync(now);
        await await scheduler.StartDueJobsAsync(now); // not due again

        var jobs = (await program.Db.Queryable<TaskJob>().ToListAsync()).ToDictionary(j => j.TaskJobName);
        // Success is expected to set status 2 and a LatestRunTime equal to the passed-in now.
        Assert.Equal((2, now), (jobs["CancelSalesOrder"].Status, jobs["CancelSalesOrder"].LatestRunTime!.Value), new NearTime());
        Assert.Equal(0, (await program.Db.Queryable<SalesOrder>().FirstAsync())!.OrderStatus);
        // A failed run is expected to keep the old LatestRunTime.
        Assert.Equal((3, before), (jobs["CommitUrls"].Status, jobs["CommitUrls"].LatestRunTime!.Value), new NearTime()); // TaskJobRunError
        Assert.Equal((0, before), (jobs["ClearExpiredRecord"].Status, jobs["ClearExpiredRecord"].LatestRunTime!.Value), new NearTime());
        Assert.Equal(0, jobs["AutoAnalyseCrawler"].Status);
        Assert.Equal((0, before), (jobs["DisableObsoletePrice"].Status, jobs["DisableObsoletePrice"].LatestRunTime!.Value), new NearTime());
    }

    [Fact]
    public void UnknownJobNameIsRefused()
    {
        var start = new ProcessStartInfo("dotnet", ["Valrelio.ScheduledTaskSystem.dll", "NoSuchJob"])
            { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        // Standard error is read to the end before WaitForExit, so a full pipe cannot block the
        // child process.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(2, process.ExitCode);
        Assert.Contains("CancelSalesOrder", error);
    }

    private class NearTime : IEqualityComparer<(int, DateTime)>
    {
        public bool Equals((int, DateTime) x, (int, DateTime) y) => x.Item1 == y.Item1 && Math.Abs((x.Item2 - y.Item2).TotalMilliseconds) < 1;
        /// <summary>
        /// Returning a constant hash sends every comparison to Equals, which allows up to one
        /// millisecond of time difference.
        /// </summary>
        public int GetHashCode((int, DateTime) obj) => 0;
    }
}
