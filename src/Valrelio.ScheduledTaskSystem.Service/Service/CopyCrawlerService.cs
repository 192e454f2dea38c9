/*
 * Copies crawler records created within a time window from the repository into the lowercase
 * "crawlerindex" Elasticsearch index. CopyCrawler takes the window from the bound
 * CopyCrawlerConfig, queries the repository, maps the rows to CrawlerIndex documents with Mapster
 * and bulk-indexes them in one request.
 */
using Valrelio.ElasticSearch.Model;
using Valrelio.ScheduledTaskSystem.Model.Config;
using Valrelio.ScheduledTaskSystem.Repository.IRepository;
using Valrelio.ScheduledTaskSystem.Service.IService;
using MapsterMapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Nest;
using ServiceStack;

namespace Valrelio.ScheduledTaskSystem.Service.Service
{
    public class CopyCrawlerService : ICopyCrawlerService
    {
        private readonly ILogger<CopyCrawlerService> _logger;
        private readonly ElasticClient _elasticsearchClient;
        private readonly ICrawlerRepository _crawlerRepository;
        private readonly CopyCrawlerConfig _copyCrawlerConfig;
        private readonly IMapper _mapper;

        public CopyCrawlerService(ILogger<CopyCrawlerService> logger, ElasticClient elasticsearchClient, ICrawlerRepository crawlerRepository, IOptions<CopyCrawlerConfig> copyCrawlerConfig, IMapper mapper)
        {
            _logger = logger;
            _elasticsearchClient = elasticsearchClient;
            _crawlerRepository = crawlerRepository;
            _mapper = mapper;
            _copyCrawlerConfig = copyCrawlerConfig.Value;
        }

        public async Task CopyCrawler()
        {
            try
            {
                var crawlerConfig = _copyCrawlerConfig;
                // An unset StartTime (DateTime.MinValue) falls back to 1970-01-01, and EndTime is
                // reset to the current time on every run.
                if (crawlerConfig.StartTime == DateTime.MinValue)
                    crawlerConfig.StartTime = new DateTime(1970, 1, 1);
                //讲结束时间修改成当天时间；
                crawlerConfig.EndTime = DateTime.Now;
                // The window is open at the start and closed at the end. With StartTime 1970-01-01
                // 00:00, a record created exactly then is skipped, while a record created at the
                // EndTime instant is copied.
                var list = await _crawlerRepository.GetCrawlerList(a =>
                                a.CreateTime > crawlerConfig.StartTime
                                && a.CreateTime <= crawlerConfig.EndTime);
                if (!list.IsNullOrEmpty())
                {
                    // Elasticsearch index names must be lowercase, hence ToLowerInvariant.
                    var result = await _elasticsearchClient.IndexManyAsync<CrawlerIndex>(_mapper.Map<List<CrawlerIndex>>(list), "CrawlerIndex".ToLowerInvariant());
                    // A rejected bulk request is only logged with its debug details, and the
                    // method still completes normally.
                    if (!result.IsValid)
                        _logger.LogError("ElasticSearch 写入数据出错: \n{ErrorMessage}", result.DebugInformation);
                }
            }
            catch (Exception e)
            {
                // Other exceptions are logged and rethrown so the caller sees the failure.
                _logger.LogError(e, e.Message);
                throw;
            }
        }
    }
}
