/*
 * Declares async data-access contracts for the scheduled jobs, one interface per table or area.
 * Most take and return SqlSugar entities. Some take expression filters that the implementation can
 * turn into queries, and the promotion sources come back as untyped DataTables.
 */
using System.Data;
using System.Linq.Expressions;
using SqlSugar;
using Valrelio.ScheduledTaskSystem.Model.Dto;
using Valrelio.ScheduledTaskSystem.Model.Entity;
using Valrelio.ScheduledTaskSystem.Model.Entity.BELRIVEL_New;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;
using Valrelio.ScheduledTaskSystem.Model.Entity.PublicLib_New;
using Valrelio.ScheduledTaskSystem.Model.Entity.ScheduledTask;
using Valrelio.ScheduledTaskSystem.Model.Enum;

namespace Valrelio.ScheduledTaskSystem.Repository.IRepository
{
    public interface ICrawlerRepository
    {
        /// <summary>
        /// An Expression rather than a delegate lets the implementation turn the filter into a
        /// query instead of loading every row.
        /// </summary>
        Task<List<CrawlerList>> GetCrawlerList(Expression<Func<CrawlerList, bool>> where);
        Task<CrawlerList> GetFirstCrawler(Expression<Func<CrawlerList, bool>> where);
        Task Add(CrawlerList crawler);
    }

    public interface ICustomPriceRepository
    {
        /// <summary>
        /// 一天未更新的价格停用，返回停用条数
        /// </summary>
        Task<int> DisableCustomPriceOverLastDay();
        /// <summary>
        /// Looks up by part number and brand together, not by ProductID.
        /// </summary>
        Task<CustomPrice> GetByPartNoMFG(string partNo, string mfg);
        Task InsertCustomPrice(CustomPrice customPrice);
        Task UpdateCustomPrice(CustomPrice customPrice);
        Task<List<CustomPrice>> GetByIds(List<int> productIds);
    }

    public interface IDisplayStoreCustomPriceRepository
    {
        /// <summary>
        /// 未处理的展示店铺报价
        /// </summary>
        Task<List<DisplayStoreCustomPrice>> GetDisplayStoreCustomPriceList();
        /// <summary>
        /// State is an int; pass (int)DisplayStoreStateEnum.Handled for rows that have been
        /// processed.
        /// </summary>
        Task UpdateDisplayStoreCustomPriceState(List<int> ids, int state);
    }

    public interface IRfqOrderRepository
    {
        /// <summary>
        /// detailId has the same type as DisplayStoreCustomPrice.DetailId, which is documented as
        /// BomDetail.BDID.
        /// </summary>
        Task<BomDetail> GetRfqOrderByParam(Guid detailId, string partNo, string mfg);
        /// <summary>
        /// BomDetailList isn't a column, so the implementation has to fill it for this method's
        /// result to carry details.
        /// </summary>
        Task<List<BomMaster>> GetRfqOrderWithDetailListInRangeOfDate(DateTime start, DateTime end);
    }

    public interface ICommonRepository
    {
        Task<Setting> GetSetting();
    }

    public interface IStatisticRepository
    {
        Task<List<StatisticSettingDto>> GetStatisticSetting();
        Task AddRfqStatistic(RfqStatistic rfqStatistic);
        Task<RfqStatistic> GetRfqStatistic(Expression<Func<RfqStatistic, bool>> where);
    }

    public interface IBingSubmissionRepository
    {
        Task<List<BingSubmission>> GetNotUploadBingSubmissions();
        /// <summary>
        /// Takes entities, not IDs, so the new State values travel on the items themselves.
        /// </summary>
        Task UpdateBingSubmissionsState(List<BingSubmission> list);
    }

    public interface ISalesOrderRepository
    {
        Task<List<SalesOrder>> GetSalesOrderList(Expression<Func<SalesOrder, bool>> where);
        Task UpdateSalesOrdersStatus(List<SalesOrder> list);
    }

    public interface ICategoryAttributeDataRepository
    {
        /// <summary>
        /// Returns category attribute rows not updated for over a month; UpdateByList writes them
        /// back.
        /// </summary>
        Task<List<CategoryAttributeData>> GetOverMonthNotUpdatedList();
        Task UpdateByList(List<CategoryAttributeData> list);
    }

    public interface IPromotionProductRepository
    {
        Task DelUnPopularBrandProduct();
        Task DelAllPromotionProductPrice();
        /// <summary>
        /// pageIndex 从0开始
        /// </summary>
        Task<List<PromotionProduct>> GetListPage(int pageIndex, int pageSize);
        Task AddPromotionProductPriceList(List<TPrice> list);
        /// <summary>
        /// Each source returns a DataTable for ownSite, so callers read columns by name with no
        /// compile-time check.
        /// </summary>
        Task<DataTable> GetOctopartPromotionData(string ownSite);
        Task<DataTable> GetOemstradePromotionData(string ownSite);
        Task<DataTable> GetDigipartPromotionData(string ownSite);
        Task<List<PromotionProduct>> GetRandomList(int count);
        Task<List<PromotionProduct>> GetRandomListByMainCategoryIds(List<int> mainCategoryIds, int count);
    }

    public interface IGenerateSiteMapRepository
    {
        Task<List<SiteMap>> GetSiteMapListByType(List<int> siteMapTypes);
        Task<SiteMap> GetLatestSiteMapByType(int siteMapType);
        Task<List<ProductDescription>> GetProductDescriptionListInTimeRange(DateTime since);
        /// <summary>
        /// 更新 UrlCount 与 CreateTime
        /// </summary>
        Task UpdateSiteMap(SiteMap siteMap);
        Task AddSiteMap(SiteMap siteMap);
    }

    public interface IGoogleIndexRepository
    {
        Task<List<GoogleIndex>> UnCommitUrlsList(int count);
        Task UpdateGoogleIndexUrls(List<GoogleIndex> list);
    }

    /// <summary>
    /// The columns selector picks which fields UpdateTaskJobByName writes, e.g. t =&gt; new {
    /// t.Status, t.LatestRunTime }; other columns such as Cron keep their stored values.
    /// </summary>
    public interface ITaskJobRepository
    {
        /// <summary>
        /// 按 TaskJobName 只更新指定的列
        /// </summary>
        Task UpdateTaskJobByName(TaskJob taskJob, Expression<Func<TaskJob, object>> columns);
        Task<List<TaskJob>> GetEnabledTaskJobList();
        Task<TaskJob> GetTaskJobByName(string jobName);
    }

    public interface IProductDescriptionRepository
    {
        /// <summary>
        /// pageIndex 从1开始
        /// </summary>
        Task<List<ProductDescription>> BeforeDateTimePage(DateTime before, int pageIndex, int pageSize);
        Task UpdateList(List<ProductDescription> list);
    }

    public interface IProductDescriptionKeywordRepository
    {
        Task<List<ProductDescriptionKeyword>> GetAll();
    }

    public interface IProductPriceRepository
    {
        Task<List<PriceFilter>> GetPriceFilterListByProductIds(List<int> productIds);
    }

    public interface ICustomProductRepository
    {
        /// <summary>
        /// Exposes the raw SqlSugar client, so callers can run queries the interface doesn't
        /// declare.
        /// </summary>
        SqlSugarClient MainDbClient { get; }
        Task<List<CustomProduct>> GetList(Expression<Func<CustomProduct, bool>> where);
        /// <summary>
        /// ProductID 在 ids 中的，以及 IsFeatured 为 isFeatured 的
        /// </summary>
        Task<List<CustomProduct>> GetListByIdsAndFeature(List<int?> ids, bool isFeatured);
        /// <summary>
        /// 更新 IsFeatured 与 UpdateTime
        /// </summary>
        Task UpdateIsFeatured(List<CustomProduct> list);
        Task AddOrUpdateList(List<CustomProduct> list);
        /// <summary>
        /// Takes no filter, so the implementation decides which rows it touches.
        /// </summary>
        Task UpdateIsNotHot();
    }

    public interface ICustomCategoryRepository
    {
        Task<List<CustomCategory>> GetPopularList();
    }

    public interface IIcsPotStocksRepository
    {
        Task<int> GetIcsPotStockCount();
        /// <summary>
        /// Offset paging: with a count of 2500 from GetIcsPotStockCount and count 1000, starts 0,
        /// 1000 and 2000 cover every row.
        /// </summary>
        Task<List<IcsPotStocks>> GetIcsPotStocks(int start, int count);
    }

    public interface IReferrerRecordRepository
    {
        /// <summary>
        /// Filters referral records by type and website enums within the start–end range.
        /// </summary>
        Task<List<ReferrerRecord>> PaymentSourceReferrerListInDateRange(ReferrerRecordTypeEnum type, DateTime start, DateTime end, WebSiteEnum webSite);
    }
}
