/*
 * Models inquiry statistics: settings per period with an out-of-stock alert threshold, counts read
 * from result wrappers, and a markdown message envelope. It also holds a summary whose order and
 * inquiry groups compute totals and percentage rates on every read. Every rate goes through the
 * single Rate helper, so a zero base yields 0 and never throws.
 */
namespace Valrelio.ScheduledTaskSystem.Model.Dto
{
    public class StatisticSettingDto
    {
        /// <summary>
        /// StatisticPeriodType is the same value that keys StatisticSetting rows.
        /// </summary>
        public int StatisticPeriodType { get; set; }
        /// <summary>
        /// 无货询价占比警戒值（%）
        /// </summary>
        public decimal RfqOutOfStockRate { get; set; }
    }

    public class BaseResultModel<T>
    {
        public T Data { get; set; }
    }

    public class DataResultModel<T>
    {
        public T Records { get; set; }
    }

    public class BomModel
    {
        public int OnInquiryCount { get; set; }
        public int OtherInquiryCount { get; set; }
        public int NewCustomerMallInquiryCount { get; set; }
        public int NewCustomerOtherInquiryCount { get; set; }
    }

    public class BomItemModel
    {
        public int ValidInquiryItemCount { get; set; }
        public int NoStockInquiryCount { get; set; }
        public int CancelInquiryItemCount { get; set; }
        public int InquiryItemCount { get; set; }
    }

    /// <summary>
    /// The lowercase property names are serialized as written (msgtype, markdown). The new()
    /// constraint lets markdown start as an empty T rather than null.
    /// </summary>
    public class DingtalkMessageDto<T> where T : new()
    {
        public string msgtype { get; set; } = "markdown";
        public T markdown { get; set; } = new();
    }

    public class DingtalkMarkdownDto
    {
        public string title { get; set; }
        public string text { get; set; }
    }

    /// <summary>
    /// All three groups start non-null. Rate multiplies by 100M first, so the math stays decimal: 1
    /// of 3 gives 33.33…, not the 0 that integer division would give.
    /// </summary>
    public class RfqStatisticSummaryDto
    {
        /// <summary>询盘数</summary>
        public RfqOrderStatisticDto RfqOrderStatistic { get; set; } = new();
        /// <summary>新客户询盘数</summary>
        public RfqOrderStatisticDto NewCustomerRfqOrderStatistic { get; set; } = new();
        /// <summary>询价数</summary>
        public RfqInquiryStatisticDto RfqInquiryStatistic { get; set; } = new();

        /// <summary>占比（%），基数为0时为0</summary>
        internal static decimal Rate(int count, int total) => total == 0 ? 0 : count * 100M / total;
    }

    public class RfqOrderStatisticDto
    {
        public int Online { get; set; }
        public int Offline { get; set; }
        /// <summary>
        /// Total is computed, so OnlineRate and OfflineRate add up to 100 whenever Total &gt; 0;
        /// e.g. 3 online and 1 offline give 75 and 25.
        /// </summary>
        public int Total => Online + Offline;
        public decimal OnlineRate => RfqStatisticSummaryDto.Rate(Online, Total);
        public decimal OfflineRate => RfqStatisticSummaryDto.Rate(Offline, Total);
    }

    public class RfqInquiryStatisticDto
    {
        public int Total { get; set; }
        public int ValidInquiryCount { get; set; }
        public int OutOfStockCount { get; set; }
        public int CancelCount { get; set; }
        /// <summary>线上询价数</summary>
        public int OnlineTotal { get; set; }
        public int OnlineOutOfStockCount { get; set; }
        /// <summary>
        /// Derived on read: OutOfStockCount 10 with 4 online gives 6. Nothing clamps it if the
        /// online count is the larger one.
        /// </summary>
        public int OfflineOutOfStockCount => OutOfStockCount - OnlineOutOfStockCount;
        /// <summary>线上付费来源询价数</summary>
        public int PaymentSourceCount { get; set; }
        public int PaymentSourceOutOfStockCount { get; set; }
        public decimal OutOfStockRate => RfqStatisticSummaryDto.Rate(OutOfStockCount, Total);
        public decimal OnlineOutOfStockRate => RfqStatisticSummaryDto.Rate(OnlineOutOfStockCount, OnlineTotal);
        /// <summary>
        /// The offline base is Total minus OnlineTotal: Total 20, OnlineTotal 12 and 6 offline out
        /// of stock give 6 × 100 / 8 = 75.
        /// </summary>
        public decimal OfflineOutOfStockRate => RfqStatisticSummaryDto.Rate(OfflineOutOfStockCount, Total - OnlineTotal);
        public decimal PaymentSourceOutOfStockRate => RfqStatisticSummaryDto.Rate(PaymentSourceOutOfStockCount, PaymentSourceCount);
        public decimal ValidInquiryRate => RfqStatisticSummaryDto.Rate(ValidInquiryCount, Total);
        public decimal CancelInquiryRate => RfqStatisticSummaryDto.Rate(CancelCount, Total);
    }
}
