/*
 * Stores one inquiry-statistics snapshot as a flat row. Each column name is the summary group name
 * followed by the member name, e.g. RfqOrderStatistic.Online goes to RfqOrderStatisticOnline.
 */
using SqlSugar;

namespace Valrelio.ScheduledTaskSystem.Model.Entity.BELRIVEL_New
{
    /// <summary>
    /// 询盘统计，列名按 RfqStatisticSummaryDto 展平
    /// </summary>
    public class RfqStatistic
    {
        /// <summary>
        /// Id is the primary key but isn't marked identity, so the database doesn't generate it.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true)] public Guid Id { get; set; }
        /// <summary>
        /// StatisticPeriodType and StatisticDateRange tell which period the row covers.
        /// </summary>
        public int StatisticPeriodType { get; set; }
        public string StatisticDateRange { get; set; }
        public DateTime CreateTime { get; set; }
        public int RfqOrderStatisticOnline { get; set; }
        public int RfqOrderStatisticOffline { get; set; }
        /// <summary>
        /// Totals, derived counts and rates that the DTOs compute on read are plain columns here.
        /// They hold the values copied at write time and don't change if the counts are edited
        /// later.
        /// </summary>
        public int RfqOrderStatisticTotal { get; set; }
        public decimal RfqOrderStatisticOnlineRate { get; set; }
        public decimal RfqOrderStatisticOfflineRate { get; set; }
        public int NewCustomerRfqOrderStatisticOnline { get; set; }
        public int NewCustomerRfqOrderStatisticOffline { get; set; }
        public int NewCustomerRfqOrderStatisticTotal { get; set; }
        public decimal NewCustomerRfqOrderStatisticOnlineRate { get; set; }
        public decimal NewCustomerRfqOrderStatisticOfflineRate { get; set; }
        public int RfqInquiryStatisticTotal { get; set; }
        public int RfqInquiryStatisticValidInquiryCount { get; set; }
        public int RfqInquiryStatisticOutOfStockCount { get; set; }
        public int RfqInquiryStatisticCancelCount { get; set; }
        public int RfqInquiryStatisticOnlineTotal { get; set; }
        public int RfqInquiryStatisticOnlineOutOfStockCount { get; set; }
        /// <summary>
        /// Stored copy of the DTO's OutOfStockCount minus OnlineOutOfStockCount.
        /// </summary>
        public int RfqInquiryStatisticOfflineOutOfStockCount { get; set; }
        public int RfqInquiryStatisticPaymentSourceCount { get; set; }
        public int RfqInquiryStatisticPaymentSourceOutOfStockCount { get; set; }
        public decimal RfqInquiryStatisticOutOfStockRate { get; set; }
        public decimal RfqInquiryStatisticOnlineOutOfStockRate { get; set; }
        public decimal RfqInquiryStatisticOfflineOutOfStockRate { get; set; }
        public decimal RfqInquiryStatisticPaymentSourceOutOfStockRate { get; set; }
        public decimal RfqInquiryStatisticValidInquiryRate { get; set; }
        public decimal RfqInquiryStatisticCancelInquiryRate { get; set; }
    }
}
