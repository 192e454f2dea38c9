/*
 * Maps job names to service calls and runs a named job inside its own DI scope. A caller passes a
 * name to RunAsync, which looks up the entry and resolves the service from a fresh scope. Each run
 * therefore gets its own database client and repositories, and the outcome is recorded through
 * ITaskJobService.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Valrelio.ScheduledTaskSystem.Model.Enum;
using Valrelio.ScheduledTaskSystem.Service.IService;

namespace Valrelio.ScheduledTaskSystem
{
    /// <summary>
    /// 任务表：任务名 → 服务调用
    /// </summary>
    public static class JobTable
    {
        /// <summary>
        /// Keys use the default case-sensitive comparer, so names must match exactly. The two
        /// PushStatisticDataToDingtalk entries call one method and differ only in the period suffix
        /// and argument. Each entry resolves its service from the provider it is given, which
        /// RunAsync sets to the run's scope.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, Func<IServiceProvider, Task>> Jobs = new Dictionary<string, Func<IServiceProvider, Task>>
        {
            ["CopyCrawler"] = s => s.GetRequiredService<ICopyCrawlerService>().CopyCrawler(),
            ["ExceptionStatistic"] = s => s.GetRequiredService<IDataCenterExceptionStatisticService>().ExceptionStatistic(),
            ["DisableObsoletePrice"] = s => s.GetRequiredService<IDisableObsoletePriceService>().DisableObsoletePrice(),
            ["DisplayStoreCustomPrice"] = s => s.GetRequiredService<IDisplayStoreCustomPriceService>().Process(),
            ["AutoAnalyseCrawler"] = s => s.GetRequiredService<IAutoAnalyseCrawlerService>().AutoAnalyseCrawler(),
            ["DebugAggregationQuery"] = s => s.GetRequiredService<IAutoAnalyseCrawlerService>().DebugAggregationQuery(),
            ["UploadUrlToBingSubmission"] = s => s.GetRequiredService<IBingSubmissionService>().UploadUrlToBingSubmission(),
            ["CancelSalesOrder"] = s => s.GetRequiredService<ICancelSalesOrderService>().CancelSalesOrder(),
            ["UpdateCategoryAttributeData"] = s => s.GetRequiredService<ICategoryService>().UpdateCategoryAttributeData(),
            ["ClearExpiredRecord"] = s => s.GetRequiredService<IClearExpiredRecordService>().ClearExpiredRecord(),
            ["GeneratePromotionData"] = s => s.GetRequiredService<IGeneratePromotionDataService>().GeneratePromotionData(),
            ["GenerateSiteMap"] = s => s.GetRequiredService<IGenerateSiteMapService>().GenerateSiteMap(),
            ["CommitUrls"] = s => s.GetRequiredService<IGoogleIndexService>().CommitUrls(),
            ["EmailReminder"] = s => s.GetRequiredService<INoQuotationReminderService>().EmailReminder(),
            ["HandleDailyNoStockProduct"] = s => s.GetRequiredService<INoStockProductHandlerService>().HandleDailyNoStockProduct(),
            ["ReplaceProductDescriptionKeyword"] = s => s.GetRequiredService<IProductDescriptionService>().ReplaceProductDescriptionKeyword(),
            ["PullProductPrice"] = s => s.GetRequiredService<IPullProductPriceService>().PullProductPrice(),
            ["GenerateStatisticalDataDaily"] = s => s.GetRequiredService<IRfqStatisticService>().GenerateStatisticalDataDaily(),
            ["PushStatisticDataToDingtalk.Week"] = s => s.GetRequiredService<IRfqStatisticService>().PushStatisticDataToDingtalk(StatisticPeriodTypeEnum.Week),
            ["PushStatisticDataToDingtalk.Month"] = s => s.GetRequiredService<IRfqStatisticService>().PushStatisticDataToDingtalk(StatisticPeriodTypeEnum.Month),
            ["UpdateCustomProduct"] = s => s.GetRequiredService<IUpdateCustomProductService>().UpdateCustomProduct(),
        };

        /// <summary>
        /// 在独立作用域中运行任务：BeforeTaskJobRun → 任务 → AfterTaskJobRun，出错时 TaskJobRunError；成功返回 true
        /// </summary>
        public static async Task<bool> RunAsync(IServiceProvider services, string jobName, DateTime? time = null)
        {
            // A new scope per run gives the job its own SqlSugar client and services, disposed
            // when the method returns.
            using var scope = services.CreateScope();
            var taskJobService = scope.ServiceProvider.GetRequiredService<ITaskJobService>();
            // This call sits outside the try. If it throws, the job does not run, TaskJobRunError
            // is not called and the exception reaches the caller.
            await taskJobService.BeforeTaskJobRun(jobName);
            try
            {
                // An unknown jobName throws KeyNotFoundException here, inside the try. It is then
                // logged, recorded as an error and returns false, like a failed job.
                await Jobs[jobName](scope.ServiceProvider);
            }
            catch (Exception e)
            {
                // Logs under the TaskJobScheduler category, with the job name and message as
                // structured values.
                scope.ServiceProvider.GetRequiredService<ILogger<TaskJobScheduler>>().LogError(e, "任务{jobName}出错: {message}", jobName, e.Message);
                await taskJobService.TaskJobRunError(jobName);
                return false;
            }
            // Reached only on success; time is passed through unchanged and is null by default. An
            // exception thrown here propagates to the caller instead of returning false.
            await taskJobService.AfterTaskJobRun(jobName, time);
            return true;
        }
    }
}
