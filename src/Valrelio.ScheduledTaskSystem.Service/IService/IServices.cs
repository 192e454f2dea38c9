/*
 * Declares the service contracts for the scheduled jobs, plus shared helpers for settings,
 * exchange rates and price tiers. Composition registers every public concrete class that
 * implements an interface from this namespace. JobTable maps job names to the single-method
 * contracts and calls ITaskJobService around each run.
 */
using Valrelio.ElasticSearch.Model;
using Valrelio.ScheduledTaskSystem.Model.Dto;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;
using Valrelio.ScheduledTaskSystem.Model.Entity.ScheduledTask;
using Valrelio.ScheduledTaskSystem.Model.Enum;

namespace Valrelio.ScheduledTaskSystem.Service.IService
{
    public interface ICommonService
    {
        Task<Setting> GetSettingAsync();
        Task<StatisticSettingDto?> GetStatisticSetting(StatisticPeriodTypeEnum statisticPeriodType);
        Task<decimal> CalcExchangeRate(string fromCurrency, string toCurrency, List<ExchangeRate>? exchangeRateList = null);
        Task<ProductDto> CalcProductGrads(ProductDto product, AbstractPrice priceObject, List<PriceFormula>? priceFormulaList, decimal? baseToTargetExchangeRate, decimal? baseToCNYExchangeRate = null, int decimals = 5);
    }

    public interface ICopyCrawlerService { Task CopyCrawler(); }

    public interface IDataCenterExceptionStatisticService { Task ExceptionStatistic(); }

    public interface IDisableObsoletePriceService { Task DisableObsoletePrice(); }

    public interface IDisplayStoreCustomPriceService { Task Process(); }

    /// <summary>
    /// JobTable maps each of these methods to its own job entry, AutoAnalyseCrawler and
    /// DebugAggregationQuery.
    /// </summary>
    public interface IAutoAnalyseCrawlerService
    {
        Task DebugAggregationQuery();
        Task AutoAnalyseCrawler();
    }

    public interface IBingSubmissionService { Task UploadUrlToBingSubmission(); }

    public interface ICancelSalesOrderService { Task CancelSalesOrder(); }

    public interface ICategoryService { Task UpdateCategoryAttributeData(); }

    public interface IClearExpiredRecordService { Task ClearExpiredRecord(); }

    public interface IGeneratePromotionDataService
    {
        Task GeneratePromotionData();
        Task GenerateFile();
    }

    public interface IGenerateSiteMapService { Task GenerateSiteMap(); }

    public interface IGoogleIndexService { Task CommitUrls(); }

    public interface INoQuotationReminderService { Task EmailReminder(); }

    public interface INoStockProductHandlerService { Task HandleDailyNoStockProduct(); }

    public interface IProductDescriptionService { Task ReplaceProductDescriptionKeyword(); }

    public interface IPullProductPriceService { Task PullProductPrice(); }

    /// <summary>
    /// JobTable calls PushStatisticDataToDingtalk under two job names, once with Week and once with
    /// Month.
    /// </summary>
    public interface IRfqStatisticService
    {
        Task GenerateStatisticalDataDaily();
        Task PushStatisticDataToDingtalk(StatisticPeriodTypeEnum statisticPeriodType);
    }

    /// <summary>
    /// Its methods repeat entry points already exposed by their own contracts. JobTable resolves
    /// those individual contracts, not this one.
    /// </summary>
    public interface IScheduleJobService
    {
        Task AutoAnalyseCrawler();
        Task UploadUrlToBingSubmission();
        Task CancelSalesOrder();
        Task ClearExpiredRecord();
        Task CopyCrawler();
        Task DisableObsoletePrice();
        Task GeneratePromotionData();
    }

    /// <summary>
    /// RunAsync calls BeforeTaskJobRun before the job starts. On success it then calls
    /// AfterTaskJobRun with its optional time; if the job throws, it calls TaskJobRunError instead.
    /// </summary>
    public interface ITaskJobService
    {
        Task AfterTaskJobRun(string jobName, DateTime? time = null);
        Task BeforeTaskJobRun(string jobName);
        Task TaskJobRunError(string jobName);
        Task<List<TaskJob>> GetEnabledTaskJobList();
        Task<TaskJob> GetTaskJobByName(string jobName);
    }

    public interface IUpdateCustomProductService { Task UpdateCustomProduct(); }
}
