using Valrelio.ElasticSearch.Model;
using Valrelio.ElasticSearch.Model.Model;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;

namespace Valrelio.ScheduledTaskSystem.Tests;

[Collection("program")]
public class CrawlerJobTests(ProgramFixture program)
{
    [Fact]
    public async Task CopyCrawler_CopiesRowsCreatedAfterStartTime()
    {
        await program.Clear(typeof(CrawlerList));
        program.Index<CrawlerIndex>("crawlerindex");
        // The 2023 row is older than the job's start time and must not be copied.
        await program.Db.Insertable(new List<CrawlerList>
        {
            new() { ID = Guid.NewGuid(), Type = 1, IP = "203.0.113.1", UserAgent = "new", CreateTime = DateTime.Now.AddHours(-1) },
            new() { ID = Guid.NewGuid(), Type = 1, IP = "203.0.113.2", UserAgent = "old", CreateTime = new DateTime(2023, 1, 1) },
        }).ExecuteCommandAsync();

        await program.Run("CopyCrawler");

        var copied = Assert.Single(program.Documents<CrawlerIndex>("crawlerindex"));
        Assert.Equal(("203.0.113.1", "new", 1), (copied.IP, copied.UserAgent, copied.Type));
    }

    [Fact]
    public async Task AutoAnalyseCrawler_CountsVisitsListsCrawlersAndClearsOldRecords()
    {
        await program.Clear(typeof(CrawlerList), typeof(Setting));
        await program.Redis.KeyDeleteAsync("Setting");
        await program.Db.Insertable(new Setting { AutoAddCrawler = true, MaxVisitsPerIPDay = 2 }).ExecuteCommandAsync();
        // This row lists the two-part prefix "198.51", which covers 198.51.100.7.
        await program.Db.Insertable(new CrawlerList { ID = Guid.NewGuid(), IP = "198.51", CreateTime = DateTime.Now }).ExecuteCommandAsync();
        var today = DateTime.Now.ToString("yyyyMMdd");
        AccessRecordIndex Visit(string ip, string agent, int daysAgo = 0) =>
            new() { IP = ip, Date_IP_UserAgent = $"{today}#{ip}#{agent}", CreateTime = DateTime.Now.AddDays(-daysAgo) };
        program.Index("accessrecordindex", Visit("203.0.113.1", "a"), Visit("203.0.113.1", "a"), Visit("203.0.113.1", "a"),
            Visit("203.0.113.1", "b"), Visit("203.0.113.2", "a"), Visit("198.51.100.7", "a"), Visit("198.51.100.7", "a"),
            Visit("198.51.100.7", "a"), Visit("203.0.113.9", "old", 3));
        // The week-old statistic must be gone, leaving only today's keys.
        program.Index("accessstatisticsindex", new AccessStatisticsIndex { Date_IP_UserAgent = "old", CreateTime = DateTime.Now.AddDays(-7) });
        program.Index<IPSegmentStatisticsIndex>("ipsegmentstatisticsindex");
        program.Index<CrawlerIndex>("crawlerindex");
        // Only the identify record that expired yesterday is removed.
        program.Index("accessidentifyindex", new AccessIdentifyIndex { InvalidTime = DateTime.Now.AddDays(-1) },
            new AccessIdentifyIndex { InvalidTime = DateTime.Now.AddDays(1) });

        await program.Run("AutoAnalyseCrawler");

        var statistics = program.Documents<AccessStatisticsIndex>("accessstatisticsindex").ToDictionary(s => s.Date_IP_UserAgent, s => s.Count);
        Assert.Equal(new Dictionary<string, int> { [$"{today}#203.0.113.1#a"] = 3, [$"{today}#203.0.113.1#b"] = 1,
            [$"{today}#203.0.113.2#a"] = 1, [$"{today}#198.51.100.7#a"] = 3 }, statistics);
        Assert.Equal(new Dictionary<string, int> { [$"{today}#203.0.113"] = 5, [$"{today}#198.51.100"] = 3 }, // visits, not documents
            program.Documents<IPSegmentStatisticsIndex>("ipsegmentstatisticsindex").ToDictionary(s => s.Date_IPSegment, s => s.Count));
        // over MaxVisitsPerIPDay and not listed; 198.51.100.7 is listed by its two-part prefix
        var crawler = Assert.Single(await program.Db.Queryable<CrawlerList>().Where(c => c.Type == 2).ToListAsync());
        Assert.Equal(("203.0.113.1", "a"), (crawler.IP, crawler.UserAgent));
        Assert.Equal("203.0.113.1", Assert.Single(program.Documents<CrawlerIndex>("crawlerindex")).IP);
        Assert.Equal(8, program.Documents<AccessRecordIndex>("accessrecordindex").Count);
        Assert.True(Assert.Single(program.Documents<AccessIdentifyIndex>("accessidentifyindex")).InvalidTime > DateTime.Now);
    }

    [Fact]
    public async Task DebugAggregationQuery_PrintsItsWindow()
    {
        program.Index("accessrecordindex", new AccessRecordIndex { IP = "203.0.113.5", Date_IP_UserAgent = "20251117#203.0.113.5#ua",
            CreateTime = new DateTime(2025, 11, 17, 12, 0, 0) }, new AccessRecordIndex { IP = "203.0.113.6", CreateTime = DateTime.Now });
        var output = new StringWriter();
        var console = Console.Out;
        // The job's console output is captured here; the finally block restores the console for
        // later tests.
        Console.SetOut(output);
        try { await program.Run("DebugAggregationQuery"); }
        finally { Console.SetOut(console); }

        Assert.Contains("ES连接状态: True", output.ToString());
        Assert.Contains("索引中文档总数: 2", output.ToString());
        Assert.Contains("IP=203.0.113.5", output.ToString());
        Assert.Contains("聚合桶 Key: 20251117#203.0.113.5#ua, 文档数: 1", output.ToString());
    }

    [Fact]
    public async Task ClearExpiredRecord_DeletesViewsOlderThan14Days()
    {
        // The documents are 15 and 13 days old, so the 14-day cutoff falls between them.
        program.Index("viewedrecordindex", new ViewedRecordIndex { CreateTime = DateTime.Now.AddDays(-15) },
            new ViewedRecordIndex { CreateTime = DateTime.Now.AddDays(-13) });

        await program.Run("ClearExpiredRecord");

        Assert.True(Assert.Single(program.Documents<ViewedRecordIndex>("viewedrecordindex")).CreateTime > DateTime.Now.AddDays(-14));
    }
}
