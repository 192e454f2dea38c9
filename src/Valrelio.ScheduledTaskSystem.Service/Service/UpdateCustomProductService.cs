/*
 * Refreshes three groups of stored custom products (hot, popular-category and featured) from the
 * data center API, indexes them into Elasticsearch and upserts them into the custom-product table.
 * UpdateCustomProduct runs the hot, popular-category and featured refreshes one after another.
 * Each refresh follows the same path: it builds a ProductRequstModel from product id, manufacturer
 * and part number, and fetches through GetProductFromDataCenter's retry loop. It then maps the
 * results to ProductIndex documents for "productindex" and writes CustomProduct rows. Only the
 * featured refresh runs inside a database transaction, and only the popular-category refresh also
 * rewrites the "PopularCategorys" Redis entry.
 */
using Valrelio.ElasticSearch.Model;
using Valrelio.ScheduledTaskSystem.Repository.IRepository;
using Valrelio.ScheduledTaskSystem.Service.IService;
using Mapster;
using MapsterMapper;
using Microsoft.Extensions.Logging;
using Nest;
using ZenleDor.DataCenter.HttpApi.IApi;
using ZenleDor.DataCenter.HttpApi;
using ZenleDor.DataCenter.Model;
using Common;
using Common.Util;
using ServiceStack;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;
using Valrelio.ScheduledTaskSystem.Model.Dto;
using Valrelio.ScheduledTaskSystem.Model.Enum;
using SqlSugar;
using System.Runtime;
using System.Web;

namespace Valrelio.ScheduledTaskSystem.Service.Service
{
    public class UpdateCustomProductService : IUpdateCustomProductService
    {
        private readonly ILogger<UpdateCustomProductService> _logger;
        private readonly ElasticClient _elasticSearchClient;
        private readonly ICustomProductRepository _customProductRepository;
        private readonly IPromotionProductRepository _promotionProductRepository;
        private readonly ICustomCategoryRepository _customCategoryRepository;
        private readonly IIcsPotStocksRepository _icsPotStocksRepository;
        private readonly IProductApi _productApi;
        private readonly IMapper _mapper;

        public UpdateCustomProductService(ILogger<UpdateCustomProductService> logger, ElasticClient elasticSearchClient, ICustomProductRepository customProductRepository, IPromotionProductRepository promotionProductRepository, ICustomCategoryRepository customCategoryRepository, IIcsPotStocksRepository icsPotStocksRepository, IProductApi productApi, IMapper mapper)
        {
            _logger = logger;
            _elasticSearchClient = elasticSearchClient;
            _customProductRepository = customProductRepository;
            _promotionProductRepository = promotionProductRepository;
            _customCategoryRepository = customCategoryRepository;
            _icsPotStocksRepository = icsPotStocksRepository;
            _productApi = productApi;
            _mapper = mapper;
        }

        /// <summary>
        /// Runs the three refreshes strictly in sequence. An exception from any of them is logged
        /// and rethrown, so the later refreshes do not run in that call.
        /// </summary>
        public async Task UpdateCustomProduct()
        {
            try
            {
                //热销产品
                await UpdateHotSalesProduct();
                //更新流行分类产品
                await UpdatePopularCategoryProduct();
                //更新推荐产品
                await UpdateFeatureProduct();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Asks for 50 random promotion products and makes them the featured set, reusing existing
        /// custom rows where it can. Everything from the flag update to the insert shares one
        /// transaction on MainDbClient. An exception anywhere, including GetProductFromDataCenter
        /// giving up, therefore also rolls back the flag changes.
        /// </summary>
        private async Task UpdateFeatureProduct()
        {
            try
            {
                await _customProductRepository.MainDbClient.BeginTranAsync();
                var promotionProducts = await _promotionProductRepository.GetRandomList(50);
                var productIds = promotionProducts.Select(p => p.ProductID).ToList();
                var customExistedProducts = await _customProductRepository.GetListByIdsAndFeature(productIds, true);
                if (!customExistedProducts.IsNullOrEmpty())
                {
                    var customExistedProductIds = customExistedProducts.Select(e => e.ProductID).Distinct().ToList();
                    // Existing rows are re-flagged rather than fetched again. A row stays featured
                    // only if it is in this pick and has a PicUrl, and any other returned row
                    // loses the flag. Example: of 50 picked, 12 are already stored and 10 of those
                    // have a picture, so 10 stay featured, 2 are cleared and the other 38 go to
                    // the data center.
                    var customExistedPromotionProductIds = customExistedProductIds.Where(e => productIds.Contains(e)).ToList();
                    var hasImgProductIds = customExistedProducts.Where(e => !e.PicUrl.IsNullOrEmpty()).Select(e => e.ProductID).Distinct().ToList();
                    //清空旧推荐列表并设置新推荐列表
                    await _customProductRepository.UpdateIsFeatured(customExistedProductIds.Select(p => new CustomProduct { ProductID = p, IsFeatured = customExistedPromotionProductIds.Contains(p) && hasImgProductIds.Contains(p), UpdateTime = DateTime.Now }).ToList());
                    // Drops every id that already has a custom row, so only new products are
                    // requested; stored ones without a picture are not fetched again here.
                    productIds = productIds.Where(p => !customExistedPromotionProductIds.Contains(p.GetValueOrDefault())).ToList();
                }
                if (!productIds.IsNullOrEmpty())
                {
                    var productRequestModel = new ProductRequstModel();
                    // Built from the original promotion rows filtered to the remaining ids, so
                    // manufacturer and part number travel with each id.
                    productRequestModel.ProductRequsts = promotionProducts.Where(p => productIds.Contains(p.ProductID)).Select(p => new ProductRequst
                    {
                        PID = p.ProductID,
                        MFG = p.MFG,
                        MFGPartNo = p.PartNo,
                    }).ToList();
                    var productResponses = await GetProductFromDataCenter(productRequestModel);
                    // Products without a picture are neither indexed nor stored, so they never
                    // become featured.
                    productResponses = productResponses.Where(p => !p.PicUrl.IsNullOrEmpty()).ToList();
                    if (!productResponses.IsNullOrEmpty())
                    {
                        //插入Elasticsearch
                        var productList = _mapper.Map<List<ProductIndex>>(productResponses);
                        // Elasticsearch index names must be lowercase, giving "productindex". An
                        // invalid bulk response throws before any row is inserted.
                        var response = await _elasticSearchClient.IndexManyAsync(productList, "ProductIndex".ToLowerInvariant());
                        if (!response.IsValid)
                        {
                            throw new Exception("ElasticSearch添加产品不成功");
                        }
                        //插入数据库
                        var customProducts = productResponses.Select(p => new CustomProduct
                        {
                            ProductID = p.PID.GetValueOrDefault(),
                            PartNo = p.MFGPartNo,
                            MFG = p.MFG,
                            PicUrl = p.PicUrl,
                            CategoryID = p.ParentID.GetValueOrDefault(),
                            IsFeatured = true,
                            CreateTime = DateTime.Now
                        }).ToList();
                        // New rows are created already featured. CategoryID becomes 0 when the
                        // data center returns no ParentID.
                        await _customProductRepository.AddOrUpdateList(customProducts);
                    }
                }
                await _customProductRepository.MainDbClient.CommitTranAsync();
            }
            catch (Exception ex)
            {
                // Undoes only the database work; documents already sent to Elasticsearch stay
                // indexed.
                await _customProductRepository.MainDbClient.RollbackTranAsync();
                throw;
            }
        }

        /// <summary>
        /// Gathers products for the popular categories until every parent category found has at
        /// least 8 products with pictures. It then stores them and caches each category with its
        /// products in Redis. No transaction is used, so rows written before a later failure
        /// remain.
        /// </summary>
        private async Task UpdatePopularCategoryProduct()
        {
            try
            {
                //获取最新的流行分类3级目录
                var customPopularCategories = await _customCategoryRepository.GetPopularList();
                // Mapped before the loop, so the cached list covers every popular category, even
                // those the loop later drops from customPopularCategories.
                var popularCategoryListDto = _mapper.Map<List<PopularCategoryListItemDto>>(customPopularCategories);
                var productResponses = new List<ProductResponse>();
                // Each round asks for 30 random promotion products across the categories still in
                // play and adds the pictured ones to the running total. The loop ends when the
                // repository returns nothing, or when products exist and no group is under 8.
                while (true)
                {
                    //推广映射产品中获取每个流行分类的产品
                    var promotionProducts = await _promotionProductRepository.GetRandomListByMainCategoryIds(customPopularCategories.Select(c => c.CategoryID).Distinct().ToList(), 30);
                    if (promotionProducts.IsNullOrEmpty())
                    {
                        break;
                    }
                    //产品模型
                    var productRequestModel = new ProductRequstModel();
                    productRequestModel.ProductRequsts = promotionProducts.Select(p => new ProductRequst
                    {
                        PID = p.ProductID,
                        MFG = p.MFG,
                        MFGPartNo = p.PartNo,
                    }).ToList();
                    //从数据中心获取信息
                    var productResponse = await GetProductFromDataCenter(productRequestModel);
                    // GetProductFromDataCenter never returns an empty list, so a round with no
                    // data ends the whole method by exception instead of skipping here.
                    if (!productResponse.IsNullOrEmpty())
                    {
                        productResponses.AddRange(productResponse.Where(p => !p.PicUrl.IsNullOrEmpty()));
                    }
                    //获取每个父级分类下的产品列表
                    var productGroupByParentCategory = productResponses.GroupBy(p => p.ParentID).Where(g => g.ToList().Count < 8).ToList();
                    if (productGroupByParentCategory.Count == 0 && !productResponses.IsNullOrEmpty())
                    {
                        break;
                    }
                    // Matches the response ParentID against the popular CategoryID. Example: with
                    // categories A, B and C, if A has 10 products, B has 3 and C has none, only B
                    // is queried next. C forms no group and drops out too.
                    customPopularCategories = customPopularCategories.Where(c => productGroupByParentCategory.Select(g => g.Key).Contains(c.CategoryID)).ToList();
                }
                if (!productResponses.IsNullOrEmpty())
                {
                    //插入Elasticsearch
                    var productList = _mapper.Map<List<ProductIndex>>(productResponses);
                    var response = await _elasticSearchClient.IndexManyAsync(productList, "ProductIndex".ToLowerInvariant());
                    if (!response.IsValid)
                    {
                        throw new Exception("ElasticSearch添加产品不成功");
                    }
                    //插入数据库
                    var customProducts = productResponses.Select(p => new CustomProduct
                    {
                        ProductID = p.PID.GetValueOrDefault(),
                        PartNo = p.MFGPartNo,
                        MFG = p.MFG,
                        PicUrl = p.PicUrl,
                        CategoryID = p.ParentID.GetValueOrDefault(),
                        CreateTime = DateTime.Now
                    }).ToList();
                    // Neither IsHot nor IsFeatured is set here, so new rows keep the entity
                    // defaults.
                    await _customProductRepository.AddOrUpdateList(customProducts);
                    //更新产品详情Redis缓存
                    var parentList = RedisService.Get<List<MainCategoryListItemDto>>("MainCategorys").ToList();
                    var productDtos = _mapper.Map<List<ProductDto>>(productResponses);
                    popularCategoryListDto.ForEach(p =>
                    {
                        var item = parentList.FirstOrDefault(a => a.CategoryID == p.MainCategoryID);
                        p.LinkUrl = item.GetUrl(LinkLocation.ListPage);
                        // Attaches products by the mapped MainCategoryID, using the products from
                        // every round.
                        p.ProductList = productDtos.Where(pd => pd.MainCategoryID == p.MainCategoryID).ToList();
                    });

                    // Replaces the cached list, newest UpdateTime first.
                    RedisService.Set("PopularCategorys", popularCategoryListDto.OrderByDescending(p => p.UpdateTime));
                }
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Fetches the currently hot products again from the data center and rewrites them as the
        /// hot set. If no stored row is marked hot, it returns without touching Elasticsearch or
        /// the table.
        /// </summary>
        private async Task UpdateHotSalesProduct()
        {
            var count = await _icsPotStocksRepository.GetIcsPotStockCount();
            // Random.Next excludes its upper bound, so the offset falls in [1, count-200).
            // Math.Max keeps the bound at least 1, and then Next returns 1. Example: a count of
            // 1000 gives an offset from 1 to 799.
            int random = new Random().Next(1, Math.Max(count - 200, 1));
            var pots = await _icsPotStocksRepository.GetIcsPotStocks(random, 200);
            var customProducts = await _customProductRepository.GetList(p => p.IsHot == true);
            if (customProducts.IsNullOrEmpty())
            {
                return;
            }
            //获取最新的热销产品
            var productRequestModel = new ProductRequstModel
            {
                ProductRequsts = customProducts.Select(p => new ProductRequst
                {
                    MFG = p.MFG,
                    MFGPartNo = p.PartNo,
                    PID = p.ProductID,
                }).ToList()
            };
            var productResponses = await GetProductFromDataCenter(productRequestModel);
            if (!productResponses.IsNullOrEmpty())
            {
                //插入Elasticsearch
                var productList = _mapper.Map<List<ProductIndex>>(productResponses);
                var response = await _elasticSearchClient.IndexManyAsync(productList, "ProductIndex".ToLowerInvariant());
                if (!response.IsValid)
                {
                    throw new Exception("ElasticSearch添加产品不成功");
                }
                //设置新热销产品
                await _customProductRepository.UpdateIsNotHot();
                // The hot flag is cleared before the refreshed rows are upserted. Rows are built
                // from the indexed documents, and pictureless ones are filtered out here even
                // though they were still indexed. ProductID.Value needs every document to carry an
                // id.
                var customHotProducts = productList.Select(p => new CustomProduct
                {
                    ProductID = p.ProductID.Value,
                    PartNo = p.PartNo,
                    MFG = p.MFG,
                    PicUrl = p.PicUrl,
                    CategoryID = p.CategoryID,
                    IsHot = true,
                    CreateTime = DateTime.Now
                }).Where(x => !x.PicUrl.IsEmptyVal()).ToList();
                await _customProductRepository.AddOrUpdateList(customHotProducts);
            }
        }

        /// <summary>
        /// Calls the data center API up to five times with no delay and returns the first non-empty
        /// list. It never returns null or an empty list.
        /// </summary>
        private async Task<List<ProductResponse>> GetProductFromDataCenter(ProductRequstModel productRequestModel)
        {
            var productResponses = new List<ProductResponse>();
            var count = 0;
            // Trace: count is 0, 1, 2, 3 and 4 on the five attempts, and the post-increment test
            // fails once count has reached 4.
            do
            {
                try
                {
                    productResponses = await _productApi.GetProductsAsync(productRequestModel);
                    if (!productResponses.IsNullOrEmpty())
                    {
                        return productResponses;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions on the first four attempts are swallowed. One on the fifth is
                    // wrapped together with the request JSON.
                    if (count > 3)
                    {
                        throw new Exception($"从数据中心获取到产品数据异常：{ex}\n参数：{productRequestModel.ToJson()}", ex);
                    }
                }
            } while (count++ <= 3);
            // Reached when the last attempt came back empty, whatever the earlier attempts did.
            throw new Exception("无法从数据中心获取到产品数据！\n参数：" + productRequestModel.ToJson());
        }
    }
}
