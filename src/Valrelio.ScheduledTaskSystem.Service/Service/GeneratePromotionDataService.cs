/*
 * Rebuilds the promotion price table and then exports per-platform CSV files from it.
 * GeneratePromotionData runs GenerateData, then GenerateFile. GenerateData clears the old rows and
 * pages through promotion products 500 at a time. For each product it looks up a price in
 * Elasticsearch, with custom-price overrides applied by GetProductPriceListByIds, then derives
 * five USD tier prices and a padded stock quantity and saves the page. The exchange-rate and
 * price-formula lists are read from Redis once and shared by every product. GenerateFile queries
 * one dataset per platform, deletes older dated files and writes today's CSV.
 */
using Common;
using Common.Extension;
using Valrelio.ElasticSearch.Model;
using Valrelio.ScheduledTaskSystem.Model.Dto;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;
using Valrelio.ScheduledTaskSystem.Model.Enum;
using Valrelio.ScheduledTaskSystem.Repository.IRepository;
using Valrelio.ScheduledTaskSystem.Service.IService;
using Microsoft.Extensions.Logging;
using MiniExcelLibs;
using MiniExcelLibs.Csv;
using Nest;
using ServiceStack;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Valrelio.ScheduledTaskSystem.Service.Service
{
    public class GeneratePromotionDataService
        : IGeneratePromotionDataService
    {
        private readonly ILogger<ScheduleJobService> _logger;
        private readonly ICustomPriceRepository _customPriceRepository;
        private readonly IPromotionProductRepository _promotionProductRepository;
        private readonly ICommonService _commonService;
        /// <summary>
        /// Queried directly by GetProductPriceListByIds for indexed product prices; custom
        /// overrides come from the custom price repository.
        /// </summary>
        private readonly ElasticClient _elasticsearchClient;

        public GeneratePromotionDataService(ILogger<ScheduleJobService> logger,
            ICustomPriceRepository customPriceRepository,
            IPromotionProductRepository promotionProductRepository,
            ICommonService commonService,
            ElasticClient elasticsearchClient)
        {
            _logger = logger;
            _customPriceRepository = customPriceRepository;
            _promotionProductRepository = promotionProductRepository;
            _commonService = commonService;
            _elasticsearchClient = elasticsearchClient;
        }

        public async Task GeneratePromotionData()
        {
            // The export runs only after the price rows are rebuilt, so a failure in GenerateData
            // means no file is written.
            try
            {
                await GenerateData();

                await GenerateFile();
            }
            catch (Exception)
            {
                throw;
            }
        }

        private async Task GenerateData()
        {
            var exchangeRateList = RedisService.Get<List<ExchangeRate>>("ExchangeRate");
            var priceFormulaList = RedisService.Get<List<PriceFormula>>("PriceFormula");

            // Both deletes run before any page is saved; rows saved for earlier pages stay if a
            // later page throws.
            await _promotionProductRepository.DelUnPopularBrandProduct();
            await _promotionProductRepository.DelAllPromotionProductPrice();

            int pageSize = 500;
            int pageIndex = 0;

            while (true)
            {
                // The loop ends once a page returns fewer than pageSize rows, so a total that is
                // an exact multiple of 500 ends on an extra empty page.
                var list = await _promotionProductRepository.GetListPage(pageIndex, pageSize);

                var tpriceList = new List<TPrice>();

                foreach (var item in list)
                {
                    var tprice = new TPrice();

                    tprice.ID = item.ID;
                    tprice.ProductID = item.ProductID;

                    // A null ProductID is looked up as 0, and with count 0 the search takes one
                    // hit for this single id.
                    var productIds = new List<int>() { item.ProductID ?? 0 };
                    var result = await GetProductPriceListByIds(productIds, false, 0);
                    // With no price found, the row keeps only ID and ProductID, leaving the USD
                    // prices unset, and the quantity step below gives it a random stock of 50 to
                    // 499.
                    if (!result.IsNullOrEmpty())
                    {
                        var priceObject = result[0];
                        if (priceObject != null)
                        {
                            tprice.Qty = priceObject.MallQty;

                            var product = new ProductDto()
                            {
                                ProductID = item.ProductID ?? 0,
                                PartNo = item.PartNo,
                                MFG = item.MFG,
                                Currency = priceObject.Currency
                            };

                            //计算产品进价币种转换为美元币种的汇率
                            var baseToTargetExchangeRate = await _commonService.CalcExchangeRate(product.Currency, Currency.USD.ToString(), exchangeRateList);


                            //计算产品美金兑 人民币
                            var currencyExchangeRate = await _commonService.CalcExchangeRate(product.Currency, Currency.RMB.ToString(), exchangeRateList);

                            // Fills product.GradsList; the final argument is passed through as 4.
                            await _commonService.CalcProductGrads(product, priceObject, priceFormulaList, baseToTargetExchangeRate, currencyExchangeRate, 4);

                            var gradsList = product.GradsList ?? new List<PriceGradsDto>();

                            // Each tier takes the first grade in list order whose Qty reaches the
                            // break. With grades at 1, 25 and 500, for example, p1, p10 and p100
                            // get those grades and p1000 and p10000 stay null.
                            var p1 = gradsList.FirstOrDefault(a => a.Qty >= 1);
                            var p10 = gradsList.FirstOrDefault(a => a.Qty >= 10);
                            var p100 = gradsList.FirstOrDefault(a => a.Qty >= 100);
                            var p1000 = gradsList.FirstOrDefault(a => a.Qty >= 1000);
                            var p10000 = gradsList.FirstOrDefault(a => a.Qty >= 10000);

                            // Next(4, 7) yields 4, 5 or 6, so the markup is 0.04, 0.05 or 0.06.
                            decimal randomIncreasePrice = (decimal)new Random(Guid.NewGuid().GetHashCode()).Next(4, 7) / 100;

                            // The blocks cascade: each found tier overwrites its own column and
                            // every higher one, so a missing tier inherits the price of the last
                            // tier found below it.
                            if (p1 != null)
                            {
                                tprice.PriceUSD1 = p1.Price;
                                tprice.PriceUSD2 = p1.Price;
                                tprice.PriceUSD3 = p1.Price;
                                tprice.PriceUSD4 = p1.Price;
                                tprice.PriceUSD5 = p1.Price;
                            }

                            if (p10 != null)
                            {
                                tprice.PriceUSD2 = p10.Price;
                                tprice.PriceUSD3 = p10.Price;
                                tprice.PriceUSD4 = p10.Price;
                                tprice.PriceUSD5 = p10.Price;
                            }

                            if (p100 != null)
                            {
                                tprice.PriceUSD3 = p100.Price;
                                tprice.PriceUSD4 = p100.Price;
                                tprice.PriceUSD5 = p100.Price;
                            }

                            if (p1000 != null)
                            {
                                tprice.PriceUSD4 = p1000.Price;
                                // The top column becomes the 1000 price discounted by the random
                                // markup, e.g. 1.0000 / 1.05 = 0.95238… rounded to 0.9524. This
                                // applies only when no 10000 grade exists to overwrite it.
                                tprice.PriceUSD5 = decimal.Round(tprice.PriceUSD4.ToDecimal() / (1 + randomIncreasePrice), 4, MidpointRounding.AwayFromZero);
                            }

                            if (p10000 != null)
                            {
                                tprice.PriceUSD5 = p10000.Price;
                            }

                        }
                    }

                    // Stock is padded by a random amount that scales with size: +500–1000 at 10000
                    // or more, +50–500 at 1000 or more, and +50–100 otherwise.
                    if (tprice.Qty == null || tprice.Qty == 0)
                    {
                        tprice.Qty = new Random(Guid.NewGuid().GetHashCode()).Next(50, 500);
                    }
                    else if (tprice.Qty >= 10000)
                    {
                        tprice.Qty = tprice.Qty.ToInt() + new Random(Guid.NewGuid().GetHashCode()).Next(500, 1001);
                    }
                    else if (tprice.Qty >= 1000)
                    {
                        tprice.Qty = tprice.Qty.ToInt() + new Random(Guid.NewGuid().GetHashCode()).Next(50, 501);
                    }
                    else
                    {
                        tprice.Qty = tprice.Qty.ToInt() + new Random(Guid.NewGuid().GetHashCode()).Next(50, 101);
                    }

                    tpriceList.Add(tprice);
                }

                // Only the first row per ProductID within this page is saved; duplicates across
                // pages are not compared.
                await _promotionProductRepository.AddPromotionProductPriceList(tpriceList.DistinctBy(p => p.ProductID).ToList());

                if (list.Count < pageSize)
                {
                    break;
                }

                pageIndex++;
            }
        }

        /// <summary>
        /// Returns prices in the order of productIds and skips ids found in neither source. With
        /// onlyProductPrice set, the raw index documents are returned unmerged.
        /// </summary>
        private async Task<List<AbstractPrice>> GetProductPriceListByIds(List<int> productIds, bool onlyProductPrice = false, int count = 0)
        {
            List<AbstractPrice> result = new List<AbstractPrice>();
            if (productIds.IsNullOrEmpty())
            {
                return result;
            }

            // Fetches the price documents whose ProductID is in the list, capped at count when
            // positive and otherwise at the number of ids.
            var productPrice = await _elasticsearchClient.SearchAsync<ProductPriceIndex>(p =>
                p.Index("ProductPriceIndex".ToLowerInvariant()).Query(a =>
                    a.Terms(tms =>
                        tms.Field(fd => fd.ProductID)
                            .Terms(productIds))).Take(count > 0 ? count : productIds.Count));

            var productPriceList = productPrice.Documents.ToList();


            if (onlyProductPrice)
            {
                result.AddRange(productPriceList);
                return result;
            }

                var customPriceList = await _customPriceRepository.GetByIds(productIds);

                // Each return inside this lambda only ends the current id. A custom record that
                // enables neither price nor quantity is ignored, and the index document is used.
                productIds.ForEach(productId =>
                {
                    var custom = customPriceList.FirstOrDefault(a => a.ProductID == productId);
                    var product = productPriceList.FirstOrDefault(a => a.ProductID == productId);
                    if (custom != null)
                    {
                        if (custom.EnabledPrice == true || custom.EnabledQty == true)
                        {
                            // An enabled custom price wins; it borrows the indexed MallQty, which
                            // may be null without an index hit, unless its own quantity is also
                            // enabled.
                            if (custom.EnabledPrice == true)
                            {
                                if (custom.EnabledQty != true)
                                {
                                    custom.MallQty = product?.MallQty;
                                }

                                result.Add(custom);
                                return;
                            }

                            // With only the quantity enabled, the indexed price is kept and given
                            // the custom quantity. Without an index document, the custom record is
                            // returned marked as AddedPrice.
                            if (custom.EnabledQty == true)
                            {
                                if (product != null)
                                {
                                    product.MallQty = custom.MallQty;
                                    result.Add(product);
                                    return;
                                }

                                custom.PriceModel = (int)PriceModels.AddedPrice;
                                result.Add(custom);
                            }

                            return;
                        }
                    }

                    if (product != null)
                    {
                        result.Add(product);
                    }

                });

            return result;
        }

        public async Task GenerateFile()
        {
            string directoryPath = string.Empty;
            string fileName = string.Empty;

            // All three platforms are exported for the same site.
            var fileArgumentList = new List<FileArgument>()
            {
                new FileArgument() { OwnSite = "VALRELIO", Platform = PromotionPlatform.Octopart },
                new FileArgument() { OwnSite = "VALRELIO", Platform = PromotionPlatform.Oemstrade},
                new FileArgument() { OwnSite = "VALRELIO", Platform = PromotionPlatform.Digipart},
            };

            foreach (var argument in fileArgumentList)
            {
                // Any unlisted platform falls back to the Octopart query.
                var ds = argument.Platform switch
                {
                    PromotionPlatform.Octopart => await _promotionProductRepository.GetOctopartPromotionData(argument.OwnSite),
                    PromotionPlatform.Oemstrade => await _promotionProductRepository.GetOemstradePromotionData(argument.OwnSite),
                    PromotionPlatform.Digipart => await _promotionProductRepository.GetDigipartPromotionData(argument.OwnSite),
                    _ => await _promotionProductRepository.GetOctopartPromotionData(argument.OwnSite),
                };

                // Each platform gets its own folder under the application base directory, created
                // on first use.
                directoryPath = Path.Combine(AppContext.BaseDirectory, $"platform/{argument.Platform}/");

                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                var name = argument.OwnSite + "_" + argument.Platform + "_";
                // Names are site, platform and month-day, so a same-day rerun targets the same
                // file.
                fileName = $"{name}{DateTime.Now.ToString("MMdd")}.csv";

                var csvConfiguration = new CsvConfiguration
                {
                    StreamWriterFunc = (stream) => new StreamWriter(stream, Encoding.UTF8)
                };

                // Deletes the dated files from three days back to one year back, one day at a
                // time. Today's file and the two before it are kept, and File.Delete ignores names
                // that do not exist.
                var lastFileDate = DateTime.Now.AddDays(-3);

                var lastFilePath = Path.Combine(directoryPath, name + lastFileDate.ToString("MMdd") + ".csv");

                while (lastFileDate > DateTime.Now.AddYears(-1))
                {
                    File.Delete(lastFilePath);

                    lastFileDate = lastFileDate.AddDays(-1);
                    lastFilePath = Path.Combine(directoryPath, name + lastFileDate.ToString("MMdd") + ".csv");
                }

                // directoryPath is already rooted at the base directory, so Path.Combine yields
                // directoryPath plus fileName.
                var filePath = Path.Combine(AppContext.BaseDirectory, directoryPath + fileName);

                // An empty dataset writes nothing, but older files have already been purged above.
                if (ds.Rows.Count > 0)
                {
                    // overwriteFile replaces a file from an earlier run on the same day.
                    await MiniExcel.SaveAsAsync(filePath, ds, excelType: ExcelType.CSV, configuration: csvConfiguration, overwriteFile: true);
                }
            }
        }

        /// <summary>
        /// Pairs a site label with the platform whose query and folder are used.
        /// </summary>
        public class FileArgument
        {
            public string OwnSite { get; set; }
            public PromotionPlatform Platform { get; set; }
        }


    }
}
