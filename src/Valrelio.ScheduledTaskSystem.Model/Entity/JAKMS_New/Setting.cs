/*
 * Database and cache entities for store settings, exchange rates, price formulas, custom prices,
 * products, promotion products and their prices, popular brands and categories, descriptions,
 * keywords and filters. CustomPrice reuses AbstractPrice's tiered-price shape, and TPrice rows
 * share their key with PromotionProduct.
 */
using SqlSugar;
using Valrelio.ElasticSearch.Model;
using Valrelio.ScheduledTaskSystem.Model.Enum;

namespace Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New
{
    /// <summary>
    /// 商城设置
    /// </summary>
    public class Setting
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)] public int ID { get; set; }
        /// <summary>
        /// Every setting is nullable, so callers need a fallback when a value isn't set.
        /// </summary>
        public bool? AutoAddCrawler { get; set; }
        public int? MaxVisitsPerIPDay { get; set; }
        /// <summary>
        /// 过滤的品牌ID，逗号分隔
        /// </summary>
        public string FilteredBrands { get; set; }
        public decimal? GrossMargin { get; set; }
    }

    /// <summary>
    /// 汇率（商城写入Redis）
    /// </summary>
    public class ExchangeRate
    {
        public string Currency { get; set; }
        public decimal? Rate { get; set; }
        public decimal? LastRate { get; set; }
        /// <summary>
        /// Rate 生效时间，之前使用 LastRate
        /// </summary>
        public DateTime? ExcuteTime { get; set; }
    }

    /// <summary>
    /// 价格公式（商城写入Redis）
    /// </summary>
    public class PriceFormula
    {
        public string SCOTag { get; set; }
        public decimal? SPValue { get; set; }
        public string ECOTag { get; set; }
        public decimal? EPValue { get; set; }
        /// <summary>
        /// Eight Qty/Rate steps, each shaped like PriceFormulaItemDto; unused steps are null.
        /// </summary>
        public int? Qty1 { get; set; }
        public decimal? Rate1 { get; set; }
        public int? Qty2 { get; set; }
        public decimal? Rate2 { get; set; }
        public int? Qty3 { get; set; }
        public decimal? Rate3 { get; set; }
        public int? Qty4 { get; set; }
        public decimal? Rate4 { get; set; }
        public int? Qty5 { get; set; }
        public decimal? Rate5 { get; set; }
        public int? Qty6 { get; set; }
        public decimal? Rate6 { get; set; }
        public int? Qty7 { get; set; }
        public decimal? Rate7 { get; set; }
        public int? Qty8 { get; set; }
        public decimal? Rate8 { get; set; }
    }

    /// <summary>
    /// 自定义价格，每个产品一条
    /// </summary>
    public class CustomPrice : AbstractPrice
    {
        /// <summary>
        /// new hides AbstractPrice.ProductID only to attach the primary-key attribute. The
        /// accessors forward to the base property, so code typed as AbstractPrice and code typed as
        /// CustomPrice read and write the same value.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true)] public new int ProductID { get => base.ProductID; set => base.ProductID = value; }
        public string PartNo { get; set; }
        public string MFG { get; set; }
        public int PriceModel { get; set; }
        /// <summary>
        /// BaseQty and BasePrice sit beside the eight inherited tiers and share their names with
        /// ProductPricingBasisDto's base fields.
        /// </summary>
        public int? BaseQty { get; set; }
        public decimal? BasePrice { get; set; }
        /// <summary>
        /// UpdateTime is what the one-day rule in
        /// ICustomPriceRepository.DisableCustomPriceOverLastDay is stated against.
        /// </summary>
        public DateTime? UpdateTime { get; set; }
        /// <summary>
        /// The enable flags are nullable, so null is a third state beside true and false.
        /// </summary>
        public bool? EnabledQty { get; set; }
        public bool? EnabledPrice { get; set; }
        public bool MarkNoStock { get; set; }
    }

    /// <summary>
    /// Has no key attribute. UrlUtil.GetUrl builds product links from its MFG, PartNo and
    /// ProductID.
    /// </summary>
    public class Product
    {
        public int ProductID { get; set; }
        public string PartNo { get; set; }
        public string MFG { get; set; }
    }

    public class PriceFilter
    {
        /// <summary>
        /// Holds only a product ID; IProductPriceRepository fetches these rows for a set of IDs.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true)] public int ProductID { get; set; }
    }

    /// <summary>
    /// 推广产品
    /// </summary>
    public class PromotionProduct
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)] public int ID { get; set; }
        /// <summary>
        /// ProductID is nullable, so a promotion row can carry a part number and brand with no
        /// product ID.
        /// </summary>
        public int? ProductID { get; set; }
        public string PartNo { get; set; }
        public string MFG { get; set; }
        public int MainCategoryID { get; set; }
    }

    /// <summary>
    /// 推广产品价格，ID 同 PromotionProduct.ID
    /// </summary>
    public class TPrice
    {
        /// <summary>
        /// ID isn't identity: set it to the matching PromotionProduct.ID before insert so the price
        /// row pairs with its product.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true)] public int ID { get; set; }
        public int? ProductID { get; set; }
        /// <summary>
        /// One Qty is shared by five nullable USD price columns.
        /// </summary>
        public int? Qty { get; set; }
        public decimal? PriceUSD1 { get; set; }
        public decimal? PriceUSD2 { get; set; }
        public decimal? PriceUSD3 { get; set; }
        public decimal? PriceUSD4 { get; set; }
        public decimal? PriceUSD5 { get; set; }
    }

    /// <summary>
    /// 热门品牌：推广产品只保留这些品牌
    /// </summary>
    public class PopularBrand
    {
        /// <summary>
        /// The brand name itself is the key, so each name appears once.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true)] public string Name { get; set; }
    }

    public class CustomProduct
    {
        [SugarColumn(IsPrimaryKey = true)] public int ProductID { get; set; }
        public string PartNo { get; set; }
        public string MFG { get; set; }
        public string PicUrl { get; set; }
        public int CategoryID { get; set; }
        /// <summary>
        /// IsHot and IsFeatured are nullable; ICustomProductRepository has bulk updates for both
        /// flags.
        /// </summary>
        public bool? IsHot { get; set; }
        public bool? IsFeatured { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime? UpdateTime { get; set; }
    }

    /// <summary>
    /// 自定义分类，CategoryID 为主分类
    /// </summary>
    public class CustomCategory
    {
        [SugarColumn(IsPrimaryKey = true)] public int CategoryID { get; set; }
        /// <summary>
        /// IsPopular isn't nullable, so every category is either popular or not.
        /// </summary>
        public bool IsPopular { get; set; }
        public DateTime? UpdateTime { get; set; }
    }

    public class IcsPotStocks
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)] public int ID { get; set; }
        public string PartNo { get; set; }
    }

    public class CategoryAttributeData
    {
        [SugarColumn(IsPrimaryKey = true)] public int CategoryID { get; set; }
        /// <summary>
        /// AttributeData is raw text; UpdateTime can be null.
        /// </summary>
        public string AttributeData { get; set; }
        public DateTime? UpdateTime { get; set; }
    }

    public class ProductDescription
    {
        [SugarColumn(IsPrimaryKey = true)] public int ProductID { get; set; }
        public string PartNo { get; set; }
        public string MFG { get; set; }
        public string Description { get; set; }
        public DateTime? CreateTime { get; set; }
    }

    public class ProductDescriptionKeyword
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)] public int ID { get; set; }
        public string Keyword { get; set; }
        /// <summary>
        /// Each keyword pairs with one RelatedUrl. ID is the key, so the same keyword can appear in
        /// more than one row.
        /// </summary>
        public string RelatedUrl { get; set; }
    }

    public class StockFilter
    {
        [SugarColumn(IsPrimaryKey = true)] public int ProductID { get; set; }
        public string PartNo { get; set; }
        public string MFG { get; set; }
        public string LinkUrl { get; set; }
        public DateTime CreateTime { get; set; }
    }

    /// <summary>
    /// 每日无库存型号
    /// </summary>
    public class DailyNoStockProduct
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)] public int ID { get; set; }
        public string PartNo { get; set; }
        /// <summary>
        /// Uses Manufacturer and ProductId where other entities use MFG and ProductID, so mapping
        /// code has to rename them.
        /// </summary>
        public string Manufacturer { get; set; }
        public DailyNoStockProductState State { get; set; }
        public int ProductId { get; set; }
        public DateTime CreateTime { get; set; }
    }
}
