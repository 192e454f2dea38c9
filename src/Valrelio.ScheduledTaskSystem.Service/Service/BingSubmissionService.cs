/*
 * Fetches pending submission records from the repository, posts their distinct URLs to the
 * configured Bing endpoint in batches of 100, then marks every fetched record with state 1 and the
 * current time and saves them. Any failure is logged and rethrown, so no record is updated unless
 * every batch succeeds.
 */
using System.Text;
using Common;
using Valrelio.ScheduledTaskSystem.Model.Config;
using Valrelio.ScheduledTaskSystem.Model.Dto;
using Valrelio.ScheduledTaskSystem.Repository.IRepository;
using Valrelio.ScheduledTaskSystem.Service.IService;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Valrelio.ScheduledTaskSystem.Service.Service;

public class BingSubmissionService : IBingSubmissionService
{
    private readonly ILogger<BingSubmissionService> _logger;
    private readonly BingSubmissionConfig _bingSubmissionConfig;
    private readonly IBingSubmissionRepository _bingSubmissionRepository;

    public BingSubmissionService(ILogger<BingSubmissionService> logger, IOptions<BingSubmissionConfig> bingSubmissionConfig, IBingSubmissionRepository bingSubmissionRepository)
    {
        _logger = logger;
        _bingSubmissionConfig = bingSubmissionConfig.Value;
        _bingSubmissionRepository = bingSubmissionRepository;
    }

    /// <summary>
    /// 提交给bing进行索引
    /// </summary>
    public async Task UploadUrlToBingSubmission()
    {
        try
        {
            var bings=await _bingSubmissionRepository.GetNotUploadBingSubmissions();
            if(bings.Count>0)
            {
                using HttpClient http=new HttpClient();
                var requestUrl=$"{_bingSubmissionConfig.Host}?apikey={_bingSubmissionConfig.ApiKey}";
                // Duplicate URLs are sent once, though every record sharing that URL is still
                // marked below.
                var urls=bings.Select(x=>x.Url).Distinct().ToList();
                int pageCount=100;
                int index=0;
                BingUrlDto model=new BingUrlDto();
                // The count check above means the first pass always has URLs; with 250 URLs the
                // pages hold 100, 100 and 50, and the loop stops when 3*100 reaches 250.
                do{
                    model.UrlList=urls.Skip(index*pageCount).Take(pageCount).ToList();
                    StringContent contentB = new StringContent(model.ToJson(), Encoding.UTF8, "application/json");
                    using var response=await http.PostAsync(requestUrl,contentB);
                    // A non-success status throws here, so the state update is skipped.
                    response.EnsureSuccessStatusCode();
                    index++;
                    }while(index*pageCount<urls.Count);
                bings.ForEach(b=>{
                    b.State=1;
                    b.UpdateTime=DateTime.Now;
                });
                await _bingSubmissionRepository.UpdateBingSubmissionsState(bings);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            throw;
        }
    }
}
