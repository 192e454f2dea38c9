/*
 * Counts yesterday's exception log entries whose message reports that the interface returned no
 * data, and stores the total as one DataCenterErrorStatistic row per day, reusing that day's row
 * if one already exists.
 */
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;
using Valrelio.ScheduledTaskSystem.Repository;
using Valrelio.ScheduledTaskSystem.Repository.IRepository;
using Valrelio.ScheduledTaskSystem.Service.IService;
using Microsoft.Extensions.Logging;

namespace Valrelio.ScheduledTaskSystem.Service.Service
{
    public class DataCenterExceptionStatisticService : IDataCenterExceptionStatisticService
    {
        private readonly ILogger<DataCenterExceptionStatisticService> _logger;
        private readonly StoreDbContext _dbContext;

        public DataCenterExceptionStatisticService(ILogger<DataCenterExceptionStatisticService> logger, StoreDbContext dbContext)
        {
            _logger = logger;
            _dbContext = dbContext;
        }

        public async Task ExceptionStatistic()
        {
            // The window runs from yesterday's midnight up to today's midnight, with today's
            // midnight excluded. A run at 10:00 on the 5th counts entries from 00:00 on the 4th up
            // to 00:00 on the 5th. Messages match only after surrounding whitespace is trimmed.
            try
            {
                //统计昨天数据
                var startTime = DateTime.Now.AddDays(-1).Date;
                //查询是否统计过
                var statistic = await _dbContext.DataCenterErrorStatistic.GetFirstAsync(d => d.StatisticDate == startTime);
                //统计昨天接口未返回次数
                int errorCount = await _dbContext.ExceptionLog.CountAsync(e => e.Message.Trim() == "接口未返回数据" && e.CreateTime >= startTime && e.CreateTime < startTime.AddDays(1));
                // An existing row gets the fresh count and UpdateTime, so a rerun for the same day
                // replaces the old total.
                if (statistic != null)
                {
                    //更新数据
                    statistic.ErrorCount = errorCount;
                    statistic.UpdateTime = DateTime.Now;
                }
                // InsertOrUpdateAsync receives the found row or, when none exists, a new row with
                // StatisticDate and CreateTime set.
                await _dbContext.DataCenterErrorStatistic.InsertOrUpdateAsync(statistic ?? new DataCenterErrorStatistic { StatisticDate = startTime, ErrorCount = errorCount, CreateTime = DateTime.Now });
            }
            catch (Exception)
            {
                throw;
            }

        }
    }
}
