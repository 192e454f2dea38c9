/*
 * Deletes documents from the viewed-record index whose CreateTime is more than 14 days old, using
 * one Elasticsearch delete-by-query request. Errors thrown by the client are logged and rethrown.
 */
using Valrelio.ElasticSearch.Model.Model;
using Valrelio.ScheduledTaskSystem.Service.IService;
using Microsoft.Extensions.Logging;
using Nest;

namespace Valrelio.ScheduledTaskSystem.Service.Service;

public class ClearExpiredRecordService : IClearExpiredRecordService
{
    private readonly ILogger<ClearExpiredRecordService> _logger;
    private readonly ElasticClient _elasticsearchClient;

    public ClearExpiredRecordService(ILogger<ClearExpiredRecordService> logger, ElasticClient elasticsearchClient)
    {
        _logger = logger;
        _elasticsearchClient = elasticsearchClient;
    }

    /// <summary>
    /// 清除ES中记录
    /// 清除14天前的数据
    /// </summary>
    public async Task ClearExpiredRecord()
    {
        try
        {
            // The index name comes from the type name in lower case, "viewedrecordindex". The
            // cutoff is local now minus 14 days. LessThan is strict, so a record created exactly
            // at the cutoff is kept.
            await _elasticsearchClient.DeleteByQueryAsync<ViewedRecordIndex>(s => s
                .Index(nameof(ViewedRecordIndex).ToLowerInvariant())
                .Query(q => q
                    .DateRange(dr => dr
                        .Field(f => f.CreateTime)
                        .LessThan(DateTime.Now.AddDays(-14))
                    )
                )
            );
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            throw;
        }
    }
}
