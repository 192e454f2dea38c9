/*
 * Copies paged stock price data from a remote price API into an Elasticsearch price index, then
 * prunes that index. PullProductPrice reads settings for excluded brand IDs and a gross margin. It
 * then asks for pages of 100 items, using a LastID cursor, until a page comes back empty. Each
 * item from a brand that is not excluded becomes a ProductPriceIndex with up to eight marked-up
 * quantity and price tiers, and each page is bulk-indexed. After paging, it deletes documents
 * created more than six days ago, documents of excluded brands and documents lacking MFGID. Any
 * exception is logged and rethrown.
 */
using Common;
using Common.Extension;
using ZenleDor.DataCenter.HttpApi.IApi;
using ZenleDor.DataCenter.Model;
using Valrelio.ElasticSearch.Model;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;
using Valrelio.ScheduledTaskSystem.Model.Enum;
using Valrelio.ScheduledTaskSystem.Repository.IRepository;
using Valrelio.ScheduledTaskSystem.Service.IService;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Nest;
using ServiceStack;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace Valrelio.ScheduledTaskSystem.Service.Service
{
    public class PullProductPriceService : IPullProductPriceService
    {
        private readonly ILogger<PullProductPriceService> _logger;
        private readonly ElasticClient _elasticSearchClient;
        private readonly IPriceApi _priceApi;
        private readonly IProductPriceRepository _productPriceRepository;
        private readonly ICommonService _commonService;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public PullProductPriceService(ILogger<PullProductPriceService> logger,
            ElasticClient elasticSearchClient,
            IPriceApi priceApi,
            IProductPriceRepository productPriceRepository,
            IHttpContextAccessor httpContextAccessor,
            ICommonService commonService)
        {
            _logger = logger;
            _elasticSearchClient = elasticSearchClient;
            _priceApi = priceApi;
            _productPriceRepository = productPriceRepository;
            _httpContextAccessor = httpContextAccessor;
            _commonService = commonService;
        }

        public async Task PullProductPrice()
        {
            try
            {

                Setting setting = await _commonService.GetSettingAsync();

                string filteredBrands = setting.FilteredBrands;
                List<int> filteredBrandList = new List<int>();
                if (!filteredBrands.IsEmptyVal())
                {
                    // The setting is a comma-separated list of brand IDs, so "12,34" gives [12,
                    // 34]. An empty setting leaves the list empty, so no brand is skipped and the
                    // brand delete later matches nothing.
                    filteredBrandList = filteredBrands.Split(',').Select(a => a.ToInt()).ToList();
                }
                // The margin is used as a fraction: a value of 0.2 multiplies every tier price by
                // 1.2.
                decimal grossMargin = setting.GrossMargin.ToDecimal();
                // The cursor starts at 0 and is replaced by each page's LastID, so every request
                // continues after the previous page.
                int? lastID = 0;
                int limit = 100;
                StockPriceParam param = new StockPriceParam();
                bool flag = true;
                while (flag)
                {
                    param.LastID = lastID.GetValueOrDefault();
                    param.Limit = limit;
                    StockPriceListDto priceList = await _priceApi.GetStockPriceV2Async(param);
                    // A null response ends the method at once and skips all three cleanup deletes.
                    // An empty price array instead ends the loop and lets the cleanup run.
                    if (priceList == null)
                    {
                        return;
                    }
                    if (priceList.StockPriceArray.IsNullOrEmpty())
                    {
                        flag = false;
                        continue;
                    }
                    List<ProductPriceIndex> priceIndexList = new List<ProductPriceIndex>();
                    lastID = priceList.LastID;
                    var prices = priceList.StockPriceArray;

                    var pids = prices.Select(a => a.PID.GetValueOrDefault()).ToList();
                    // One repository query per page fetches filter entries for every PID on the
                    // page. A product found there is indexed with IsEnabled false, not left out.
                    var priceFilterList = await _productPriceRepository.GetPriceFilterListByProductIds(pids);
                    prices.ForEach(stockPrice =>
                    {
                        // Items of excluded brands produce no document at all.
                        if (filteredBrandList.Contains(stockPrice.MFGID.ToInt()))
                        {
                            return;
                        }
                        ProductPriceIndex priceIndex = new ProductPriceIndex();
                        priceIndex.ID_Distributor = stockPrice.PID.ToString() + "_New";
                        priceIndex.ProductID = stockPrice.PID.GetValueOrDefault();
                        priceIndex.Distributor = "New";
                        priceIndex.PartNo = stockPrice.MFGPartNo;//原厂料号映射PartNo
                        priceIndex.MFG = stockPrice.MFG;
                        priceIndex.MFGID = stockPrice.MFGID;
                        priceIndex.MallQty = stockPrice.Stock;
                        // An empty or null currency falls back to USD.
                        priceIndex.Currency = !string.IsNullOrEmpty(stockPrice.Currency)
                           ? stockPrice.Currency
                           : Currency.USD.ToString();

                        // CreateTime is local time. The six-day cleanup compares against it, so
                        // every re-indexed product keeps a fresh timestamp.
                        priceIndex.CreateTime = DateTime.Now;
                        priceIndex.IsEnabled = !priceFilterList.Exists(x => x.ProductID == stockPrice.PID);
                        var t = priceIndex.GetType();
                        if (!stockPrice.StepPrice.IsNullOrEmpty())
                        {
                            decimal? lastPrice = 0, lastGrossPrice = 0;
                            // Next(4, 6) excludes its upper bound, so the offset rate is 0.04 or
                            // 0.05. It is chosen once per item and shared by all of that item's
                            // tiers.
                            Random rnd = new Random(Guid.NewGuid().GetHashCode());
                            decimal cNum = rnd.Next(4, 6);
                            decimal OFFSET_RATE = cNum / 100;
                            for (int i = 0; i < stockPrice.StepPrice.Count; i++)
                            {
                                // Only the first eight tiers are stored, by reflection, into
                                // Qty1..Qty8 and Price1..Price8; any further tiers are ignored.
                                if (i < 8)
                                {
                                    decimal? cPrice = 0;
                                    t.GetProperty("Qty" + (i + 1).ToString()).SetValue(priceIndex, stockPrice.StepPrice[i].Qty);
                                    // 应用毛利率到原价格，然后应用偏移率
                                    cPrice = decimal.Round(
                                        stockPrice.StepPrice[i].Price.ToDecimal() * (1 + grossMargin),
                                        5, MidpointRounding.AwayFromZero);
                                    var grossPrice = cPrice;

                                    // When a tier's marked-up price equals the previous tier's, it
                                    // is lowered to the previous stored price divided by 1 +
                                    // offset. With margin 0.2, offset 0.05 and raw prices 10, 10,
                                    // 10, the stored prices are 12, 11.42857 and 10.88435.
                                    if (cPrice == lastGrossPrice)
                                    {
                                        // 应用偏移率
                                        cPrice = decimal.Round(
                                            lastPrice.Value / (1 + OFFSET_RATE),
                                            5, MidpointRounding.AwayFromZero);
                                    }
                                    t.GetProperty("Price" + (i + 1).ToString()).SetValue(priceIndex, cPrice);
                                    lastPrice = cPrice;
                                    // The unadjusted marked-up price is kept separately, so the
                                    // comparison still uses raw tiers after an adjustment.
                                    lastGrossPrice = grossPrice;
                                }
                            }
                        }
                        priceIndexList.Add(priceIndex);
                    });
                    if (!priceIndexList.IsNullOrEmpty())
                    {
                        // Documents go into the lowercase index "productpriceindex". An invalid
                        // response throws, which stops paging and skips the cleanup.
                        var indexResponse = await _elasticSearchClient.IndexManyAsync(priceIndexList, "ProductPriceIndex".ToLowerInvariant());
                        if (!indexResponse.IsValid)
                        {
                            throw new Exception("ElasticSearch添加产品价格不成功");
                        }
                    }
                }
                // 删除6天前同步的数据
                await _elasticSearchClient.DeleteByQueryAsync<ProductPriceIndex>(s =>
                    s.Index("ProductPriceIndex".ToLowerInvariant())
                     .Query(q => q.DateRange(dr => dr
                            .Field(f => f.CreateTime)
                            .LessThan(DateTime.Now.Date.AddDays(-6))
                         )
                     ));
                // 删除过滤的品牌数据
                await _elasticSearchClient.DeleteByQueryAsync<ProductPriceIndex>(s =>
                    s.Index("ProductPriceIndex".ToLowerInvariant())
                     .Query(q => q.Terms(t => t.Field(f => f.MFGID).Terms(filteredBrandList)))
                    );
                // 追加根据MFGID无法匹配的（不属于经销商型号的）
                await _elasticSearchClient.DeleteByQueryAsync<ProductPriceIndex>(s =>
                    s.Index("ProductPriceIndex".ToLowerInvariant())
                     .Query(q => !q.Exists(e => e.Field("MFGID")))
                    );
            }
            catch (Exception ex)
            {
                // The exception is rethrown after logging, so the caller still sees the failure.
                _logger.LogError(ex, ex.Message);
                throw;
            }
        }
    }
}
