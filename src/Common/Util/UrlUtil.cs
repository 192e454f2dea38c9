/*
 * Builds site-relative links for products and categories. Names are turned into path segments and
 * the numeric ID goes last before .html. The category overload ignores location.
 */
using Valrelio.ScheduledTaskSystem.Model.Dto;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;
using Valrelio.ScheduledTaskSystem.Model.Enum;

namespace Common.Util
{
    /// <summary>
    /// 站内相对链接
    /// </summary>
    public static class UrlUtil
    {
        /// <summary>
        /// 产品详情页：/product/{MFG}/{PartNo}-{ProductID}.html，库存位置链到库存页 /stock/…
        /// </summary>
        public static string GetUrl(this Product product, LinkLocation location)
        {
            // Only LinkLocation.Stock switches to the stock page; every other value gives the
            // product page.
            var page = location == LinkLocation.Stock ? "stock" : "product";
            // Example: MFG "ABC Semi", PartNo " X 1", ID 42 gives /product/ABC-Semi/X-1-42.html.
            return $"/{page}/{Slug(product.MFG)}/{Slug(product.PartNo)}-{product.ProductID}.html";
        }

        /// <summary>
        /// 分类列表页：/category/{CategoryName}-{CategoryID}.html
        /// </summary>
        public static string GetUrl(this MainCategoryListItemDto category, LinkLocation location) =>
            $"/category/{Slug(category.CategoryName)}-{category.CategoryID}.html";

        /// <summary>
        /// Null becomes empty and the text is trimmed. Spaces become hyphens before escaping, so
        /// they don't turn into %20, and reserved characters are percent-encoded, e.g. "A/B"
        /// becomes "A%2FB".
        /// </summary>
        private static string Slug(string text) => Uri.EscapeDataString((text ?? "").Trim().Replace(' ', '-'));
    }
}
