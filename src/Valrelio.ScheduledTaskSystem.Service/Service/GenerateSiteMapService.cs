/*
 * Builds the product-description sitemap files, then the sitemap index that lists them.
 * GenerateSiteMap first calls GenerateProductDescriptionSiteMap. That method reads the newest
 * product-description record and keeps filling its gzipped file up to 15000 URLs. When a file is
 * full it moves on to the next numbered file, and it updates or inserts one repository record for
 * each file it writes. GenerateSiteMap then queries the records of four sitemap types, so the
 * index includes files written in the same run, and it overwrites the index file in the configured
 * folder.
 */
using System.IO;
using System.IO.Compression;
using Common.Extension;
using Common.Util;
using Valrelio.ScheduledTaskSystem.Model;
using Valrelio.ScheduledTaskSystem.Model.Config;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;
using Valrelio.ScheduledTaskSystem.Model.Entity.PublicLib_New;
using Valrelio.ScheduledTaskSystem.Model.Enum;
using Valrelio.ScheduledTaskSystem.Repository.IRepository;
using Valrelio.ScheduledTaskSystem.Service.IService;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Valrelio.ScheduledTaskSystem.Service.Service;

public class GenerateSiteMapService : IGenerateSiteMapService
{
    private readonly ILogger<GenerateSiteMapService> _logger;
    private readonly SiteMapConfig _siteMapConfig;
    private readonly IGenerateSiteMapRepository _generateSiteMapRepository;
    /// <summary>
    /// Base URL put in front of every sitemap file name in the index and every product link.
    /// </summary>
    private readonly string CurrentDomain = "https://www.storefront.example";
    private readonly string Res02Domain = "https://res02.storefront.example";
    private readonly string Res01Domain = "https://res01.storefront.example";
    
    /// <summary>
    /// Index file name; the file is rewritten in full on each GenerateSiteMap run.
    /// </summary>
    private readonly string _productMainSiteMapFileName = "20220905-sitemap-index.xml";
    private readonly string _compareMainSiteMapFileName = "20240523-sitemap-index.xml";
    private readonly string _blogSiteMapFileName = "20231204-blog.xml";

    public GenerateSiteMapService(ILogger<GenerateSiteMapService> logger, IOptions<SiteMapConfig> siteMapConfig, IGenerateSiteMapRepository generateSiteMapRepository)
    {
        _logger = logger;
        _siteMapConfig = siteMapConfig.Value;
        _generateSiteMapRepository = generateSiteMapRepository;
    }
    
    public async Task GenerateSiteMap()
    {
        try
        {
            var filePath = _siteMapConfig.Path;
            // Must run before the record query below so the index lists the files and counts
            // written in this run.
            await GenerateProductDescriptionSiteMap(filePath);
            var siteMapTypeList = new List<int>
            {
                SiteMapTypeEnum.ProductMainSiteMap.ToInt(),
                SiteMapTypeEnum.Res02CompareProductSiteMap.ToInt(),
                SiteMapTypeEnum.Res01CompareProductSiteMap.ToInt(),
                SiteMapTypeEnum.ProductDescriptionSiteMap.ToInt()
            };
            // Each record becomes one index entry: the location is the current domain plus
            // /sitemap/ plus the stored file name, and the last-modified day is the record's
            // creation time.
            var sitemapList = (await _generateSiteMapRepository.GetSiteMapListByType(siteMapTypeList))
                .Select(s => new SiteMapXml
                {
                    Loc = CurrentDomain + "/sitemap/" + s.FileName,
                    LastMod = s.CreateTime.ToString("yyyy-MM-dd")
                }).ToList();
            var siteMapIndexXml = XmlUtil.ToXmlStr(new SiteMapXmlIndex
            {
                SiteMapXmlList = sitemapList
            });
            
            // File.Create truncates any existing index, so the file holds only this run's entries.
            using (var mainFile = File.Create($"{filePath}/{_productMainSiteMapFileName}"))
            using (var sw = new StreamWriter(mainFile))
            {
                sw.Write(siteMapIndexXml);
            }
        }
        catch (Exception e)
        {
            // Logged and rethrown, so the caller still sees the failure.
            _logger.LogError(e, e.Message);
            throw;
        }
        
    }

    private async Task GenerateProductDescriptionSiteMap(string outputPath)
    {
        // The newest product-description record decides where this run resumes: its creation time
        // bounds the product query, and its URL count shows whether its file has room.
        var lastUpdateSiteMap =
            await _generateSiteMapRepository.GetLatestSiteMapByType(SiteMapTypeEnum.ProductDescriptionSiteMap.ToInt());

        // With no record yet, products are read from a fixed fallback start time into file number
        // 1.
        var sitemapTime = lastUpdateSiteMap?.CreateTime ?? new DateTime(2024, 6, 25);
        var urlCount = lastUpdateSiteMap?.UrlCount ?? 0;
        // A file with 15000 or more URLs is closed, and such a count implies a record exists, so
        // the number after it is used; otherwise the last file is reused. Example: FileNo 3
        // holding 15000 gives 4, holding 14000 gives 3.
        var fileNoNext = urlCount >= 15000 ? lastUpdateSiteMap!.FileNo + 1 : lastUpdateSiteMap?.FileNo ?? 1;
        // From here urlCount is how many URLs the target file already holds, and zero for a fresh
        // file.
        urlCount = urlCount < 15000 ? urlCount : 0;
        
        var fileNamePrefix = "new_product-";
        var urlSetDto = new UrlSetXml();
        if (urlCount != 0)
        {
            // A partly filled file is decompressed so new URLs are added after its existing
            // entries instead of replacing them.
            urlSetDto = XmlUtil.DeCompressXmlToEntity<UrlSetXml>(
                $"{outputPath}/{fileNamePrefix}{lastUpdateSiteMap?.FileNo ?? fileNoNext}.xml.gz");
        }
        
        var productDescriptions = await _generateSiteMapRepository.GetProductDescriptionListInTimeRange(sitemapTime);

        if (!Directory.Exists(outputPath))
        {
            Directory.CreateDirectory(outputPath);
        }

        var totalCount = 0;
        do
        {
            // Takes no more than the room left in the current file; the Select raises urlCount as
            // ToList runs, so afterwards it equals the file's total URL count.
            var itemList = productDescriptions
                .Skip(totalCount)
                .Take(15000 - urlCount)
                .Select(p =>
                {
                    urlCount++;
                    return new UrlItemXml
                    {
                        Loc = CurrentDomain + new Product
                        {
                            PartNo = p.PartNo,
                            MFG = p.MFG,
                            ProductID = p.ProductID
                        }.GetUrl(LinkLocation.Footer),
                        LastMod = (p.CreateTime ?? DateTime.Now).ToString("yyyy-MM-dd"),
                        ChangeFreq = "weekly",
                        Priority = "0.9"
                    };
                })
                .ToList();

            // Also ends the run when no products were found, leaving files and records untouched.
            if (itemList.Count == 0)
            {
                break;
            }
            // A set already at 15000 came from the previous pass, so it is replaced to start the
            // next file.
            if (urlSetDto.UrlItemDtos.Count < 15000)
            {
                urlSetDto.UrlItemDtos.AddRange(itemList);
            }
            else
            {
                urlSetDto.UrlItemDtos = itemList;
            }
            
            // Rewrites the whole gzip file for this number, including any entries loaded from the
            // resumed file.
            urlSetDto.CompressToXmlZip($"{outputPath}/{fileNamePrefix}{fileNoNext}.xml.gz");

            // Only the resumed record is updated, with the file's full count. Adding urlCount then
            // lifts its in-memory UrlCount to at least 15000 whenever the file filled, which sends
            // later passes to AddSiteMap.
            if (lastUpdateSiteMap is { UrlCount: < 15000 })
            {
                
                await _generateSiteMapRepository.UpdateSiteMap(new SiteMap
                {
                    SiteMapID = lastUpdateSiteMap.SiteMapID,
                    UrlCount = urlCount,
                    CreateTime = DateTime.Now
                });
                lastUpdateSiteMap.UrlCount += urlCount;
            }
            else
            {
                // Each later file gets its own record. Example: resuming file 3 at 14000 with 2500
                // products writes 1000 into file 3, then 1500 into new file 4 with a new record.
                await _generateSiteMapRepository.AddSiteMap(new SiteMap
                {
                    SiteMapID = Guid.NewGuid(),
                    SiteMapType = SiteMapTypeEnum.ProductDescriptionSiteMap.ToInt(),
                    UrlCount = urlCount,
                    FileName = $"{fileNamePrefix}{fileNoNext}.xml.gz",
                    FileNo = fileNoNext,
                    CreateTime = DateTime.Now
                });
            }

            // Moves past the products written and on to the next file number with an empty count.
            totalCount += itemList.Count;
            fileNoNext = fileNoNext + 1;
            urlCount = 0;
        } while (totalCount < productDescriptions.Count);

    }

}
