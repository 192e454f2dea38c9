/*
 * Covers the daily RFQ statistic and the weekly and monthly Dingtalk reports. Seed writes ERP
 * census figures to the data file and inserts BOMs, lines, referrers and out-of-stock thresholds,
 * placing one of each outside the period. The tests then check the stored RfqStatistic row's
 * counts and rates and the markdown text posted to Dingtalk. The month test also expects a false
 * result when no robot is configured and when an ERP record lacks its Date.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Valrelio.ScheduledTaskSystem.Model.Config;
using Valrelio.ScheduledTaskSystem.Model.Entity.BELRIVEL_New;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;

namespace Valrelio.ScheduledTaskSystem.Tests;

[Collection("program")]
public class StatisticJobTests(ProgramFixture program)
{
    [Fact]
    public async Task GenerateStatisticalDataDaily_AddsOneRow()
    {
        await program.Clear(typeof(RfqStatistic));
        await program.Run("GenerateStatisticalDataDaily");
        // Exactly one row is expected, created within the last minute.
        Assert.True(Assert.Single(await program.Db.Queryable<RfqStatistic>().ToListAsync()).CreateTime > DateTime.Now.AddMinutes(-1));
    }

    /// <summary>ERP census figures, RFQ lines and referrers inside [start, end), and one of each outside it.</summary>
    private async Task Seed(DateTime start, DateTime end)
    {
        await program.Clear(typeof(RfqStatistic), typeof(BomMaster), typeof(BomDetail), typeof(ReferrerRecord), typeof(StatisticSetting));
        // Removing the cached key makes the job read the thresholds inserted below.
        await program.Redis.KeyDeleteAsync("StatisticSetting");
        string At(DateTime day) => day.ToString("yyyy-MM-dd HH:mm:ss");
        // The bom figures inside the period give 30 + 10 = 40 online and 10 + 10 = 20 offline, 60
        // in total, with 40 / 60 = 66.666667 %. New customers give 6 online and 2 offline, 2 / 8 =
        // 25 %. The entries at end fall outside the period.
        program.WriteData(new { erp = new {
            bom = new[] { (start, 30), (start.AddDays(1), 10), (end, 99) }.Select(b => new { Date = At(b.Item1), OnInquiryCount = b.Item2, OtherInquiryCount = 10,
                NewCustomerMallInquiryCount = 3, NewCustomerOtherInquiryCount = 1 }),
            bomItem = new[] { start.AddDays(1), end }.Select(d => new { Date = At(d), ValidInquiryItemCount = 80, NoStockInquiryCount = 20, CancelInquiryItemCount = 5, InquiryItemCount = 100 }) } });
        // PAID is an hour after start, OTHER an hour before end, and OUT exactly at end, which the
        // half-open period excludes.
        var (paid, other, outside) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        await program.Db.Insertable(new List<BomMaster> { new() { BMID = paid, BomNo = "PAID", BomDate = start.AddHours(1) },
            new() { BMID = other, BomNo = "OTHER", BomDate = end.AddHours(-1) }, new() { BMID = outside, BomNo = "OUT", BomDate = end } }).ExecuteCommandAsync();
        // The four in-period lines give 3 out of stock (75 %). Offline out-of-stock is 20 − 3 = 17
        // of 96, 17.708333 %. PAID's two lines give a payment-source count of 2, with 1 out of
        // stock (50 %).
        await program.Db.Insertable(new[] { (paid, true), (paid, false), (other, true), (other, true), (outside, true) }
            .Select(d => new BomDetail { BDID = Guid.NewGuid(), BMID = d.Item1, NoStock = d.Item2 }).ToList()).ExecuteCommandAsync();
        // The Remark values equal the BOM numbers; only PAID's record is marked as a payment
        // source.
        await program.Db.Insertable(new List<ReferrerRecord> { new() { Type = 1, WebSite = 1, IsPaymentSource = true, Remark = "PAID", CreateTime = start.AddHours(1) },
            new() { Type = 1, WebSite = 1, Remark = "OTHER", CreateTime = start.AddHours(1) } }).ExecuteCommandAsync();
        // Period type 1 (week) has a 10 % threshold and type 2 (month) has 60 %.
        await program.Db.Insertable(new List<StatisticSetting> { new() { StatisticPeriodType = 1, RfqOutOfStockRate = 10 }, new() { StatisticPeriodType = 2, RfqOutOfStockRate = 60 } }).ExecuteCommandAsync();
    }

    private string LastMessage() => program.Calls("dingtalk").Last().GetProperty("body").GetProperty("markdown").GetProperty("text").GetString()!;

    [Fact]
    public async Task PushStatisticDataToDingtalk_Week_StoresAndReportsLastWeek()
    {
        // Counting Sunday as 7 makes weeks start on Monday, and subtracting dayOfWeek + 6 lands on
        // the previous week's Monday. For example, on a Wednesday (3) that is nine days back.
        var dayOfWeek = DateTime.Today.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)DateTime.Today.DayOfWeek;
        var start = DateTime.Today.AddDays(-(dayOfWeek + 6));
        await Seed(start, start.AddDays(7));

        await program.Run("PushStatisticDataToDingtalk.Week");
        // Running twice must still leave one stored row, while each run posts its own message.
        await program.Run("PushStatisticDataToDingtalk.Week");

        var row = Assert.Single(await program.Db.Queryable<RfqStatistic>().ToListAsync());
        Assert.Equal((1, $"{start:yyyy-MM-dd}~{start.AddDays(6):yyyy-MM-dd}"), (row.StatisticPeriodType, row.StatisticDateRange));
        Assert.Equal((40, 20, 60, 66.666667M), (row.RfqOrderStatisticOnline, row.RfqOrderStatisticOffline, row.RfqOrderStatisticTotal, row.RfqOrderStatisticOnlineRate));
        Assert.Equal((6, 2, 8, 25M), (row.NewCustomerRfqOrderStatisticOnline, row.NewCustomerRfqOrderStatisticOffline,
            row.NewCustomerRfqOrderStatisticTotal, row.NewCustomerRfqOrderStatisticOfflineRate));
        Assert.Equal((100, 4, 3, 17, 2, 1), (row.RfqInquiryStatisticTotal, row.RfqInquiryStatisticOnlineTotal, row.RfqInquiryStatisticOnlineOutOfStockCount,
            row.RfqInquiryStatisticOfflineOutOfStockCount, row.RfqInquiryStatisticPaymentSourceCount, row.RfqInquiryStatisticPaymentSourceOutOfStockCount));
        Assert.Equal((20M, 75M, 17.708333M, 50M, 80M, 5M), (row.RfqInquiryStatisticOutOfStockRate, row.RfqInquiryStatisticOnlineOutOfStockRate,
            row.RfqInquiryStatisticOfflineOutOfStockRate, row.RfqInquiryStatisticPaymentSourceOutOfStockRate, row.RfqInquiryStatisticValidInquiryRate, row.RfqInquiryStatisticCancelInquiryRate));
        var message = LastMessage();
        Assert.Contains("## 商城询盘周统计", message);
        Assert.Contains($"**日期：** {start:yyyy年MM月dd日}~{start.AddDays(6):yyyy年MM月dd日}", message);
        Assert.Contains("**询盘总数：60**", message);
        Assert.Contains("<font color='red'>无货询价：20", message); // 20 % is over the week's 10 %
        // 80 valid lines out of 100 are shown with one decimal place.
        Assert.Contains("- 有效询价：80&nbsp;&nbsp;&nbsp; 占比 80.0%", message);
        Assert.Equal(2, program.Calls("dingtalk").Count);
    }

    [Fact]
    public async Task PushStatisticDataToDingtalk_Month_ReportsLastMonth_AndNeedsItsRobot()
    {
        // The period starts on the first day of the previous month.
        var start = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        await Seed(start, start.AddMonths(1));

        await program.Run("PushStatisticDataToDingtalk.Month");

        // The range ends on the day before the current month's first day.
        Assert.Equal($"{start:yyyy-MM-dd}~{start.AddMonths(1).AddDays(-1):yyyy-MM-dd}", Assert.Single(await program.Db.Queryable<RfqStatistic>().ToListAsync()).StatisticDateRange);
        Assert.Contains($"## 商城询盘{start.Month}月统计", LastMessage());
        Assert.Contains("<font color=''>无货询价：20", LastMessage()); // not over the month's 60 %
        // Online out-of-stock is 75 %, which is above the month's 60 %.
        Assert.Contains("<font color='red'>线上无货：3", LastMessage());

        // The options list is shared, so it is emptied in place and restored in finally to keep
        // its robots for other tests.
        var robots = program.Services.GetRequiredService<IOptions<List<DingtalkRobot>>>().Value;
        var configured = robots.ToList();
        robots.Clear();
        try { Assert.False(await JobTable.RunAsync(program.Services, "PushStatisticDataToDingtalk.Month")); }
        finally { robots.AddRange(configured); }
        foreach (var census in new[] { "bom", "bomItem" }) // a record with no Date: the ERP answers 400
        {
            // Each census in turn gets a single record with no fields.
            program.WriteData(new { erp = new Dictionary<string, object[]> { [census] = [new { }] } });
            Assert.False(await JobTable.RunAsync(program.Services, "PushStatisticDataToDingtalk.Month"));
        }
        // Only the first successful month run posted a message; the failing runs posted nothing.
        Assert.Single(program.Calls("dingtalk"));
    }
}
