using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Valrelio.ScheduledTaskSystem;

// 无参数：按 TaskJob 表的计划运行；参数为任务名：立即运行该任务后退出
var jobName = args.Where((a, i) => !a.StartsWith('-') && (i == 0 || !args[i - 1].StartsWith('-') || args[i - 1].Contains('='))).FirstOrDefault();
// The job name is the first argument that is neither an option nor the value of a preceding option
// without '='. In "--env Prod Foo", Foo is the job. Exit codes: 2 for an unknown job, 1 for a
// failed job, 0 for success.
if (jobName != null && !JobTable.Jobs.ContainsKey(jobName))
{
    Console.Error.WriteLine($"Unknown job: {jobName}\nKnown jobs:\n  {string.Join("\n  ", JobTable.Jobs.Keys)}");
    return 2;
}
// The job name is removed so the host does not parse it as configuration.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args.Where(a => a != jobName).ToArray(),
    ContentRootPath = AppContext.BaseDirectory
});
builder.Services.AddScheduledTaskSystem(builder.Configuration);
if (jobName == null) builder.Services.AddHostedService<TaskJobScheduler>();
using var host = builder.Build();
Composition.InitTables(host.Services);

if (jobName == null)
{
    await host.RunAsync();
    return 0;
}
return await JobTable.RunAsync(host.Services, jobName) ? 0 : 1;
