/*
 * Reads and writes site-level tables through the shared SqlSugar client. It covers the settings
 * row, crawler definitions, the Bing and Google URL submission queues, sitemap bookkeeping and
 * scheduled job records. The submission queues are read by state and written back with only their
 * state columns. Sitemaps are tracked per type as numbered files, where the highest FileNo marks
 * the latest file.
 */
using System.Linq.Expressions;
using SqlSugar;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;
using Valrelio.ScheduledTaskSystem.Model.Entity.PublicLib_New;
using Valrelio.ScheduledTaskSystem.Model.Entity.ScheduledTask;
using Valrelio.ScheduledTaskSystem.Repository.IRepository;

namespace Valrelio.ScheduledTaskSystem.Repository.Repository
{
    public class CommonRepository : BaseRepository, ICommonRepository
    {
        public CommonRepository(SqlSugarClient mainDbClient) : base(mainDbClient) { }

        /// <summary>
        /// Reads the first Setting row with no ordering. If the table holds several rows, the
        /// database decides which one is returned.
        /// </summary>
        public Task<Setting> GetSetting() => MainDbClient.Queryable<Setting>().FirstAsync();
    }

    public class CrawlerRepository : BaseRepository, ICrawlerRepository
    {
        public CrawlerRepository(SqlSugarClient mainDbClient) : base(mainDbClient) { }

        public Task<List<CrawlerList>> GetCrawlerList(Expression<Func<CrawlerList, bool>> where) => MainDbClient.Queryable<CrawlerList>().Where(where).ToListAsync();

        public Task<CrawlerList> GetFirstCrawler(Expression<Func<CrawlerList, bool>> where) => MainDbClient.Queryable<CrawlerList>().FirstAsync(where);

        public Task Add(CrawlerList crawler) => MainDbClient.Insertable(crawler).ExecuteCommandAsync();
    }

    public class BingSubmissionRepository : BaseRepository, IBingSubmissionRepository
    {
        public BingSubmissionRepository(SqlSugarClient mainDbClient) : base(mainDbClient) { }

        /// <summary>
        /// Only rows with State 0 are returned.
        /// </summary>
        public Task<List<BingSubmission>> GetNotUploadBingSubmissions() => MainDbClient.Queryable<BingSubmission>().Where(b => b.State == 0).ToListAsync();

        /// <summary>
        /// Only State and UpdateTime are written, by primary key.
        /// </summary>
        public Task UpdateBingSubmissionsState(List<BingSubmission> list) =>
            MainDbClient.Updateable(list).UpdateColumns(b => new { b.State, b.UpdateTime }).ExecuteCommandAsync();
    }

    public class GoogleIndexRepository : BaseRepository, IGoogleIndexRepository
    {
        public GoogleIndexRepository(SqlSugarClient mainDbClient) : base(mainDbClient) { }

        /// <summary>
        /// Returns at most count rows with IsCommited false, lowest ID first, with the limit
        /// applied in SQL.
        /// </summary>
        public Task<List<GoogleIndex>> UnCommitUrlsList(int count) =>
            MainDbClient.Queryable<GoogleIndex>().Where(g => !g.IsCommited).OrderBy(g => g.ID).Take(count).ToListAsync();

        /// <summary>
        /// Writes only IsCommited, using the value each entity carries when passed in.
        /// </summary>
        public Task UpdateGoogleIndexUrls(List<GoogleIndex> list) => MainDbClient.Updateable(list).UpdateColumns(g => new { g.IsCommited }).ExecuteCommandAsync();
    }

    public class GenerateSiteMapRepository : BaseRepository, IGenerateSiteMapRepository
    {
        public GenerateSiteMapRepository(SqlSugarClient mainDbClient) : base(mainDbClient) { }

        /// <summary>
        /// Chained OrderBy calls append to each other, so rows are sorted by type first and then by
        /// ascending FileNo within each type.
        /// </summary>
        public Task<List<SiteMap>> GetSiteMapListByType(List<int> siteMapTypes) =>
            MainDbClient.Queryable<SiteMap>().Where(s => siteMapTypes.Contains(s.SiteMapType)).OrderBy(s => s.SiteMapType).OrderBy(s => s.FileNo).ToListAsync();

        /// <summary>
        /// Sorting FileNo descending and taking the first row picks the highest-numbered file for
        /// that type.
        /// </summary>
        public Task<SiteMap> GetLatestSiteMapByType(int siteMapType) =>
            MainDbClient.Queryable<SiteMap>().Where(s => s.SiteMapType == siteMapType).OrderBy(s => s.FileNo, OrderByType.Desc).FirstAsync();

        /// <summary>
        /// Returns rows created strictly after since, oldest first; a description created exactly
        /// at since is excluded.
        /// </summary>
        public Task<List<ProductDescription>> GetProductDescriptionListInTimeRange(DateTime since) =>
            MainDbClient.Queryable<ProductDescription>().Where(p => p.CreateTime > since).OrderBy(p => p.CreateTime).ToListAsync();

        /// <summary>
        /// Only UrlCount and CreateTime change, so the file's type and number stay fixed.
        /// </summary>
        public Task UpdateSiteMap(SiteMap siteMap) => MainDbClient.Updateable(siteMap).UpdateColumns(s => new { s.UrlCount, s.CreateTime }).ExecuteCommandAsync();

        public Task AddSiteMap(SiteMap siteMap) => MainDbClient.Insertable(siteMap).ExecuteCommandAsync();
    }

    public class TaskJobRepository : BaseRepository, ITaskJobRepository
    {
        public TaskJobRepository(SqlSugarClient mainDbClient) : base(mainDbClient) { }

        /// <summary>
        /// The row is located by the entity's primary key, not by a name lookup. columns selects
        /// which fields are written, for example t =&gt; new { t.IsEnabled }.
        /// </summary>
        public Task UpdateTaskJobByName(TaskJob taskJob, Expression<Func<TaskJob, object>> columns) =>
            MainDbClient.Updateable(taskJob).UpdateColumns(columns).ExecuteCommandAsync();

        public Task<List<TaskJob>> GetEnabledTaskJobList() => MainDbClient.Queryable<TaskJob>().Where(t => t.IsEnabled).ToListAsync();

        /// <summary>
        /// Matches the name exactly and returns the first matching row.
        /// </summary>
        public Task<TaskJob> GetTaskJobByName(string jobName) => MainDbClient.Queryable<TaskJob>().FirstAsync(t => t.TaskJobName == jobName);
    }
}
