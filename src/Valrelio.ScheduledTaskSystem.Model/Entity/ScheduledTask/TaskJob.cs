using SqlSugar;

namespace Valrelio.ScheduledTaskSystem.Model.Entity.ScheduledTask
{
    /// <summary>
    /// 计划任务
    /// </summary>
    public class TaskJob
    {
        /// <summary>
        /// The job name is the key, so the repository reads and updates jobs by it.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true)] public string TaskJobName { get; set; }
        /// <summary>
        /// cron 表达式（5段）
        /// </summary>
        public string Cron { get; set; }
        public bool IsEnabled { get; set; }
        public int Status { get; set; }
        public DateTime? LatestRunTime { get; set; }
    }
}
