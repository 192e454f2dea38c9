using System.ComponentModel;

namespace Valrelio.ScheduledTaskSystem.Model.Enum
{
    /// <summary>
    /// GetStatisticSetting compares these by int value with the stored StatisticPeriodType, so the
    /// numbers must stay as they are.
    /// </summary>
    public enum StatisticPeriodTypeEnum
    {
        [Description("周")] Week = 1,
        [Description("月")] Month = 2
    }

    /// <summary>
    /// CalcExchangeRate compares the names as strings with the currency codes in the rate data, and
    /// uses RMB as the pivot currency.
    /// </summary>
    public enum Currency { RMB, USD }

    /// <summary>
    /// Compared by int value with CustomPrice.PriceModel.
    /// </summary>
    public enum PriceModelEnum
    {
        /// <summary>公式</summary>
        Formula = 1,
        /// <summary>阶梯</summary>
        Grads = 2
    }

    public enum PriceModels { AddedPrice = 3 }

    public enum PromotionPlatform { Octopart, Oemstrade, Digipart }

    public enum SiteMapTypeEnum
    {
        ProductMainSiteMap = 1,
        Res02CompareProductSiteMap = 2,
        Res01CompareProductSiteMap = 3,
        ProductDescriptionSiteMap = 4
    }

    public enum LinkLocation { Footer, Stock, ListPage }

    public enum QuoteStatus { 过期 }

    public enum DailyNoStockProductState { CurCanRecommendImpSpecial = 1 }

    public enum TaskJobStatusEnum { Running = 1, Success = 2, Error = 3 }

    public enum DingtalkRobotGroupLocationEnum { RfqData = 1 }

    public enum ReferrerRecordTypeEnum { RfqOrder = 1 }

    public enum WebSiteEnum { Fenmelix = 1 }
}
