/*
 * Tracks a scheduled job's lifecycle by job name. Callers mark a job running before it executes,
 * then mark it as succeeded with a run time, or as failed, afterwards. Each mark builds a partial
 * TaskJob and passes it to the repository with a selector that lists which columns to write. The
 * two lookups hand the repository's result straight back. Every method logs any exception and
 * rethrows it, so callers still see the failure.
 */
using Common.Extension;
using System.Linq.Expressions;
using Valrelio.ScheduledTaskSystem.Model.Entity.ScheduledTask;
using Valrelio.ScheduledTaskSystem.Model.Enum;
using Valrelio.ScheduledTaskSystem.Repository.IRepository;
using Valrelio.ScheduledTaskSystem.Service.IService;
using Microsoft.Extensions.Logging;

namespace Valrelio.ScheduledTaskSystem.Service.Service;

public class TaskJobService : ITaskJobService
{
    private readonly ILogger<TaskJobService> _logger;
    private readonly ITaskJobRepository _taskJobRepository;

    public TaskJobService(ILogger<TaskJobService> logger, ITaskJobRepository taskJobRepository)
    {
        _logger = logger;
        _taskJobRepository = taskJobRepository;
    }

    /// <summary>
    /// A null time falls back to the local clock, not UTC, at the moment of this call.
    /// </summary>
    public async Task AfterTaskJobRun(string jobName, DateTime? time = null)
    {
        try
        {
            var taskJob = new TaskJob
            {
                TaskJobName = jobName,
                LatestRunTime = time ?? DateTime.Now,
                Status = TaskJobStatusEnum.Success.ToInt()
            };
            // The selector lists LatestRunTime and Status, the only values set besides the name;
            // other fields of the new object stay at their defaults.
            await _taskJobRepository.UpdateTaskJobByName(taskJob, t => new
            {
                t.LatestRunTime,
                t.Status
            });
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            // A bare throw keeps the original stack trace after logging.
            throw;
        }
    }

    public async Task BeforeTaskJobRun(string jobName)
    {
        try
        {
            var taskJob = new TaskJob
            {
                TaskJobName = jobName,
                Status = TaskJobStatusEnum.Running.ToInt()
            };
            // The selector lists only Status, so no run time is passed with this update.
            await _taskJobRepository.UpdateTaskJobByName(taskJob, t => new
            {
                Status = t.Status
            });
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            throw;
        }
    }

    public async Task TaskJobRunError(string jobName)
    {
        try
        {
            var taskJob = new TaskJob
            {
                TaskJobName = jobName,
                Status = TaskJobStatusEnum.Error.ToInt()
            };
            // This is the same partial update as in BeforeTaskJobRun, but it writes the Error
            // status instead.
            await _taskJobRepository.UpdateTaskJobByName(taskJob, t => new
            {
                Status = t.Status
            });
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            throw;
        }
    }

    public async Task<List<TaskJob>> GetEnabledTaskJobList()
    {
        try
        {
            return await _taskJobRepository.GetEnabledTaskJobList();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            throw;
        }
    }

    public async Task<TaskJob> GetTaskJobByName(string jobName)
    {
        try
        {
            return await _taskJobRepository.GetTaskJobByName(jobName);
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            throw;
        }
    }
}
