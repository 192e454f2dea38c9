/*
 * Runs a daily crawler-detection pass over access records held in Elasticsearch through the NEST
 * client. AutoAnalyseCrawler groups today's access records by their combined date/IP/user-agent
 * key and writes one statistics document per key. It flags any key whose count is over the
 * configured daily limit as a crawler, adding it to the repository and to a crawler index unless
 * that IP or one of its prefixes is already listed. It then sums those statistics per
 * three-segment IP prefix and prunes old documents from several indices. DebugAggregationQuery
 * runs the same kind of queries over a fixed window and prints what it finds to the console.
 */
using Nest;
using Valrelio.ScheduledTaskSystem.Repository.IRepository;
using Microsoft.Extensions.Logging;
using Valrelio.ElasticSearch.Model;
using Valrelio.ScheduledTaskSystem.Service.IService;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;
using Common.Extension;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valrelio.ScheduledTaskSystem.Service.Service
{
    /// <summary>
    /// 自动分析爬虫服务类
    /// </summary>
    public class AutoAnalyseCrawlerService : IAutoAnalyseCrawlerService
    {
        #region 构造函数
        /// <summary>
        /// The logger is only used when AutoAnalyseCrawler fails; the debug method writes to the
        /// console instead.
        /// </summary>
        private readonly ILogger<ScheduleJobService> _logger;
        /// <summary>
        /// Shared NEST client used for every search, index, refresh and delete-by-query call in
        /// this class.
        /// </summary>
        private readonly ElasticClient _elasticsearchClient;
        private readonly ICommonService _commonService;
        /// <summary>
        /// Source of known crawlers for the duplicate check, and the store that new crawler rows
        /// are added to.
        /// </summary>
        private readonly ICrawlerRepository _crawlerRepository;

        public AutoAnalyseCrawlerService(ILogger<ScheduleJobService> logger, ElasticClient elasticsearchClient, ICommonService commonService, ICrawlerRepository crawlerRepository)
        {
            _logger = logger;
            _elasticsearchClient = elasticsearchClient;
            _commonService = commonService;
            _crawlerRepository = crawlerRepository;
        }
        #endregion

        /// <summary>
        /// 调试ES聚合查询
        /// </summary>
        public async Task DebugAggregationQuery()
        {
            // Any exception is printed and swallowed, so a failing diagnostic run never propagates
            // to the caller.
            try
            {
                // 测试ES连接
                var pingResponse = await _elasticsearchClient.PingAsync();
                // IsValid is false when the cluster cannot be reached, which explains empty
                // results further down.
                Console.WriteLine($"ES连接状态: {pingResponse.IsValid}");
                
                // 检查索引中的文档总数
                var countResponse = await _elasticsearchClient.CountAsync<AccessRecordIndex>(c => c.Index("accessrecordindex"));
                Console.WriteLine($"索引中文档总数: {countResponse.Count}");
                
                // 使用固定时间范围测试时间过滤
                var testTime = new DateTime(2025, 11, 17, 16, 19, 13); // 使用实际访问记录的时间
                // Builds a two-day window centred on a fixed sample time, so the queries below do
                // not depend on the current clock.
                var testStart = testTime.AddDays(-1);
                var testEnd = testTime.AddDays(1);
                
                // 先测试简单查询，不使用复杂的聚合
                var simpleSearchResponse = await _elasticsearchClient.SearchAsync<AccessRecordIndex>(s => s
                    .Index("accessrecordindex")
                    .Size(5) // 限制返回数量
                    .Query(q => q
                        .DateRange(r => r
                            .Field(f => f.CreateTime)
                            .GreaterThanOrEquals(testStart)
                            .LessThan(testEnd)
                        )
                    )
                );
                
                // A plain range query with Size(5) checks that the CreateTime filter matches
                // anything before aggregations are tried; Total counts every hit, not just the
                // five returned.
                Console.WriteLine($"时间范围测试命中数: {simpleSearchResponse.Total}");
                
                // 显示搜索到的文档
                foreach (var doc in simpleSearchResponse.Documents)
                {
                    Console.WriteLine($"找到文档: CreateTime={doc.CreateTime}, IP={doc.IP}");
                }
                
                // 尝试不同的聚合方式
                var mustFilters = new List<Func<QueryContainerDescriptor<AccessRecordIndex>, QueryContainer>>
                {
                    mf => mf.DateRange(dr => dr
                        .Field(f => f.CreateTime)
                        .GreaterThanOrEquals(testStart)
                        .LessThan(testEnd)
                    )
                };
                
                // Same query shape as step one of AutoAnalyseCrawler: Size(0) returns no
                // documents, only the terms buckets, capped at 10000 distinct keys.
                var aggregationResponse = await _elasticsearchClient.SearchAsync<AccessRecordIndex>(s => s
                    .Index("accessrecordindex")
                    .Size(0)
                    .Query(q => q
                        .Bool(b => b
                            .Must(mustFilters)
                        )
                    )
                    .Aggregations(a => a
                        .Terms("Date_IP_UserAgent", t => t
                            .Field(fd => fd.Date_IP_UserAgent)
                            .Size(10000)
                        )
                    )
                );
                
                Console.WriteLine($"聚合查询是否有效: {aggregationResponse.IsValid}");
                Console.WriteLine($"聚合查询命中数: {aggregationResponse.Total}");
                
                // 获取聚合结果
                var buckets = aggregationResponse.Aggregations?.Terms("Date_IP_UserAgent")?.Buckets ?? new List<KeyedBucket<string>>();
                Console.WriteLine($"聚合桶数量: {buckets.Count}");
                
                // Prints at most three buckets, which is enough to see the key format without
                // flooding the console.
                if (buckets.Count > 0)
                {
                    // 显示前3个桶
                    foreach (var bucket in buckets.Take(3))
                    {
                        Console.WriteLine($"聚合桶 Key: {bucket.Key}, 文档数: {bucket.DocCount}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"调试过程中出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 自动分析爬虫
        /// </summary>
        public async Task AutoAnalyseCrawler()
        {
            // Settings are read on every run, so changes take effect on the next run without a
            // restart.
            try
            {
                //获取配置信息
                var setting = await _commonService.GetSettingAsync();
                //是否自动加入爬虫库
                bool AutoAddCrawler = setting.AutoAddCrawler ?? true;
                //单日最大浏览量
                int MaxVisitsPerIPDay = setting.MaxVisitsPerIPDay ?? 10000;
                
                // The window runs from local midnight today up to, but not including, midnight
                // tomorrow, so only today's records are counted.
                DateTime startTime = DateTime.Now.Date;
                DateTime endTime = DateTime.Now.Date.AddDays(1);
                #region 第一步统计爬虫记录并保存ES
                var mustFilters = new List<Func<QueryContainerDescriptor<AccessRecordIndex>, QueryContainer>>
                {
                    mf => mf.DateRange(r => r
                        .Field(f => f.CreateTime)
                        .GreaterThanOrEquals(startTime)
                        .LessThan(endTime)
                    )
                };
                
                // Size(0) skips the hits and returns only buckets. Keys beyond the first 10000
                // distinct values are not returned and are not processed on this run.
                var searchResponse = await _elasticsearchClient.SearchAsync<AccessRecordIndex>(s => s
                    .Index("accessrecordindex")
                    .Size(0)
                    .Query(q => q
                        .Bool(b => b
                            .Must(mustFilters)
                        )
                    )
                    .Aggregations(a => a
                        .Terms("Date_IP_UserAgent", t => t
                            .Field(fd => fd.Date_IP_UserAgent)
                            .Size(10000)
                        )
                    )
                );
                
                // Buckets are null when the response has no aggregations, for example after a
                // failed query; the empty list makes the loop a no-op.
                var buckets = searchResponse.Aggregations?.Terms("Date_IP_UserAgent")?.Buckets ?? new List<KeyedBucket<string>>();
                foreach (var bucket in buckets)
                {
                    var aggregationKey = bucket.Key;
                    // Only keys in the form date#ip#agent are used. A user agent that itself
                    // contains '#' splits into more than three parts, so that bucket is skipped.
                    if (aggregationKey.Contains("#"))
                    {
                        var parts = aggregationKey.Split('#');
                        if (parts.Length == 3)
                        {
                            var date = parts[0];
                            var ip = parts[1];
                            var userAgent = parts[2];
                            // 获取IP前三段和前两段
                            var ip3 = ip.Substring(0, ip.LastIndexOf('.') == -1 ? 0 : ip.LastIndexOf('.'));
                            var ip2 = ip3.Substring(0, ip3.LastIndexOf('.') == -1 ? 0 : ip3.LastIndexOf('.'));
                            //插入索引AccessStatisticsIndex
                            var item = new AccessStatisticsIndex()
                            {
                                Date_IP_UserAgent = aggregationKey,
                                IP = ip,
                                Date_IPSegment = $"{DateTime.Now.ToString("yyyyMMdd")}#{ip3}",
                                UserAgent = userAgent,
                                Count = bucket.DocCount.ToInt(),
                                CreateTime = DateTime.Now.Date,
                            };
                            //插入ES
                            await _elasticsearchClient.IndexAsync(item, i => i.Index("AccessStatisticsIndex".ToLowerInvariant()));
                            //插入爬虫记录库CrawlerList
                            if (AutoAddCrawler && MaxVisitsPerIPDay > 0 && item.Count > MaxVisitsPerIPDay)
                            {
                                // A crawler counts as already known if its stored IP equals the
                                // full address or either prefix, so a listed segment also covers
                                // every address inside it.
                                var crawler = await _crawlerRepository.GetFirstCrawler(a => a.IP == ip || a.IP == ip3 || a.IP == ip2);
                                // A row is added only when no match exists, so repeat runs on the
                                // same day do not add the same IP again.
                                if (crawler == null)
                                {
                                    // Builds the Elasticsearch copy of the crawler, while the
                                    // repository gets its own CrawlerList with a separately
                                    // generated ID.
                                    var crawlerItem = new CrawlerIndex();
                                    crawlerItem.ID = Guid.NewGuid();
                                    crawlerItem.Type = 2;
                                    crawlerItem.IP = ip;
                                    crawlerItem.UserAgent = userAgent;
                                    crawlerItem.CreateTime = DateTime.Now;
                                    // The repository row is written before the index document. If
                                    // the index call then fails, the row already exists, and the
                                    // next run will find it and skip both writes.
                                    await _crawlerRepository.Add(new CrawlerList()
                                    {
                                        ID = Guid.NewGuid(),
                                        Type = 2,
                                        IP = ip,
                                        UserAgent = userAgent,
                                        CreateTime = DateTime.Now
                                    });
                                    // Elasticsearch index names must be lowercase, hence
                                    // ToLowerInvariant on every index name in this class.
                                    await _elasticsearchClient.IndexAsync(crawlerItem, i => i.Index("CrawlerIndex".ToLowerInvariant()));
                                }
                            }
                        }
                    }
                }
                #endregion
                #region 第二步统计访问次数并保存ES AccessStatisticsIndex
                // Step two reads back what step one just indexed, so it must run after step one
                // and after the refresh below.
                var mustFilters2 = new List<Func<QueryContainerDescriptor<AccessStatisticsIndex>, QueryContainer>>();
                mustFilters2.Add(mf => mf.DateRange(r => r
                    .Field(f => f.CreateTime)
                    .GreaterThanOrEquals(startTime)
                    .LessThan(endTime)
                ));
                
                var aggregations2 = new AggregationContainerDescriptor<AccessStatisticsIndex>();
                // Groups today's statistics by date#prefix and sums their Count fields inside each
                // group. For example, two agents from 10.1.2.x with counts 40 and 60 give one
                // bucket with Sum 100.
                aggregations2 = aggregations2
                    .Terms("Date_IPSegment", t => t
                        .Field(fd => fd.Date_IPSegment)
                        .Size(10000)
                        .Aggregations(sa => sa.Sum("Count", sum => sum.Field(fd => fd.Count)))
                    );
                
                //刷新索引，第一步刚插入的统计记录才能被搜索到
                await _elasticsearchClient.Indices.RefreshAsync("AccessStatisticsIndex".ToLowerInvariant());
                
                var searchResponse2 = await _elasticsearchClient.SearchAsync<AccessStatisticsIndex>(s => s
                    .Index("AccessStatisticsIndex".ToLowerInvariant())
                    .Size(0)
                    .Query(q => q
                        .Bool(b => b
                            .Must(mustFilters2)
                        )
                    )
                    .Aggregations(a => aggregations2)
                );
                
                // Each bucket key is a Date_IPSegment value written in step one; its Sum
                // sub-aggregation carries the total visits for that prefix.
                var buckets2 = searchResponse2.Aggregations?.Terms("Date_IPSegment")?.Buckets ?? new List<KeyedBucket<string>>();
                foreach (var bucket in buckets2)
                {
                    var aggregationKey = bucket.Key; // 这是Date_IPSegment字段的值
                    if (aggregationKey.Contains("#"))
                    {
                        var parts = aggregationKey.Split('#');
                        // Expects exactly date#prefix, which matches how step one builds the key;
                        // any other shape is ignored.
                        if (parts.Length == 2)
                        {
                            var date = parts[0];
                            // The date part is split out but not used; the whole key is stored as
                            // Date_IPSegment on the new document.
                            var ip3 = parts[1];
                            //插入索引IPSegmentStatisticsIndex
                            var item = new IPSegmentStatisticsIndex()
                            {
                                Date_IPSegment = aggregationKey,
                                IPSegment = ip3,
                                Count = bucket.Sum("Count").Value.ToInt(),
                                CreateTime = DateTime.Now.Date,
                            };
                            //插入ES
                            await _elasticsearchClient.IndexAsync(item, i => i.Index("IPSegmentStatisticsIndex".ToLowerInvariant()));
                        }
                    }
                }
                #endregion
                #region 第三步清除访问记录AccessRecordIndex
                //清除昨日的访问记录
                await _elasticsearchClient.DeleteByQueryAsync<AccessRecordIndex>(s => s
                    .Index("AccessRecordIndex".ToLowerInvariant())
                    .Query(q => q
                        .DateRange(dr => dr
                            .Field(f => f.CreateTime)
                            .LessThan(DateTime.Now.Date.AddDays(-1))
                        )
                    )
                );
                //清除6日前的统计记录
                await _elasticsearchClient.DeleteByQueryAsync<AccessStatisticsIndex>(s => s
                    .Index("AccessStatisticsIndex".ToLowerInvariant())
                    .Query(q => q
                        .DateRange(dr => dr
                            .Field(f => f.CreateTime)
                            .LessThan(DateTime.Now.Date.AddDays(-6))
                        )
                    )
                );
                //清除6日前的统计记录
                await _elasticsearchClient.DeleteByQueryAsync<IPSegmentStatisticsIndex>(s => s
                    .Index("IPSegmentStatisticsIndex".ToLowerInvariant())
                    .Query(q => q
                        .DateRange(dr => dr
                            .Field(f => f.CreateTime)
                            .LessThan(DateTime.Now.Date.AddDays(-6))
                        )
                    )
                );
                //清除6日前的统计记录
                await _elasticsearchClient.DeleteByQueryAsync<IPStatisticsIndex>(s => s
                    .Index("IPStatisticsIndex".ToLowerInvariant())
                    .Query(q => q
                        .DateRange(dr => dr
                            .Field(f => f.CreateTime)
                            .LessThan(DateTime.Now.Date.AddDays(-6))
                        )
                    )
                );
                //清除身份信息
                List<Func<QueryContainerDescriptor<AccessIdentifyIndex>, QueryContainer>> mustFilters3 = new List<Func<QueryContainerDescriptor<AccessIdentifyIndex>, QueryContainer>>();
                // Access records created before the start of yesterday were deleted above, so both
                // yesterday and today stay. The three statistics indices keep only their last six
                // days, counted from today's midnight. Here, identity entries are removed once
                // their InvalidTime falls before today's midnight.
                mustFilters3.Add(mf => mf.DateRange(dr => dr
                    .Field(f => f.InvalidTime)
                    .LessThan(DateTime.Now.Date)
                ));
                // Delete-by-query runs against whatever is searchable at that moment; documents
                // indexed but not yet refreshed may survive until the next run.
                await _elasticsearchClient.DeleteByQueryAsync<AccessIdentifyIndex>(s => s
                    .Index("AccessIdentifyIndex".ToLowerInvariant())
                    .Query(q => q
                        .Bool(b => b
                            .Must(mustFilters3)
                        )
                    )
                );
                #endregion
            }
            catch (Exception ex)
            {
                // Logs with the exception and message, then rethrows using throw; so the original
                // stack trace reaches the caller. Work done before the failure stays in place, as
                // nothing is rolled back.
                _logger.LogError(ex, "自动分析爬虫出错 - {message}", ex.Message);
                throw;
            }
        }
    }
}
