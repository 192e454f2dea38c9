/*
 * One generated sitemap file record: type, file number, file name, URL count and creation time,
 * keyed by a Guid.
 */
using SqlSugar;

namespace Valrelio.ScheduledTaskSystem.Model.Entity.PublicLib_New
{
    public class SiteMap
    {
        [SugarColumn(IsPrimaryKey = true)] public Guid SiteMapID { get; set; }
        public int SiteMapType { get; set; }
        public int UrlCount { get; set; }
        public string FileName { get; set; }
        public int FileNo { get; set; }
        public DateTime CreateTime { get; set; }
    }
}
