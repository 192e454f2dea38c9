/*
 * Database entities for crawler lists, error counts, exception logs, inquiries and their items,
 * admin users, message templates, mailboxes, URL submission queues, sales orders, referral records
 * and statistic settings. Inquiry items carry their inquiry's BMID, and referral records refer to
 * an inquiry through its BomNo text.
 */
using SqlSugar;

namespace Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New
{
    public class CrawlerList
    {
        [SugarColumn(IsPrimaryKey = true)] public Guid ID { get; set; }
        /// <summary>
        /// 2：自动分析加入
        /// </summary>
        public int Type { get; set; }
        public string IP { get; set; }
        public string UserAgent { get; set; }
        public DateTime CreateTime { get; set; }
    }

    public class DataCenterErrorStatistic
    {
        /// <summary>
        /// Identity key; the database assigns ID on insert.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)] public int ID { get; set; }
        public DateTime StatisticDate { get; set; }
        public int ErrorCount { get; set; }
        /// <summary>
        /// UpdateTime can stay null, unlike the required CreateTime.
        /// </summary>
        public DateTime? UpdateTime { get; set; }
        public DateTime CreateTime { get; set; }
    }

    public class ExceptionLog
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)] public int ID { get; set; }
        public string Message { get; set; }
        public DateTime CreateTime { get; set; }
    }

    /// <summary>
    /// 询盘
    /// </summary>
    public class BomMaster
    {
        [SugarColumn(IsPrimaryKey = true)] public Guid BMID { get; set; }
        public string BomNo { get; set; }
        public DateTime BomDate { get; set; }
        public string CompanyName { get; set; }
        public string Country { get; set; }
        public string Contact { get; set; }
        public string Email { get; set; }
        public string Telephone { get; set; }
        public string Remark { get; set; }
        public int? SalerID { get; set; }
        /// <summary>
        /// Not a column: SqlSugar skips it on insert and query, so it stays null until code fills
        /// it, e.g. with BomDetail rows that share this BMID.
        /// </summary>
        [SugarColumn(IsIgnore = true)] public List<BomDetail> BomDetailList { get; set; }
    }

    /// <summary>
    /// 询盘明细（询价）
    /// </summary>
    public class BomDetail
    {
        [SugarColumn(IsPrimaryKey = true)] public Guid BDID { get; set; }
        /// <summary>
        /// Holds the BMID of its BomMaster, the only link between the two tables here.
        /// </summary>
        public Guid BMID { get; set; }
        /// <summary>
        /// -1：已删除
        /// </summary>
        public int Status { get; set; }
        public string QuoteStatus { get; set; }
        public DateTime LastNoQuotationReminderTime { get; set; }
        public string PartNo { get; set; }
        public string MFG { get; set; }
        public string Package { get; set; }
        public string DateCode { get; set; }
        public int InquireQty { get; set; }
        public decimal? TargetPrice { get; set; }
        /// <summary>
        /// Nullable, so an unknown stock state (null) is kept apart from false.
        /// </summary>
        public bool? NoStock { get; set; }
        public int? ProductID { get; set; }
    }

    public class AdminUser
    {
        [SugarColumn(IsPrimaryKey = true)] public int UserID { get; set; }
        public string UserName { get; set; }
        public string NickName { get; set; }
    }

    public class MessageTemplate
    {
        [SugarColumn(IsPrimaryKey = true)] public string TemplateCode { get; set; }
        public string TemplateTitle { get; set; }
        public string TemplateContent { get; set; }
    }

    public class Mailbox
    {
        /// <summary>
        /// These fields line up with MailHelper.SendEmail: Email as sender and login, plus
        /// Password, Server, Port and IsSSL.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true)] public string Email { get; set; }
        public string Password { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public bool IsSSL { get; set; }
    }

    public class BingSubmission
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)] public int ID { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// 0：未提交，1：已提交
        /// </summary>
        public int State { get; set; }
        public DateTime? UpdateTime { get; set; }
    }

    public class SalesOrder
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)] public int ID { get; set; }
        /// <summary>
        /// 1：未支付，0：已取消
        /// </summary>
        public int OrderStatus { get; set; }
        public DateTime CreateTime { get; set; }
    }

    public class GoogleIndex
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)] public int ID { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// A bool flag, unlike BingSubmission's int State.
        /// </summary>
        public bool IsCommited { get; set; }
    }

    public class ReferrerRecord
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)] public int ID { get; set; }
        public int Type { get; set; }
        public int WebSite { get; set; }
        /// <summary>
        /// 付费来源
        /// </summary>
        public bool IsPaymentSource { get; set; }
        /// <summary>
        /// 询盘时为询盘号 BomNo
        /// </summary>
        public string Remark { get; set; }
        public DateTime CreateTime { get; set; }
    }

    public class StatisticSetting
    {
        /// <summary>
        /// The period type is the key, so there is at most one row per StatisticPeriodType, each
        /// with its own out-of-stock threshold.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true)] public int StatisticPeriodType { get; set; }
        public decimal RfqOutOfStockRate { get; set; }
    }
}
