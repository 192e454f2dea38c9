/*
 * Each test seeds the rows, data file or key file that one notification job reads, runs the job by
 * name through the shared ProgramFixture, and then checks what the job produced: HTTP calls
 * recorded by the local service, a mail file, or changed rows. The tests share one fixture, so
 * each starts with Clear on its tables, which also empties the call and mail folders. Where a job
 * is expected to report failure, the test calls JobTable.RunAsync directly, because Run would fail
 * the test on a false result.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;

namespace Valrelio.ScheduledTaskSystem.Tests;

/// <summary>
/// Joining the "program" collection gives these tests the single shared ProgramFixture, and xUnit
/// does not run tests in the same collection in parallel.
/// </summary>
[Collection("program")]
public class NotificationJobTests(ProgramFixture program)
{
    [Fact]
    public async Task UploadUrlToBingSubmission_PostsDistinctUrlsInPagesOf100()
    {
        await program.Clear(typeof(BingSubmission));
        // 160 rows with i % 150 give URLs 0 to 149, with 0 to 9 present twice, so there are 150
        // distinct URLs. The extra row already at State 1 must not be posted.
        await program.Db.Insertable(Enumerable.Range(0, 160).Select(i => new BingSubmission { Url = $"https://www.storefront.example/p/{i % 150}" })
            .Append(new BingSubmission { Url = "https://www.storefront.example/done", State = 1 }).ToList()).ExecuteCommandAsync();

        await program.Run("UploadUrlToBingSubmission");

        var posts = program.Calls("bing");
        // Every recorded post must carry the same apikey query value.
        Assert.All(posts, p => Assert.Equal("local-bing-key", p.GetProperty("query").GetProperty("apikey").GetString()));
        // In recording order, the 150 distinct URLs are expected to arrive as one page of 100 and
        // then one of 50.
        Assert.Equal([100, 50], posts.Select(p => p.GetProperty("body").GetProperty("UrlList").GetArrayLength()));
        // 150 distinct URLs across both pages means the ten duplicate rows were sent once each,
        // and no URL appears on both pages.
        Assert.Equal(150, posts.SelectMany(p => p.GetProperty("body").GetProperty("UrlList").EnumerateArray()).Select(u => u.GetString()).Distinct().Count());
        // After a successful run every row is at State 1, including the duplicates and the row
        // that started there.
        Assert.All(await program.Db.Queryable<BingSubmission>().ToListAsync(), b => Assert.Equal(1, b.State));

        // WriteData overwrites the whole data file, so from here on the service sees only this
        // bing section.
        program.WriteData(new { bing = new { apiKey = "renewed-key" } }); // Bing answers 400: the row stays for the next run
        await program.Db.Insertable(new BingSubmission { Url = "https://www.storefront.example/new" }).ExecuteCommandAsync();
        // RunAsync is called directly because a false result is the expectation here.
        Assert.False(await JobTable.RunAsync(program.Services, "UploadUrlToBingSubmission"));
        // The row added after the failed post is the only one still at State 0.
        Assert.Single(await program.Db.Queryable<BingSubmission>().Where(b => b.State == 0).ToListAsync());
    }

    [Fact]
    public async Task CommitUrls_PublishesUrlUpdatedInIndexingBatches()
    {
        await program.Clear(typeof(GoogleIndex));
        await program.Db.Insertable(Enumerable.Range(1, 7).Select(i => new GoogleIndex { Url = $"https://www.storefront.example/g/{i}" }).ToList()).ExecuteCommandAsync();
        // The job is expected to read client_secrets.json from App_Data under the test's base
        // directory. The file holds a freshly generated 2048-bit PKCS#8 key, and its token_uri
        // points at the local service so the token exchange is recorded as well.
        var secrets = Path.Combine(Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "App_Data")).FullName, "client_secrets.json");
        File.WriteAllText(secrets, JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["type"] = "service_account", ["project_id"] = "local", ["private_key_id"] = "k1", ["private_key"] = RSA.Create(2048).ExportPkcs8PrivateKeyPem(),
            ["client_email"] = "indexer@local.example", ["client_id"] = "1", ["token_uri"] = "http://127.0.0.1:5301/google/token",
        }));
        // The finally block removes the key file even if the run fails, so no later test finds it.
        try { await program.Run("CommitUrls"); }
        finally { File.Delete(secrets); }

        var calls = program.Calls("google");
        // The first recorded google call must be the token request.
        Assert.Equal("/google/token", calls[0].GetProperty("path").GetString());
        var batch = Assert.Single(calls, c => c.GetProperty("path").GetString() == "/google/batch").GetProperty("body").GetString()!;
        // Splitting on the publish line and subtracting one counts the sub-requests, so all 7 rows
        // go out in a single batch.
        Assert.Equal(7, batch.Split("POST http://127.0.0.1:5301/google/v3/urlNotifications:publish").Length - 1);
        Assert.Contains("""{"url":"https://www.storefront.example/g/7","type":"URL_UPDATED"}""", batch);
        // Every row is flagged IsCommited after the batch.
        Assert.All(await program.Db.Queryable<GoogleIndex>().ToListAsync(), g => Assert.True(g.IsCommited));
    }

    [Fact]
    public async Task EmailReminder_MailsExpiredQuotesOncePerTwelveHours()
    {
        await program.Clear(typeof(BomMaster), typeof(BomDetail), typeof(AdminUser), typeof(MessageTemplate), typeof(Mailbox));
        var (first, second) = (Guid.NewGuid(), Guid.NewGuid());
        await program.Db.Insertable(new AdminUser { UserID = 7, UserName = "alice", NickName = "Alice" }).ExecuteCommandAsync();
        // The first BOM's company name contains &, < and > to test HTML escaping, and its SalerID
        // 7 matches the admin user. SalerID 9 matches no user.
        await program.Db.Insertable(new List<BomMaster>
        {
            new() { BMID = first, BomNo = "RFQ1", CompanyName = "A&B <Co>", SalerID = 7 }, new() { BMID = second, BomNo = "RFQ2", CompanyName = "C", SalerID = 9 },
        }).ExecuteCommandAsync();
        // The Line defaults give a line that qualifies for a reminder: last reminded 100 hours
        // ago, the default QuoteStatus, and Status 0.
        BomDetail Line(Guid bom, string partNo, int hoursAgo = 100, string quote = "过期", int status = 0) => new()
            { BDID = Guid.NewGuid(), BMID = bom, PartNo = partNo, MFG = "TI", InquireQty = 5, QuoteStatus = quote, Status = status, LastNoQuotationReminderTime = DateTime.Now.AddHours(-hoursAgo) };
        // LM358, NE555 and AD620 qualify. RECENT was reminded one hour ago, inside twelve hours;
        // DELETED has Status -1; QUOTED has the other QuoteStatus. Only the first three should be
        // mailed and stamped.
        await program.Db.Insertable(new List<BomDetail> { Line(first, "LM358"), Line(first, "NE555"), Line(second, "AD620"),
            Line(second, "RECENT", 1), Line(second, "DELETED", status: -1), Line(second, "QUOTED", quote: "已报价") }).ExecuteCommandAsync();
        await program.Db.Insertable(new Mailbox { Email = "support@mail.example", Password = "pw", Server = "127.0.0.1", Port = 2526 }).ExecuteCommandAsync();

        Assert.False(await JobTable.RunAsync(program.Services, "EmailReminder")); // no template 1014: the job says so
        // The rendered output expected below shows the #Item# block repeated once per BOM, with
        // the #Row# block inside it repeated once per line.
        await program.Db.Insertable(new MessageTemplate { TemplateCode = "1014", TemplateTitle = "Unquoted",
            TemplateContent = "<html>#Item#<h3>{{BomNo}} {{CompanyName}} {{Saler}}</h3>#Row#<p>{{PartNo}} {{InquireQty}}</p>#Row##Item#</html>" }).ExecuteCommandAsync();
        // The second run should send nothing, because the first run just stamped the three lines;
        // that is why exactly one mail file is expected.
        await program.Run("EmailReminder");
        await program.Run("EmailReminder");

        // The mail sink writes each message as a JSON file with from, to and data fields.
        var mail = JsonDocument.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(program.MailDir)))).RootElement;
        Assert.Equal(("support@mail.example", "info@mail.example"), (mail.GetProperty("from").GetString(), mail.GetProperty("to")[0].GetString()));
        var message = mail.GetProperty("data").GetString()!;
        Assert.Contains("Subject: Unquoted", message);
        // The headers end at the first empty line, so the HTML body is everything after it.
        var html = message[(message.IndexOf("\r\n\r\n") + 4)..].Replace("=\r\n", "").Trim(); // quoted-printable, no '=' in it
        Assert.Contains("<h3>RFQ1 A&amp;B &lt;Co&gt; Alice(alice)</h3><p>", html); // one part a BOM, its lines after it
        // With no user for SalerID 9, the Saler text is just the empty parentheses.
        Assert.Contains("<h3>RFQ2 C ()</h3><p>AD620 5</p>", html);
        // The regex collects the part numbers of rendered rows with quantity 5. Sorted, they must
        // be exactly the three qualifying lines.
        Assert.Equal(["AD620", "LM358", "NE555"], System.Text.RegularExpressions.Regex.Matches(html, @"<p>(\w+) 5</p>").Select(m => m.Groups[1].Value).Order());
        // The lines stamped within the last minute must be exactly the ones that were mailed.
        var reminded = (await program.Db.Queryable<BomDetail>().Where(b => b.LastNoQuotationReminderTime > DateTime.Now.AddMinutes(-1)).ToListAsync()).Select(b => b.PartNo);
        Assert.Equal(["AD620", "LM358", "NE555"], reminded.Order());
    }

    [Fact]
    public async Task CancelSalesOrder_CancelsOrdersUnpaidFor15Hours()
    {
        await program.Clear(typeof(SalesOrder));
        // The first order is unpaid (status 1) and 16 hours old, so it should be cancelled. The
        // unpaid order at 14 hours, and the 20-hour-old order with status 2, must stay as they
        // are.
        await program.Db.Insertable(new List<SalesOrder>
        {
            new() { OrderStatus = 1, CreateTime = DateTime.Now.AddHours(-16) }, new() { OrderStatus = 1, CreateTime = DateTime.Now.AddHours(-14) },
            new() { OrderStatus = 2, CreateTime = DateTime.Now.AddHours(-20) },
        }).ExecuteCommandAsync();

        await program.Run("CancelSalesOrder");

        // Ordering by ID follows insertion order, so the expected statuses are cancelled (0), then
        // unchanged 1 and 2.
        Assert.Equal([0, 1, 2], (await program.Db.Queryable<SalesOrder>().OrderBy(o => o.ID).ToListAsync()).Select(o => o.OrderStatus));
    }

    [Fact]
    public async Task ExceptionStatistic_CountsYesterdaysNoDataErrorsIntoOneRow()
    {
        await program.Clear(typeof(ExceptionLog), typeof(DataCenterErrorStatistic));
        var yesterday = DateTime.Today.AddDays(-1);
        ExceptionLog Log(string? message, DateTime time) => new() { Message = message, CreateTime = time };
        // Yesterday's window should count the space-padded message at 01:00 and the exact one at
        // 23:00. It should skip "other", the null message at midnight, and the one logged a minute
        // into today.
        await program.Db.Insertable(new List<ExceptionLog> { Log(" 接口未返回数据 ", yesterday.AddHours(1)), Log("接口未返回数据", yesterday.AddHours(23)),
            Log("other", yesterday.AddHours(2)), Log(null, yesterday), Log("接口未返回数据", DateTime.Today.AddMinutes(1)) }).ExecuteCommandAsync();

        await program.Run("ExceptionStatistic");
        // The second run finds one more matching log at yesterday's midnight, so the count becomes
        // 3, and the start of the day counts as inside the window.
        await program.Db.Insertable(Log("接口未返回数据", yesterday)).ExecuteCommandAsync();
        await program.Run("ExceptionStatistic");

        // A single row after two runs means the second run updated yesterday's row instead of
        // adding one; the UpdateTime check below supports that.
        var row = Assert.Single(await program.Db.Queryable<DataCenterErrorStatistic>().ToListAsync());
        Assert.Equal((yesterday, 3), (row.StatisticDate, row.ErrorCount));
        Assert.NotNull(row.UpdateTime);
    }
}
