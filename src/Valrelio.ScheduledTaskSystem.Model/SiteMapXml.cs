/*
 * XmlSerializer shapes for sitemap index and URL set files in the sitemaps.org namespace.
 */
using System.Xml.Serialization;

namespace Valrelio.ScheduledTaskSystem.Model
{
    /// <summary>
    /// sitemaps.org 站点地图索引
    /// </summary>
    [XmlRoot("sitemapindex", Namespace = "http://www.sitemaps.org/schemas/sitemap/0.9")]
    public class SiteMapXmlIndex
    {
        /// <summary>
        /// XmlElement on a list writes each item as a repeated sitemap element right under the
        /// root, with no wrapper element.
        /// </summary>
        [XmlElement("sitemap")]
        public List<SiteMapXml> SiteMapXmlList { get; set; } = new();
    }

    /// <summary>
    /// Child elements take the root's namespace. LastMod is a string, so callers format the date
    /// themselves.
    /// </summary>
    public class SiteMapXml
    {
        [XmlElement("loc")] public string Loc { get; set; }
        [XmlElement("lastmod")] public string LastMod { get; set; }
    }

    [XmlRoot("urlset", Namespace = "http://www.sitemaps.org/schemas/sitemap/0.9")]
    public class UrlSetXml
    {
        [XmlElement("url")]
        public List<UrlItemXml> UrlItemDtos { get; set; } = new();
    }

    public class UrlItemXml
    {
        [XmlElement("loc")] public string Loc { get; set; }
        [XmlElement("lastmod")] public string LastMod { get; set; }
        [XmlElement("changefreq")] public string ChangeFreq { get; set; }
        /// <summary>
        /// ChangeFreq and Priority are strings too and are written out exactly as given.
        /// </summary>
        [XmlElement("priority")] public string Priority { get; set; }
    }
}
