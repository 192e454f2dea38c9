/*
 * Sends Google Indexing API "URL_UPDATED" notifications for up to 200 URLs that the repository
 * reports as uncommitted, then marks those URLs as committed. Credentials are read from a JSON
 * file under the app's base directory and scoped to the indexing API before the client is built.
 * URLs are sent in batch requests of ten, with a 20-second pause after each batch. The committed
 * flag is saved only after every batch has run, and any exception is logged and rethrown, so no
 * flags are written when a step fails.
 */
using Common.Extension;
using Common.Util;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Indexing.v3;
using Google.Apis.Indexing.v3.Data;
using Google.Apis.Requests;
using Google.Apis.Services;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;
using Valrelio.ScheduledTaskSystem.Repository.IRepository;
using Valrelio.ScheduledTaskSystem.Service.IService;
using Microsoft.Extensions.Logging;

namespace Valrelio.ScheduledTaskSystem.Service.Service;

public class GoogleIndexService : IGoogleIndexService
{
    private readonly ILogger<GoogleIndexService> _logger;
    private readonly IGoogleIndexRepository _googleIndexRepository;

    public GoogleIndexService(ILogger<GoogleIndexService> logger, IGoogleIndexRepository googleIndexRepository)
    {
        _logger = logger;
        _googleIndexRepository = googleIndexRepository;
    }


    public async Task CommitUrls()
    {
        try
        {
            var urlList = await _googleIndexRepository.UnCommitUrlsList(200);

            GoogleCredential credential;
            // The file must exist at App_Data/client_secrets.json beside the binaries, because
            // FileMode.Open throws if it is missing.
            using (var stream = new FileStream(Path.Combine(AppContext.BaseDirectory, "App_Data/client_secrets.json"), FileMode.Open, FileAccess.Read))
            {
                credential = GoogleCredential.FromStream(stream).CreateScoped(new[] {
                    "https://www.googleapis.com/auth/indexing"
                });
            }

            var googleIndexingApiClientService = new IndexingService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential.UnderlyingCredential
            });
            // This is the number of ten-URL batches, rounded up: 23 URLs give 2.3, so 3 batches.
            // An empty list gives 0, the loop is skipped, and an empty list is still passed to the
            // update.
            var page = (int)Math.Ceiling(urlList.Count.ToDecimal() / 10);
            for (var i = 1; i <= page; i++)
            {
                // Batch i covers items (i-1)*10 through i*10-1, so for 23 URLs the third batch
                // skips 20 and takes the last 3.
                var subUrlList = urlList.Skip((i - 1) * 10).Take(10).ToList();
                var batch = new BatchRequest(googleIndexingApiClientService);
                var notificationResponses = new List<PublishUrlNotificationResponse>();
                foreach (var url in subUrlList)
                {
                    var urlNotification = new UrlNotification()
                    {
                        Url = url.Url,
                        Type = "URL_UPDATED"
                    };
                    
                    batch.Queue<PublishUrlNotificationResponse>(
                        new UrlNotificationsResource.PublishRequest(googleIndexingApiClientService, urlNotification),
                        delegate(PublishUrlNotificationResponse response, RequestError error, int i,
                            HttpResponseMessage message)
                        {
                            notificationResponses.Add(response);
                        });
                }
                
                await batch.ExecuteAsync();
                await Task.Delay(TimeSpan.FromSeconds(20));
            }

            urlList.ForEach(u =>
            {
                u.IsCommited = true;
            });
            await _googleIndexRepository.UpdateGoogleIndexUrls(urlList);
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            throw;
        }
        
    }
}
