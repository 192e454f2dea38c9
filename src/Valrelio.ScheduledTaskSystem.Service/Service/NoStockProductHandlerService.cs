/*
 * Two scheduled jobs live here. The first asks the ERP API for the previous day's no-stock
 * statistics and maps them to daily rows. It then looks up associated products in EasyBom for each
 * part number, flags rows that have an exact part and manufacturer match, and queues a
 * stock-filter entry for each of those. Both lists are upserted in one transaction. The second job
 * takes a batch of product descriptions, sets aside any FAQ tail, and turns the first
 * space-delimited occurrence of each cached keyword into a hyperlink before saving the batch.
 */
using EasyBom.DataCenter.HttpApi.IApi;
using EasyBom.DataCenter.Model;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;
using Valrelio.ScheduledTaskSystem.Model.Enum;
using Valrelio.ScheduledTaskSystem.Repository;
using Valrelio.ScheduledTaskSystem.Service.IService;
using LarkErp.HttpApi.IApi;
using Mapster;
using Microsoft.Extensions.Logging;
using ServiceStack;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Valrelio.ScheduledTaskSystem.Service.Service
{
    public class NoStockProductHandlerService : INoStockProductHandlerService
    {
        private readonly ILogger<NoStockProductHandlerService> _logger;
        private readonly ILarkErpApi _larkErpApi;
        private readonly IDetailsPageApi _detailsPageApi;
        private readonly StoreDbContext _storeDbContext;
        private readonly MapsterMapper.IMapper _mapper;

        public NoStockProductHandlerService(ILogger<NoStockProductHandlerService> logger, ILarkErpApi larkErpApi, StoreDbContext storeDbContext, IDetailsPageApi detailsPageApi, MapsterMapper.IMapper mapper)
        {
            _logger = logger;
            _larkErpApi = larkErpApi;
            _storeDbContext = storeDbContext;
            _detailsPageApi = detailsPageApi;
            _mapper = mapper;
        }

        /// <summary>
        /// 计划任务：每日无库存型号
        /// </summary>
        public async Task HandleDailyNoStockProduct()
        {
            // The query window runs from yesterday at midnight to today at midnight, both local
            // time.
            var now = DateTime.Now;
            var today = now.Date;

            // 偏一天
            var result = await _larkErpApi.GetNoStockStatisticAsync(
                startDate: today.AddDays(-1),
                endDate: today,
                null,null,null);

            // A null result, null Data, null Records or an empty list ends the run before any
            // transaction is opened.
            if (result is not { Data: { Records: {Count: >0} } })
            {
                return;
            }
            try
            {
                // 通过事务操作
                await _storeDbContext.BeginTranAsync();

                // Each mapped row is written by one of the two upserts below, whether or not it
                // finds a match.
                var dailyNoStockProducts = _mapper.Map<List<DailyNoStockProduct>>(result.Data.Records);
                var recommendedSpecialProducts = new List<StockFilter>();

                foreach (var noStockProduct in dailyNoStockProducts)
                {
                    noStockProduct.CreateTime = DateTime.Now;

                    // EasyBom 获取关联型号
                    var associates = await _detailsPageApi.GetAssociateAsync(new AssociateParameter()
                    {
                        PrePartNo = noStockProduct.PartNo,
                        Limit = 50
                    });

                    // Rows with no associates, or no exact match, keep the State and ProductId
                    // produced by the mapping.
                    if (associates != null && associates.Products?.Count > 0)
                    {
                        // Both part number and manufacturer must be equal under plain string
                        // equality, so a difference in case counts as no match.
                        var bomProduct = associates.Products?.FirstOrDefault(p => p.PartNo == noStockProduct.PartNo && p.MFG == noStockProduct.Manufacturer);

                        if (bomProduct != null)
                        {
                            noStockProduct.State = DailyNoStockProductState.CurCanRecommendImpSpecial;
                            // A null PID is stored as 0 here and in the stock filter entry.
                            noStockProduct.ProductId = bomProduct.PID ?? 0;

                            recommendedSpecialProducts.Add(new StockFilter()
                            {
                                ProductID = bomProduct.PID ?? 0,
                                PartNo = bomProduct.PartNo,
                                MFG = bomProduct.MFG,
                                LinkUrl = Common.Util.UrlUtil.GetUrl(new Product()
                                {
                                    ProductID = bomProduct.PID ?? 0,
                                    PartNo = bomProduct.PartNo,
                                    MFG = bomProduct.MFG
                                }, LinkLocation.Stock),
                                CreateTime = DateTime.Now,
                            });
                        }
                    }
                }

                // When nothing matched, this upserts an empty list; the daily rows are still
                // written next within the same transaction.
                await _storeDbContext.StockFilter.InsertOrUpdateAsync(recommendedSpecialProducts);

                await _storeDbContext.DailyNoStockProduct.InsertOrUpdateAsync(dailyNoStockProducts);

                await _storeDbContext.CommitAsync();
            }
            catch (Exception e)
            {
                // Rolling back before the rethrow discards the stock-filter upsert if the
                // daily-row upsert or the commit fails; `throw;` keeps the original stack trace.
                await _storeDbContext.RollbackTranAsync();
                throw;
            }
        }
    }

    public class ProductDescriptionService : IProductDescriptionService
    {
        private readonly ILogger<ProductDescriptionService> _logger;
        private readonly Repository.IRepository.IProductDescriptionRepository _productDescriptionRepository;
        private readonly Repository.IRepository.IProductDescriptionKeywordRepository _productDescriptionKeywordRepository;

        public ProductDescriptionService(ILogger<ProductDescriptionService> logger, Repository.IRepository.IProductDescriptionRepository productDescriptionRepository, Repository.IRepository.IProductDescriptionKeywordRepository productDescriptionKeywordRepository)
        {
            _logger = logger;
            _productDescriptionRepository = productDescriptionRepository;
            _productDescriptionKeywordRepository = productDescriptionKeywordRepository;
        }

        /// <summary>
        /// 计划任务：产品描述修改
        /// </summary>
        public async Task ReplaceProductDescriptionKeyword()
        {
            // The call gets a fixed cutoff date, page 1 and size 1000; a run handles only the rows
            // this call returns.
            var productDescriptionList = await _productDescriptionRepository.BeforeDateTimePage(new DateTime(2024, 9, 13),1,1000);
            foreach (var productDescriptions in productDescriptionList)
            {
                // A null decode result becomes an empty string, so such rows are skipped and keep
                // their stored values.
                string description = System.Web.HttpUtility.HtmlDecode(productDescriptions.Description) ?? "";
                if (description.IsNullOrEmpty())
                {
                    continue;
                }

                string faq = string.Empty;
                if (description.Contains("<p><strong>FAQs"))
                {
                    faq = description.Substring(description.IndexOf("<p><strong>FAQs", StringComparison.CurrentCultureIgnoreCase));
                    description = description.Substring(0, description.IndexOf("<p><strong>FAQs", StringComparison.CurrentCultureIgnoreCase));
                }

                // The keyword list is read once per description, but the repository is hit only
                // when the cache under this fixed key is empty; on a miss the list is cached for
                // 10 minutes.
                var productDescriptionKeywordList = Common.RedisService.Get<List<ProductDescriptionKeyword>>("ProductDescriptionKeyword");
                if (productDescriptionKeywordList.IsNullOrEmpty())
                {
                    productDescriptionKeywordList = await _productDescriptionKeywordRepository.GetAll();

                    Common.RedisService.Set("ProductDescriptionKeyword", productDescriptionKeywordList, TimeSpan.FromMinutes(10));
                }

                // 正则表达式：单词前后必须为空格
                string pattern = " {0} ";
                // 替换内容：超链接
                string urlElement = " <a href='{0}'>{1}</a> ";

                // Matches regex metacharacters so each one can be prefixed with a backslash; "C++"
                // becomes "C\+\+".
                Regex keywordRegex = new("[\\+\\-\\(\\)\\{\\}\\$\\*\\\\\\[\\]\\.\\?\\^\\|]");
                // Keeps only keywords found, ignoring case, with a space on each side. Each later
                // keyword is checked against the text as earlier keywords left it.
                productDescriptionKeywordList.Where(pdk =>
                {
                    // 关键词：如果含有特殊字符需要在前面加转义符
                    string keyword = keywordRegex.Replace(pdk.Keyword, match => @$"\{match.Value}");
                    // 不区分大小写
                    return Regex.IsMatch(description, string.Format(pattern, keyword), RegexOptions.IgnoreCase);
                }).ToList().ForEach(k =>
                {
                    string keyword = keywordRegex.Replace(k.Keyword, match => @$"\{match.Value}");
                    Regex regex = new(string.Format(pattern, keyword), RegexOptions.IgnoreCase);
                    string urlEle = string.Format(urlElement, k.RelatedUrl, keyword);

                    // When the description already matches the link pattern, the keyword is left
                    // alone. Otherwise, only the first case-insensitive occurrence is replaced,
                    // and the stored keyword spelling is used as the link text. Example: "use
                    // lm358 here" with keyword "LM358" and URL u becomes "use <a
                    // href='u'>LM358</a> here".
                    if (!Regex.IsMatch(description, urlEle))
                    {
                        // 替换超链接
                        description = regex.Replace(description, string.Format(urlElement, k.RelatedUrl, k.Keyword), 1);
                    }
                });

                // CreateTime is reset only on rows that reached this point.
                productDescriptions.Description = description + faq;
                productDescriptions.CreateTime = DateTime.Now;
            }
            // Saves the whole batch in one call, including rows skipped as empty.
            await _productDescriptionRepository.UpdateList(productDescriptionList);
        }
    }
}
