// Stand-in for Google.Apis.Indexing.v3 (not served here), on the served Google.Apis: the Indexing service and its
// urlNotifications.publish request. Base and batch URIs are Google's unless GOOGLE_INDEXING_BASE_URI names another.
using Google.Apis.Indexing.v3.Data;
using Google.Apis.Requests;
using Google.Apis.Services;

namespace Google.Apis.Indexing.v3
{
    public class IndexingService : BaseClientService
    {
        private static readonly string Root = Environment.GetEnvironmentVariable("GOOGLE_INDEXING_BASE_URI") ?? "https://indexing.googleapis.com/";

        public IndexingService(Initializer initializer) : base(initializer) { }

        public override string Name => "indexing";
        public override string BaseUri => Root;
        public override string BasePath => "";
        public override string BatchUri => Root + "batch";
        public override string BatchPath => "batch";
        public override IList<string> Features => Array.Empty<string>();
    }

    /// <summary>
    /// This class has no constructor and no Publish method, so callers create PublishRequest
    /// themselves; in the real library the service's UrlNotifications property returns this
    /// resource, and Publish(body) builds the request.
    /// </summary>
    public class UrlNotificationsResource
    {
        public class PublishRequest : ClientServiceRequest<PublishUrlNotificationResponse>
        {
            public PublishRequest(IClientService service, UrlNotification body) : base(service)
            {
                Body = body;
                InitParameters();
            }

            public UrlNotification Body { get; set; }
            protected override object GetBody() => Body;
            public override string MethodName => "publish";
            public override string HttpMethod => "POST";
            public override string RestPath => "v3/urlNotifications:publish";
        }
    }
}

namespace Google.Apis.Indexing.v3.Data
{
    public class UrlNotification : IDirectResponseSchema
    {
        [Newtonsoft.Json.JsonProperty("url")] public string? Url { get; set; }
        [Newtonsoft.Json.JsonProperty("type")] public string? Type { get; set; }
        public string? ETag { get; set; }
    }

    public class PublishUrlNotificationResponse : IDirectResponseSchema
    {
        public string? ETag { get; set; }
    }
}
