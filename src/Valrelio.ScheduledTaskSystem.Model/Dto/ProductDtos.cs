/*
 * Carries product pricing and listing data between jobs. It covers products with a discount and
 * tier list, pricing bases with exchange rates, formula steps, category and attribute lists, and
 * URL batches.
 */
namespace Valrelio.ScheduledTaskSystem.Model.Dto
{
    public class ProductDto
    {
        public int ProductID { get; set; }
        public string PartNo { get; set; }
        public string MFG { get; set; }
        public int MainCategoryID { get; set; }
        public string Currency { get; set; }
        /// <summary>
        /// 折扣（0-10，如 9 即九折）
        /// </summary>
        public decimal? Discount { get; set; }
        public int? MOQ { get; set; }
        public int? SPQ { get; set; }
        public decimal? OLowestPrice { get; set; }
        public decimal? LowestPrice { get; set; }
        public int? MaxQty { get; set; }
        /// <summary>
        /// GradsList and GradsJson are separate properties; filling one doesn't fill the other.
        /// </summary>
        public List<PriceGradsDto> GradsList { get; set; }
        public string GradsJson { get; set; }
    }

    public class PriceGradsDto
    {
        public int? Qty { get; set; }
        public decimal? Price { get; set; }
        /// <summary>
        /// 折扣前价格
        /// </summary>
        public decimal? OPrice { get; set; }
    }

    public class ProductPricingBasisDto
    {
        public decimal? BasePrice { get; set; }
        public int? BaseQty { get; set; }
        public string Currency { get; set; }
        /// <summary>
        /// Both rates are nullable: base currency to CNY, and base currency to the target Currency.
        /// </summary>
        public decimal? BaseToCNYExchangeRate { get; set; }
        public decimal? BaseToTargetExchangeRate { get; set; }
        public List<PriceGradsDto> GradsList { get; set; }
    }

    /// <summary>
    /// One quantity/rate step, the same pair shape as each of PriceFormula's eight Qty/Rate column
    /// pairs.
    /// </summary>
    public class PriceFormulaItemDto
    {
        public int? Qty { get; set; }
        public decimal? Rate { get; set; }
    }

    public class PopularCategoryListItemDto
    {
        public int MainCategoryID { get; set; }
        public string LinkUrl { get; set; }
        /// <summary>
        /// ProductList and UpdateTime have no defaults and stay null until set.
        /// </summary>
        public List<ProductDto> ProductList { get; set; }
        public DateTime? UpdateTime { get; set; }
    }

    public class MainCategoryListItemDto
    {
        public int CategoryID { get; set; }
        public string CategoryName { get; set; }
    }

    public class AttributeDto
    {
        public string AttributeName { get; set; }
        public List<AttributeValueDto> List { get; set; }
    }

    public class AttributeValueDto
    {
        public string Value { get; set; }
    }

    public class BingUrlDto
    {
        /// <summary>
        /// UrlList starts null, unlike the sitemap list classes, which start empty.
        /// </summary>
        public List<string> UrlList { get; set; }
    }
}
