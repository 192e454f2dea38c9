using System.Collections.Concurrent;
using Cronos;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Valrelio.ScheduledTaskSystem.Service.IService;

namespace Valrelio.ScheduledTaskSystem
{
    /// <summary>
    /// 每分钟读取启用的任务，运行自上次运行（或程序启动）以来 Cron 已到期的任务；运行中的任务不重复启动
    /// </summary>
    public class TaskJobScheduler : BackgroundService
    {
        private readonly IServiceProvider _services;
        private readonly ILogger<TaskJobScheduler> _logger;
        private readonly DateTime _startTime = DateTime.Now;
        private readonly ConcurrentDictionary<string, bool> _running = new();

        public TaskJobScheduler(IServiceProvider services, ILogger<TaskJobScheduler> logger)
        {
            _services = services;
            _logger = logger;
        }

        /// <summary>
        /// Runs once at start and then every minute. An error in one pass is logged and the loop
        /// continues.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
            do
            {
                try
                {
                    await StartDueJobsAsync(DateTime.Now);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, e.Message);
                }
            } while (await timer.WaitForNextTickAsync(stoppingToken));
        }

        /// <summary>
        /// 启动到期的任务，不等待其结束；返回它们全部结束的 Task
        /// </summary>
        public async Task<Task> StartDueJobsAsync(DateTime now)
        {
            List<Model.Entity.ScheduledTask.TaskJob> jobs;
            // The scope is disposed before any job starts, so jobs receive the root provider.
            using (var scope = _services.CreateScope())
                jobs = await scope.ServiceProvider.GetRequiredService<ITaskJobService>().GetEnabledTaskJobList();
            var started = new List<Task>();
            foreach (var job in jobs)
            {
                if (!JobTable.Jobs.ContainsKey(job.TaskJobName))
                {
                    _logger.LogWarning("未知任务: {jobName}", job.TaskJobName);
                    continue;
                }
                // Six or more fields are read as cron with seconds, and five as standard cron.
                var format = job.Cron.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 5 ? CronFormat.IncludeSeconds : CronFormat.Standard;
                if (!CronExpression.TryParse(job.Cron, format, out var cron))
                {
                    _logger.LogWarning("任务{jobName}的Cron无效: {cron}", job.TaskJobName, job.Cron);
                    continue;
                }
                // A job that has never run counts from program start, so occurrences before start
                // are not caught up. LatestRunTime is treated as local time.
                var since = DateTime.SpecifyKind(job.LatestRunTime ?? _startTime, DateTimeKind.Local);
                var due = cron.GetNextOccurrence(new DateTimeOffset(since), TimeZoneInfo.Local);
                // A job is due when its first occurrence after the last run is at or before now,
                // so several missed occurrences start it once. TryAdd fails while the same job is
                // still running, and that job is skipped this pass.
                if (due == null || due.Value.LocalDateTime > now || !_running.TryAdd(job.TaskJobName, true)) continue;
                started.Add(Task.Run(async () =>
                {
                    // The name is removed even if the job throws, so the job can start again
                    // later.
                    try { await JobTable.RunAsync(_services, job.TaskJobName, now); }
                    finally { _running.TryRemove(job.TaskJobName, out _); }
                }));
            }
            return Task.WhenAll(started);
        }
    }
}
