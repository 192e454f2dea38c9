/*
 * Builds inquiry statistics for a week or a month and pushes them as a markdown message to a
 * DingTalk robot; a separate daily job stores a bare statistic record. The weekly/monthly path
 * first works out a date window. It then pulls inquiry and line-item totals from two ERP API
 * endpoints and adds online out-of-stock counts from the local order repository and payment-source
 * referrer records. The summary DTO is mapped to an entity and saved once per date-range label.
 * Finally a message is formatted whose out-of-stock lines turn red above a threshold from the
 * statistic setting. Every failure is logged and rethrown.
 */
using Common;
using Common.Extension;
using Valrelio.ScheduledTaskSystem.Model.Config;
using Valrelio.ScheduledTaskSystem.Model.Dto;
using Valrelio.ScheduledTaskSystem.Model.Entity.BELRIVEL_New;
using Valrelio.ScheduledTaskSystem.Model.Enum;
using Valrelio.ScheduledTaskSystem.Repository.IRepository;
using Valrelio.ScheduledTaskSystem.Service.IService;
using Mapster;
using MapsterMapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ServiceStack;
using System.Data;
using System.Text;

namespace Valrelio.ScheduledTaskSystem.Service.Service;

public class RfqStatisticService : IRfqStatisticService
{
    private readonly ILogger<RfqStatisticService> _logger;
    private readonly IRfqOrderRepository _rfqOrderRepository;
    private readonly IStatisticRepository _statisticRepository;
    /// <summary>
    /// Robot configurations bound from options; the push picks the first one whose group location
    /// is the RFQ data group.
    /// </summary>
    private readonly List<DingtalkRobot> _dingtalkRobotList;
    private readonly IMapper _mapper;
    private readonly ICommonService _commonService;
    private readonly IReferrerRecordRepository _referrerRecordRepository;
    /// <summary>
    /// Base address read from the "LarkErpApi" configuration key; endpoint paths are appended to it
    /// with no separator, so the configured value must end with a slash.
    /// </summary>
    private readonly string _larkErpApiUrl;
    public RfqStatisticService(ILogger<RfqStatisticService> logger, IRfqOrderRepository rfqOrderRepository,
        IOptions<List<DingtalkRobot>> dingtalkRobotOptions, IMapper mapper, IStatisticRepository statisticRepository,
        ICommonService commonService, IReferrerRecordRepository referrerRecordRepository, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _logger = logger;
        _rfqOrderRepository = rfqOrderRepository;
        _dingtalkRobotList = dingtalkRobotOptions.Value;
        _mapper = mapper;
        _statisticRepository = statisticRepository;
        _commonService = commonService;
        _referrerRecordRepository = referrerRecordRepository;
        _larkErpApiUrl = configuration["LarkErpApi"];
    }

    /// <summary>
    /// Runs over the window from yesterday at midnight up to today at midnight, then stores a
    /// statistic row carrying only a new Id and the creation time.
    /// </summary>
    public async Task GenerateStatisticalDataDaily()
    {
        try
        {
            var currentDateTime = DateTime.Now;
            var bomDetailList = (await _rfqOrderRepository.GetRfqOrderWithDetailListInRangeOfDate(currentDateTime.AddDays(-1).Date, currentDateTime.Date))
                .SelectMany(r => r.BomDetailList).ToList();

            var rfqStatistic = new RfqStatistic
            {
                Id = Guid.NewGuid(),
                CreateTime = currentDateTime
            };

            await _statisticRepository.AddRfqStatistic(rfqStatistic);
        }
        catch (Exception e)
        {
            // Logs and rethrows so the caller still sees the job fail.
            _logger.LogError(e, e.Message);
            throw;
        }
    }

    /// <summary>
    /// Produces one report for the period ending at the most recent Monday (weekly) or the 1st of
    /// the current month (monthly); the end time is exclusive.
    /// </summary>
    public async Task PushStatisticDataToDingtalk(StatisticPeriodTypeEnum statisticPeriodType)
    {
        try
        {
            var dingtalkRobot = _dingtalkRobotList.FirstOrDefault(d => d.GroupLocation == DingtalkRobotGroupLocationEnum.RfqData);
            // Without a matching robot there is nowhere to push, so the method stops before any
            // HTTP call or database write.
            if (dingtalkRobot == null)
            {
                throw new Exception("钉钉机器人配置未填写！");
            }

            //获取统计时间范围
            var currentDateTime = DateTime.Now;
            // For monthly runs this is the day of the month; for weekly runs it is the weekday
            // with Sunday moved from 0 to 7, making Monday the first day of the week.
            var curDayOfWeek = statisticPeriodType == StatisticPeriodTypeEnum.Month ? currentDateTime.Day : currentDateTime.DayOfWeek == DayOfWeek.Sunday ? 7 : currentDateTime.DayOfWeek.ToInt();
            DateTime addTime, statisticStartTime;
            if (statisticPeriodType == StatisticPeriodTypeEnum.Month)
            {
                // January rolls back to December of the previous year.
                var lastMonthYear = currentDateTime.Month == 1 ? currentDateTime.Year - 1 : currentDateTime.Year;
                var lastMonth = currentDateTime.Month == 1 ? 12 : currentDateTime.Month - 1;
                addTime = new DateTime(lastMonthYear, lastMonth, 1);
                statisticStartTime = addTime.Date;
            }
            else
            {
                // Weekly start: on a Wednesday (day 3) this goes back 3 + 6 = 9 days, to the
                // Monday of the previous week.
                addTime = currentDateTime.AddDays(-(curDayOfWeek + 6));
                statisticStartTime = addTime.Date;
            }
            // Shared end calculation: going back (day − 1) days lands on this week's Monday, or on
            // the 1st of this month for monthly runs. On a Wednesday that is 2 days back; on the
            // 15th it is 14 days back, giving a window from the 1st of last month to the 1st of
            // this one.
            addTime = currentDateTime.AddDays(1 - curDayOfWeek);
            var statisticEndTime = addTime.Date;

            var bomUrl = $"{_larkErpApiUrl}merchant/census/customerCensus/getbomstatistic";
            var backOrdersUrl = $"{_larkErpApiUrl}merchant/census/customerCensus/getbomitemstatistic";

            // Both ERP requests use the same window and ask for page 1 with up to 31 records; only
            // the records on that page are summed below.
            bomUrl += $"?query.pageIndex=1&query.pageSize=31&query.startTime={statisticStartTime}&query.endTime={statisticEndTime}";
            backOrdersUrl += $"?query.pageIndex=1&query.pageSize=31&query.startTime={statisticStartTime}&query.endTime={statisticEndTime}";

            var rfqStatisticSummaryDto = new RfqStatisticSummaryDto();

            // One client is used for both GET requests and the final POST, and is disposed when
            // the method returns.
            using var client = new HttpClient();
            //获取询盘数统计数据
            using var bomResponse = await client.GetAsync(bomUrl);
            // A non-success status aborts the whole push, so nothing is saved or sent.
            if (bomResponse.IsSuccessStatusCode)
            {
                var bomResultContent = await bomResponse.Content.ReadAsStringAsync();
                var bomResult = bomResultContent.ToEntity<BaseResultModel<DataResultModel<List<BomModel>>>>();

                // Sums per-record counts into online and offline totals, for all customers and for
                // new customers.
                rfqStatisticSummaryDto.RfqOrderStatistic.Online = bomResult.Data.Records.Sum(r => r.OnInquiryCount);
                rfqStatisticSummaryDto.RfqOrderStatistic.Offline = bomResult.Data.Records.Sum(r => r.OtherInquiryCount);
                rfqStatisticSummaryDto.NewCustomerRfqOrderStatistic.Online = bomResult.Data.Records.Sum(r => r.NewCustomerMallInquiryCount);
                rfqStatisticSummaryDto.NewCustomerRfqOrderStatistic.Offline = bomResult.Data.Records.Sum(r => r.NewCustomerOtherInquiryCount);
            }
            else
            {
                throw new Exception($"获取询盘数统计数据失败：{bomResponse.StatusCode}");
            }

            //获取询报价数量统计数据
            using var backOrdersResponse = await client.GetAsync(backOrdersUrl);
            if (backOrdersResponse.IsSuccessStatusCode)
            {
                var backOrdersResultContent = await backOrdersResponse.Content.ReadAsStringAsync();
                var backOrdersResult = backOrdersResultContent.ToEntity<BaseResultModel<DataResultModel<List<BomItemModel>>>>();

                // Line-item counts drive the inquiry section of the message and the rates derived
                // from them in the DTO.
                rfqStatisticSummaryDto.RfqInquiryStatistic.ValidInquiryCount = backOrdersResult.Data.Records.Sum(r => r.ValidInquiryItemCount);
                rfqStatisticSummaryDto.RfqInquiryStatistic.OutOfStockCount = backOrdersResult.Data.Records.Sum(r => r.NoStockInquiryCount);
                rfqStatisticSummaryDto.RfqInquiryStatistic.CancelCount = backOrdersResult.Data.Records.Sum(r => r.CancelInquiryItemCount);
                rfqStatisticSummaryDto.RfqInquiryStatistic.Total = backOrdersResult.Data.Records.Sum(r => r.InquiryItemCount);
            }
            else
            {
                throw new Exception($"获取询报价数量统计数据失败：{backOrdersResponse.StatusCode}");
            }

            //获取线上询盘无货数量统计数据
            var paymentSourceReferrerList = await _referrerRecordRepository.PaymentSourceReferrerListInDateRange(ReferrerRecordTypeEnum.RfqOrder, statisticStartTime, statisticEndTime, WebSiteEnum.Fenmelix);
            // Online figures come from the local database over the same window rather than from
            // the ERP API.
            var rfqOrderList = await _rfqOrderRepository.GetRfqOrderWithDetailListInRangeOfDate(statisticStartTime, statisticEndTime);
            // With no orders in the window, the online and payment-source counts keep their
            // default values.
            if (!rfqOrderList.IsNullOrEmpty())
            {
                var bomDetailList = rfqOrderList.SelectMany(r => r.BomDetailList).ToList();
                rfqStatisticSummaryDto.RfqInquiryStatistic.OnlineTotal = bomDetailList.Count;
                // A detail with a null NoStock counts as in stock.
                rfqStatisticSummaryDto.RfqInquiryStatistic.OnlineOutOfStockCount = bomDetailList.Count(r => r.NoStock.GetValueOrDefault());

                if (!paymentSourceReferrerList.IsNullOrEmpty())
                {
                    // A referrer record's Remark is matched against an order's BomNo, so
                    // payment-source orders are those whose number appears in a Remark; Distinct
                    // removes repeated numbers.
                    var paymentSourceRfqNoList = paymentSourceReferrerList.Select(p => p.Remark).Distinct().ToList();
                    var paymentSourceBomDetailList = rfqOrderList.Where(r => paymentSourceRfqNoList.Contains(r.BomNo)).ToList()
                        .SelectMany(p => p.BomDetailList).ToList();
                    rfqStatisticSummaryDto.RfqInquiryStatistic.PaymentSourceCount = paymentSourceBomDetailList.Count;
                    rfqStatisticSummaryDto.RfqInquiryStatistic.PaymentSourceOutOfStockCount = paymentSourceBomDetailList.Count(p => p.NoStock.GetValueOrDefault());
                }
            }

            //映射到实体
            var rfqStatistic = _mapper.Map<RfqStatistic>(rfqStatisticSummaryDto);
            rfqStatistic.Id = Guid.NewGuid();
            rfqStatistic.StatisticPeriodType = statisticPeriodType.ToInt();
            // The label subtracts one second from the exclusive end so it shows the last day
            // included, e.g. a window ending at the 1st of a month is labelled up to the last day
            // of the previous month.
            rfqStatistic.StatisticDateRange = $"{statisticStartTime:yyyy-MM-dd}~{statisticEndTime.AddSeconds(-1):yyyy-MM-dd}";
            rfqStatistic.CreateTime = DateTime.Now;

            //判断数据是否已存在
            var rfqStatisticDb = await _statisticRepository.GetRfqStatistic(r => r.StatisticDateRange == rfqStatistic.StatisticDateRange);
            // Existing rows are matched only by the range label and are left unchanged; the
            // message is still pushed on a re-run.
            if (rfqStatisticDb == null)
            {
                //保存统计数据
                await _statisticRepository.AddRfqStatistic(rfqStatistic);
            }

            //获取评估标准
            var statisticSetting = await _commonService.GetStatisticSetting(statisticPeriodType);

            //推送钉钉消息
            StringBuilder stringBuilder = new StringBuilder();
            // Monthly headings show the month number of the start date; weekly headings use the
            // enum's description.
            stringBuilder.Append($"## 商城询盘{(statisticPeriodType == StatisticPeriodTypeEnum.Month ? statisticStartTime.Month + "月" : statisticPeriodType.Description())}统计  \n");
            if (statisticPeriodType == StatisticPeriodTypeEnum.Week)
            {
                // Only weekly reports print the explicit date span, using the same one-second
                // trick for the end day.
                stringBuilder.Append($"**日期：** {statisticStartTime:yyyy年MM月dd日}~{statisticEndTime.AddSeconds(-1):yyyy年MM月dd日}  \n");
            }

            stringBuilder.Append($"**询盘总数：{rfqStatisticSummaryDto.RfqOrderStatistic.Total}**   \n");
            var online = rfqStatisticSummaryDto.RfqOrderStatistic.Online;
            // PadRight(5) plus replacing spaces with &nbsp; keeps the padding after markdown
            // rendering, so the percentage columns line up for counts of up to five digits.
            stringBuilder.Append($"- 线上询盘：{online.ToString().PadRight(5).Replace(" ", "&nbsp;")}  占比 {rfqStatisticSummaryDto.RfqOrderStatistic.OnlineRate:F1}%  \n");
            stringBuilder.Append($"- 线下询盘：<span width='20px'>{rfqStatisticSummaryDto.RfqOrderStatistic.Offline.ToString().PadRight(5).Replace(" ", "&nbsp;")}</span>  占比 {rfqStatisticSummaryDto.RfqOrderStatistic.OfflineRate:F1}%  \n");

            // Inserts a blank spacer line between sections of the message.
            stringBuilder.Append($"\n &nbsp;");

            stringBuilder.Append($"**新客户询盘：{rfqStatisticSummaryDto.NewCustomerRfqOrderStatistic.Total}**   \n");
            stringBuilder.Append($"- 线上询盘：{rfqStatisticSummaryDto.NewCustomerRfqOrderStatistic.Online.ToString().PadRight(5).Replace(" ", "&nbsp;")}  占比 {rfqStatisticSummaryDto.NewCustomerRfqOrderStatistic.OnlineRate:F1}%  \n");
            stringBuilder.Append($"- 线下询盘：{rfqStatisticSummaryDto.NewCustomerRfqOrderStatistic.Offline.ToString().PadRight(5).Replace(" ", "&nbsp;")}  占比 {rfqStatisticSummaryDto.NewCustomerRfqOrderStatistic.OfflineRate:F1}%  \n");

            stringBuilder.Append($"\n &nbsp;");

            stringBuilder.Append($"**询价：{rfqStatisticSummaryDto.RfqInquiryStatistic.Total}**   \n");
            var noStockCount = rfqStatisticSummaryDto.RfqInquiryStatistic.OutOfStockCount;
            // Each out-of-stock line is wrapped in red only when its rate is above the single
            // RfqOutOfStockRate threshold; otherwise the color attribute is left empty.
            stringBuilder.Append($"- <font color='{(rfqStatisticSummaryDto.RfqInquiryStatistic.OutOfStockRate > statisticSetting.RfqOutOfStockRate ? "red" : "")}'>无货询价：{noStockCount.ToString().PadRight(5).Replace(" ", "&nbsp;")}" +
                                 $" 占比 {rfqStatisticSummaryDto.RfqInquiryStatistic.OutOfStockRate:F1}% </font>  \n");
            stringBuilder.Append($"- <font color='{(rfqStatisticSummaryDto.RfqInquiryStatistic.OnlineOutOfStockRate > statisticSetting.RfqOutOfStockRate ? "red" : "")}'>线上无货：{rfqStatisticSummaryDto.RfqInquiryStatistic.OnlineOutOfStockCount.ToString().PadRight(5).Replace(" ", "&nbsp;")}" +
                                 $" 占比 {rfqStatisticSummaryDto.RfqInquiryStatistic.OnlineOutOfStockRate:F1}% </font>\n");
            stringBuilder.Append($"- <font color='{(rfqStatisticSummaryDto.RfqInquiryStatistic.OfflineOutOfStockRate > statisticSetting.RfqOutOfStockRate ? "red" : "")}'>线下无货：{rfqStatisticSummaryDto.RfqInquiryStatistic.OfflineOutOfStockCount.ToString().PadRight(5).Replace(" ", "&nbsp;")}" +
                                 $" 占比 {rfqStatisticSummaryDto.RfqInquiryStatistic.OfflineOutOfStockRate:F1}% </font>\n");
            // The paid-source line shows only a rate, with no count.
            stringBuilder.Append($"- <font color='{(rfqStatisticSummaryDto.RfqInquiryStatistic.PaymentSourceOutOfStockRate > statisticSetting.RfqOutOfStockRate ? "red" : "")}'>线上付费无货率： {rfqStatisticSummaryDto.RfqInquiryStatistic.PaymentSourceOutOfStockRate:F1}%" +
                                 $" </font>  \n");
            stringBuilder.Append($"- 有效询价：{rfqStatisticSummaryDto.RfqInquiryStatistic.ValidInquiryCount.ToString().PadRight(5).Replace(" ", "&nbsp;")} 占比 {rfqStatisticSummaryDto.RfqInquiryStatistic.ValidInquiryRate:F1}% \n");
            stringBuilder.Append($"- 作废询价：{rfqStatisticSummaryDto.RfqInquiryStatistic.CancelCount.ToString().PadRight(5).Replace(" ", "&nbsp;")} 占比 {rfqStatisticSummaryDto.RfqInquiryStatistic.CancelInquiryRate:F1}%   \n");

            stringBuilder.Append($"\n &nbsp;");


            // The nested initializer sets title and text on the markdown object the DTO already
            // holds, so that member must be created by the DTO's constructor.
            var httpContent = new StringContent(new DingtalkMessageDto<DingtalkMarkdownDto>()
            {
                markdown =
                {
                    title = $"商城询盘{statisticPeriodType.Description()}统计",
                    text = stringBuilder.ToString()
                }
            }.ToJson(), Encoding.UTF8, "application/json");
            // Sends the JSON markdown payload to the robot's webhook address.
            await client.PostAsync(dingtalkRobot.WebHookUrl, httpContent);
        }
        catch (Exception e)
        {
            // Same log-and-rethrow as the daily job, so the scheduler records the failure.
            _logger.LogError(e, e.Message);
            throw;
        }



    }


}
