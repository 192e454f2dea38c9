/*
 * Setting holders for jobs: a time window, a host with an API key, a sitemap path, and webhook
 * targets picked by group location.
 */
using Valrelio.ScheduledTaskSystem.Model.Enum;

namespace Valrelio.ScheduledTaskSystem.Model.Config
{
    public class CopyCrawlerConfig
    {
        /// <summary>
        /// Nothing here checks that StartTime comes before EndTime.
        /// </summary>
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }

    public class BingSubmissionConfig
    {
        public string Host { get; set; }
        public string ApiKey { get; set; }
    }

    public class SiteMapConfig
    {
        public string Path { get; set; }
    }

    public class DingtalkRobot
    {
        public DingtalkRobotGroupLocationEnum GroupLocation { get; set; }
        public string WebHookUrl { get; set; }
    }
}
