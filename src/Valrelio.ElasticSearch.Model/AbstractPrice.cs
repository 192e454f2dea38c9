/*
 * Shared tiered-price shape: a product ID, a currency, a quantity and up to eight quantity/price
 * pairs. Every tier member is nullable, so unused tiers stay null.
 */
namespace Valrelio.ElasticSearch.Model
{
    /// <summary>
    /// 价格基类：最多8个阶梯价
    /// </summary>
    public abstract class AbstractPrice
    {
        public int ProductID { get; set; }
        public string Currency { get; set; }
        public int? MallQty { get; set; }
        /// <summary>
        /// Tier n pairs Qtyn with Pricen. Nothing forces a pair to be filled together or tiers to
        /// be filled in order, so readers check both values for null.
        /// </summary>
        public int? Qty1 { get; set; }
        public decimal? Price1 { get; set; }
        public int? Qty2 { get; set; }
        public decimal? Price2 { get; set; }
        public int? Qty3 { get; set; }
        public decimal? Price3 { get; set; }
        public int? Qty4 { get; set; }
        public decimal? Price4 { get; set; }
        public int? Qty5 { get; set; }
        public decimal? Price5 { get; set; }
        public int? Qty6 { get; set; }
        public decimal? Price6 { get; set; }
        public int? Qty7 { get; set; }
        public decimal? Price7 { get; set; }
        public int? Qty8 { get; set; }
        public decimal? Price8 { get; set; }
    }
}
