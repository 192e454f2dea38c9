/*
 * Holds the dependencies for the scheduled job operations exposed through IScheduleJobService: a
 * logger, a NEST Elasticsearch client, a common service, five repositories and two configuration
 * objects. All of them arrive by constructor injection and stay in readonly fields for the
 * instance's lifetime.
 */
using Microsoft.Extensions.Options;
using Valrelio.ScheduledTaskSystem.Model.Config;
using Valrelio.ScheduledTaskSystem.Repository.IRepository;
using Valrelio.ScheduledTaskSystem.Service.IService;
using Microsoft.Extensions.Logging;
using Nest;

namespace Valrelio.ScheduledTaskSystem.Service.Service;

public class ScheduleJobService : IScheduleJobService
{
    private readonly ILogger<ScheduleJobService> _logger;
    /// <summary>
    /// The concrete ElasticClient type is requested rather than an interface, so the container must
    /// be able to resolve this exact type.
    /// </summary>
    private readonly ElasticClient _elasticsearchClient;
    private readonly ICommonService _commonService;
    private readonly ICrawlerRepository _crawlerRepository;
    private readonly BingSubmissionConfig _bingSubmissionConfig;
    private readonly CopyCrawlerConfig _copyCrawlerConfig;
    private readonly IBingSubmissionRepository _bingSubmissionRepository;
    private readonly ISalesOrderRepository _salesOrderRepository;
    private readonly ICustomPriceRepository _customPriceRepository;
    private readonly IPromotionProductRepository _promotionProductRepository;

    /// <summary>
    /// Each argument is assigned to its field without a null check, so a null argument is stored as
    /// is.
    /// </summary>
    public ScheduleJobService(ILogger<ScheduleJobService> logger, ElasticClient elasticsearchClient, ICommonService commonService, ICrawlerRepository crawlerRepository, IOptions<BingSubmissionConfig> bingSubmissionConfig, IBingSubmissionRepository bingSubmissionRepository, ISalesOrderRepository salesOrderRepository, IOptions<CopyCrawlerConfig> copyCrawlerConfig, ICustomPriceRepository customPriceRepository, IPromotionProductRepository promotionProductRepository)
    {
        _logger = logger;
        _elasticsearchClient = elasticsearchClient;
        _commonService = commonService;
        _crawlerRepository = crawlerRepository;
        _bingSubmissionConfig = bingSubmissionConfig.Value;
        _bingSubmissionRepository = bingSubmissionRepository;
        _salesOrderRepository = salesOrderRepository;
        _copyCrawlerConfig = copyCrawlerConfig.Value;
        _customPriceRepository = customPriceRepository;
        _promotionProductRepository = promotionProductRepository;
    }

    public async Task AutoAnalyseCrawler()
    {
    }

    public async Task UploadUrlToBingSubmission()
    {
    }

    public async Task CancelSalesOrder()
    {
    }

    public async Task ClearExpiredRecord()
    {
    }

    public async Task CopyCrawler()
    {
    }

    public async Task DisableObsoletePrice()
    {
    }

    public async Task GeneratePromotionData()
    {
    }
}
