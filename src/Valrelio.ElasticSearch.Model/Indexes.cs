/*
 * Document shapes for search indexes: product prices, crawler entries, access records with daily
 * rollups by visitor and by IP segment, and products. The statistics documents are tied together
 * by shared text keys, not by references.
 */
namespace Valrelio.ElasticSearch.Model
{
    /// <summary>
    /// 产品价格索引，文档ID为 ID_Distributor
    /// </summary>
    public class ProductPriceIndex : AbstractPrice
    {
        public string ID_Distributor { get; set; }
        public string Distributor { get; set; }
        public string PartNo { get; set; }
        public string MFG { get; set; }
        public int? MFGID { get; set; }
        public DateTime CreateTime { get; set; }
        public bool IsEnabled { get; set; }
    }

    public class CrawlerIndex
    {
        public Guid ID { get; set; }
        public int Type { get; set; }
        public string IP { get; set; }
        public string UserAgent { get; set; }
        public DateTime CreateTime { get; set; }
    }

    public class AccessRecordIndex
    {
        public string IP { get; set; }
        /// <summary>
        /// yyyyMMdd#IP#UserAgent
        /// </summary>
        public string Date_IP_UserAgent { get; set; }
        public DateTime CreateTime { get; set; }
    }

    public class AccessStatisticsIndex
    {
        /// <summary>
        /// Uses the same yyyyMMdd#IP#UserAgent key as AccessRecordIndex, so records and statistics
        /// for one date, IP and user agent share a key.
        /// </summary>
        public string Date_IP_UserAgent { get; set; }
        public string IP { get; set; }
        /// <summary>
        /// Date_IPSegment has the same name as IPSegmentStatisticsIndex's key, which ties each
        /// visitor row to its segment total.
        /// </summary>
        public string Date_IPSegment { get; set; }
        public string UserAgent { get; set; }
        public int Count { get; set; }
        public DateTime CreateTime { get; set; }
    }

    public class IPSegmentStatisticsIndex
    {
        public string Date_IPSegment { get; set; }
        public string IPSegment { get; set; }
        public int Count { get; set; }
        public DateTime CreateTime { get; set; }
    }

    public class IPStatisticsIndex
    {
        public DateTime CreateTime { get; set; }
    }

    public class AccessIdentifyIndex
    {
        public DateTime InvalidTime { get; set; }
    }

    /// <summary>
    /// 产品索引，文档ID为 ProductID
    /// </summary>
    public class ProductIndex
    {
        /// <summary>
        /// ProductID is nullable here although CustomProduct uses int, so a document can lack it.
        /// </summary>
        public int? ProductID { get; set; }
        public string PartNo { get; set; }
        public string MFG { get; set; }
        public string PicUrl { get; set; }
        public int CategoryID { get; set; }
    }
}

namespace Valrelio.ElasticSearch.Model.Model
{
    /// <summary>
    /// Lives in a nested Model namespace, so code using it needs its own using directive.
    /// </summary>
    public class ViewedRecordIndex
    {
        public DateTime CreateTime { get; set; }
    }
}
