/*
 * Provides shared pricing helpers: cached reads of store and statistic settings, currency
 * conversion through per-currency RMB rate entries, and building a product's quantity price tiers.
 * CalcProductGrads is the entry point for tiers. Custom prices in formula mode go through
 * CalcGrads, which picks a PriceFormula by the base price converted to CNY and passes it to
 * GetPriceGradsList. Other prices go through ConvertPriceObjToGrads. The tiers are then
 * discounted, trimmed to the product's MOQ and written back onto the same product object. Exchange
 * rates and price formulas come from RedisService when the caller passes none, while the two
 * settings fall back to the repositories on a cache miss and refill the cache.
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
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valrelio.ScheduledTaskSystem.Service.Service
{
    public class CommonService : ICommonService
    {
        private readonly ILogger<CommonService> _logger;
        private readonly ICommonRepository _commonRepository;
        private readonly IStatisticRepository _statisticRepository;
        public CommonService(ILogger<CommonService> logger, ICommonRepository commonRepository, IStatisticRepository statisticRepository)
        {
            _logger = logger;
            _commonRepository = commonRepository;
            _statisticRepository = statisticRepository;
        }

        /// <summary>
        /// 获取商城设置
        /// </summary>
        public async Task<Setting> GetSettingAsync()
        {
            try
            {
                // Cache-aside read: a hit under "Setting" returns at once, and a miss loads from
                // the repository and stores the result under the same key. Any exception is logged
                // and rethrown, so callers still see the failure.
                var settings = RedisService.Get<Setting>("Setting");
                if (settings != null)
                {
                    return settings;
                }
                settings = await _commonRepository.GetSetting();
                RedisService.Set("Setting", settings);
                return settings;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                throw;
            }
        }

        public async Task<StatisticSettingDto?> GetStatisticSetting(StatisticPeriodTypeEnum statisticPeriodType)
        {
            try
            {
                // The whole statistic setting list is cached under one key, so one repository load
                // serves every period type. The entry is matched by the enum's integer value, and
                // null comes back when no entry has that period type.
                var setting = RedisService.Get<List<StatisticSettingDto>>("StatisticSetting");
                if (setting != null)
                {
                    return setting.FirstOrDefault(s => s.StatisticPeriodType == statisticPeriodType.ToInt());
                }
                setting = await _statisticRepository.GetStatisticSetting();
                RedisService.Set("StatisticSetting", setting);
                return setting.FirstOrDefault(s => s.StatisticPeriodType == statisticPeriodType.ToInt());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// 计算两种货币兑换率
        /// </summary>
        /// <param name="fromCurrency">原始货币</param>
        /// <param name="toCurrency">要换算货币</param>
        public async Task<decimal> CalcExchangeRate(string fromCurrency, string toCurrency, List<ExchangeRate>?exchangeRateList=null)
        {
            // Stays 0 when a needed rate entry is missing or the divisor rate is 0, so callers get
            // 0 rather than an exception for unknown currencies.
            var exchangeRate = 0.00M;
            // Same-currency conversions return 1 before the rate list is ever read.
            if (fromCurrency == toCurrency)
            {
                return 1;
            }
            // Callers converting many prices can pass a preloaded list to skip a Redis read per
            // call.
            if (exchangeRateList==null)
            {
                exchangeRateList = RedisService.Get<List<ExchangeRate>>("ExchangeRate");
            }
            // Each entry's rate is read as RMB per unit of that currency. The entry's Rate is used
            // once the current time is past its ExcuteTime; before that its LastRate is used.
            // Example: Rate 7.2 with ExcuteTime already passed, so USD to RMB gives 7.2.
            if (fromCurrency != Currency.RMB.ToString() && toCurrency == Currency.RMB.ToString())
            {
                var fromCurrencyExchangeRateObj = exchangeRateList.FirstOrDefault(a => a.Currency == fromCurrency);
                var fromCurrencyExchangeRate = fromCurrencyExchangeRateObj == null ? 0 : DateTime.Now > fromCurrencyExchangeRateObj.ExcuteTime.ToDateTime() ? fromCurrencyExchangeRateObj.Rate.ToDecimal() : fromCurrencyExchangeRateObj.LastRate.ToDecimal();
                if (fromCurrencyExchangeRateObj!= null)
                {
                    exchangeRate = fromCurrencyExchangeRate;
                }
            }
            // RMB to another currency inverts that currency's rate. Example: a rate of 8 gives 1/8
            // = 0.125. The zero check keeps this from dividing by zero.
            if (fromCurrency == Currency.RMB.ToString() && toCurrency != Currency.RMB.ToString())
            {
                var toCurrencyExchangeRateObj = exchangeRateList.FirstOrDefault(a => a.Currency == toCurrency);
                var toCurrencyExchangeRate = toCurrencyExchangeRateObj == null ? 0 : DateTime.Now > toCurrencyExchangeRateObj.ExcuteTime.ToDateTime() ? toCurrencyExchangeRateObj.Rate.ToDecimal() : toCurrencyExchangeRateObj.LastRate.ToDecimal();
                if (toCurrencyExchangeRateObj != null && toCurrencyExchangeRate != 0)
                {
                    exchangeRate =  1 / toCurrencyExchangeRate;
                }
            }
            // Two non-RMB currencies convert through RMB by taking the ratio of their rates.
            // Example: from 7.2 to 0.05 gives 7.2 / 0.05 = 144. Both entries must exist and the
            // divisor must be non-zero.
            if (fromCurrency != Currency.RMB.ToString() && toCurrency != Currency.RMB.ToString())
            {
                var fromCurrencyExchangeRateObj = exchangeRateList.FirstOrDefault(a => a.Currency == fromCurrency);
                var toCurrencyExchangeRateObj = exchangeRateList.FirstOrDefault(a => a.Currency == toCurrency);
                var toCurrencyExchangeRate = toCurrencyExchangeRateObj == null ? 0 : DateTime.Now > toCurrencyExchangeRateObj.ExcuteTime.ToDateTime() ? toCurrencyExchangeRateObj.Rate.ToDecimal() : toCurrencyExchangeRateObj.LastRate.ToDecimal();
                if (fromCurrencyExchangeRateObj != null && toCurrencyExchangeRateObj!=null && toCurrencyExchangeRate != 0)
                {
                    var fromCurrencyExchangeRate = DateTime.Now > fromCurrencyExchangeRateObj.ExcuteTime.ToDateTime() ? fromCurrencyExchangeRateObj.Rate.ToDecimal() : fromCurrencyExchangeRateObj.LastRate.ToDecimal();
                    exchangeRate = fromCurrencyExchangeRate / toCurrencyExchangeRate;
                }
            }
            return exchangeRate;
        }


        /// <summary>
        /// Takes the tiers from either a pricing formula or the price object's own slots, applies
        /// the product discount and the MOQ trim, and then mutates and returns the same product
        /// instance. A custom price whose model is neither Formula nor Grads leaves the list empty,
        /// so the product comes back unchanged.
        /// </summary>
        public async Task<ProductDto> CalcProductGrads(ProductDto product,AbstractPrice priceObject, List<PriceFormula>? priceFormulaList, decimal? baseToTargetExchangeRate, decimal? baseToCNYExchangeRate = null, int decimals = 5)
        {
            var gradsList = new List<PriceGradsDto>();
            if (priceObject is CustomPrice)
            {
                var customPrice = (CustomPrice)priceObject;
                //公式
                if (customPrice.PriceModel == (int)PriceModelEnum.Formula)
                {
                    // Formula pricing needs two rates. BaseToCNYExchangeRate picks the formula
                    // band, and BaseToTargetExchangeRate converts the tier prices into the target
                    // currency.
                    var pricing = new ProductPricingBasisDto();
                    pricing.BasePrice = customPrice.BasePrice;
                    pricing.BaseQty = customPrice.BaseQty;
                    pricing.Currency = product.Currency;
                    pricing.BaseToCNYExchangeRate = baseToCNYExchangeRate;
                    pricing.BaseToTargetExchangeRate = baseToTargetExchangeRate;
                    gradsList = CalcGrads(pricing: pricing, priceFormulaList, decimals)?.GradsList;
                }
                //阶梯
                if (customPrice.PriceModel == (int)PriceModelEnum.Grads)
                {
                    gradsList = ConvertPriceObjToGrads(priceObject, baseToTargetExchangeRate, decimals);
                }
            }
            else
            {
                gradsList = ConvertPriceObjToGrads(priceObject, baseToTargetExchangeRate, decimals);
            }
            // Discount is read on a 10-point scale and applies only strictly between 0 and 10.
            // OPrice keeps the undiscounted price. Example: Price 2.00 with Discount 8 gives 2.00
            // * 8 / 10 = 1.60.
            if (product.Discount.ToDecimal() > 0 && product.Discount.ToDecimal() < 10)
            {
                gradsList.ForEach(a =>
                {
                    a.OPrice = a.Price;
                    a.Price = decimal.Round((a.Price * product.Discount / 10).ToDecimal(), decimals, MidpointRounding.AwayFromZero);
                });
            }

            if (gradsList != null && gradsList.Any())
            {
                int moq = product.MOQ.ToInt();
                int spq = product.SPQ.ToInt();
                // MOQ is raised to the first tier's quantity when it is lower, so the product
                // never advertises an order size below the cheapest tier's start.
                if (product.MOQ.ToInt() < gradsList[0].Qty.ToInt())
                {
                    moq = gradsList[0].Qty.ToInt();
                }
                product.MOQ = moq;
                // The tiers are in ascending Qty order here, so removing every tier before the
                // last one whose Qty is at most MOQ makes the MOQ-covering tier first. Example:
                // tiers 1, 10 and 100 with MOQ 50 give index 1, and tiers 10 and 100 remain.
                var index = gradsList.FindLastIndex(a => a.Qty.ToInt() <= moq);
                if (index >= 1)
                {
                    gradsList.RemoveRange(0, index);
                }
                // The last tier has the largest quantity and is taken as the lowest price and the
                // maximum quantity.
                var last = gradsList[gradsList.Count - 1];
                if (product.Discount.ToDecimal() > 0)
                {
                    // Falls back to Price when OPrice was never set, which happens when Discount
                    // is 10 or more.
                    product.OLowestPrice = (last.OPrice ?? last.Price).ToDecimal();
                }
                product.LowestPrice = last.Price.ToDecimal();
                product.MaxQty = last.Qty.ToInt();
                product.GradsList = gradsList;
                product.GradsJson = gradsList.ToJson();
            }
            return product;
        }


        /// <summary>
        /// Reads up to eight quantity/price slots in slot order. A slot with a non-positive
        /// quantity or price is skipped. Each price is multiplied by exchangeRate and rounded to
        /// decimals places, with halves rounded away from zero.
        /// </summary>
        List<PriceGradsDto> ConvertPriceObjToGrads(AbstractPrice priceObject,decimal? exchangeRate=1, int decimals = 5)
        {
            var gradsList = new List<PriceGradsDto>();
            if (priceObject!=null)
            {
                if (priceObject.Qty1.ToInt() > 0 && priceObject.Price1.ToDecimal() > 0)
                {
                    gradsList.Add(new PriceGradsDto
                    {
                        Qty = priceObject.Qty1,
                        Price = decimal.Round(priceObject.Price1.ToDecimal() * exchangeRate.ToDecimal(), decimals, MidpointRounding.AwayFromZero)
                    });
                }
                if (priceObject.Qty2.ToInt() > 0 && priceObject.Price2.ToDecimal() > 0)
                {
                    gradsList.Add(new PriceGradsDto
                    {
                        Qty = priceObject.Qty2,
                        Price = decimal.Round(priceObject.Price2.ToDecimal() * exchangeRate.ToDecimal(), decimals, MidpointRounding.AwayFromZero)
                    });
                }
                if (priceObject.Qty3.ToInt() > 0 && priceObject.Price3.ToDecimal() > 0)
                {
                    gradsList.Add(new PriceGradsDto
                    {
                        Qty = priceObject.Qty3,
                        Price = decimal.Round(priceObject.Price3.ToDecimal() * exchangeRate.ToDecimal(), decimals, MidpointRounding.AwayFromZero)
                    });
                }
                if (priceObject.Qty4.ToInt() > 0 && priceObject.Price4.ToDecimal() > 0)
                {
                    gradsList.Add(new PriceGradsDto
                    {
                        Qty = priceObject.Qty4,
                        Price = decimal.Round(priceObject.Price4.ToDecimal() * exchangeRate.ToDecimal(), decimals, MidpointRounding.AwayFromZero)
                    });
                }
                if (priceObject.Qty5.ToInt() > 0 && priceObject.Price5.ToDecimal() > 0)
                {
                    gradsList.Add(new PriceGradsDto
                    {
                        Qty = priceObject.Qty5,
                        Price = decimal.Round(priceObject.Price5.ToDecimal() * exchangeRate.ToDecimal(), decimals, MidpointRounding.AwayFromZero)
                    });
                }
                if (priceObject.Qty6.ToInt() > 0 && priceObject.Price6.ToDecimal() > 0)
                {
                    gradsList.Add(new PriceGradsDto
                    {
                        Qty = priceObject.Qty6,
                        Price = decimal.Round(priceObject.Price6.ToDecimal() * exchangeRate.ToDecimal(), decimals, MidpointRounding.AwayFromZero)
                    });
                }
                if (priceObject.Qty7.ToInt() > 0 && priceObject.Price7.ToDecimal() > 0)
                {
                    gradsList.Add(new PriceGradsDto
                    {
                        Qty = priceObject.Qty7,
                        Price = decimal.Round(priceObject.Price7.ToDecimal() * exchangeRate.ToDecimal(), decimals, MidpointRounding.AwayFromZero)
                    });
                }
                if (priceObject.Qty8.ToInt() > 0 && priceObject.Price8.ToDecimal() > 0)
                {
                    gradsList.Add(new PriceGradsDto
                    {
                        Qty = priceObject.Qty8,
                        Price = decimal.Round(priceObject.Price8.ToDecimal() * exchangeRate.ToDecimal(), decimals, MidpointRounding.AwayFromZero)
                    });
                }
            }
            // The slots may be filled out of order, and the sort gives callers ascending
            // quantities, which the MOQ trim and the last-tier lookup rely on.
            gradsList = gradsList.OrderBy(a => a.Qty).ToList();
            return gradsList;
        }

        /// <summary>
        /// 计算阶梯价格
        /// </summary>
        private ProductPricingBasisDto CalcGrads(ProductPricingBasisDto pricing,List<PriceFormula>? priceFormulaList=null, int decimals = 5)
        {
            // Price formulas come from Redis only when the caller passed none.
            if (priceFormulaList == null)
            {
                priceFormulaList = RedisService.Get<List<PriceFormula>>("PriceFormula");
            }
            // The base price is converted to CNY to compare it against the formula bands. If
            // either operand is null the product is null, every comparison below is false, and no
            // formula matches.
            var BMBasePrice = pricing.BasePrice * pricing.BaseToCNYExchangeRate;
            var gradsList = new List<PriceGradsDto>();
            // Formulas are tried in list order and the first matching band wins through break.
            // When none matches, GradsList is set to an empty list.
            foreach (var priceFormula in priceFormulaList)
            {
                //SPValue：0，ECOTag：<
                //SCOTag：非Null，SPValue>0,ECOTag：非Null，EPValue>0
                //SCOTag：非Null，SPValue>0,ECOTag：非Null，EPValue>0
                //SCOTag：<=，旧价格值>=SPValue,ECOTag：非Null，EPValue>0并且ECOTag：<=，旧价格值<=EPValue
                //SPValue：0，ECOTag：非Null,EPValue>0并且ECOTag：>，旧价格值>EPValue
                if (string.IsNullOrEmpty(priceFormula.SCOTag) && priceFormula.SPValue.ToDecimal() == 0 && !string.IsNullOrEmpty(priceFormula.ECOTag) && priceFormula.EPValue.ToDecimal() > 0 && priceFormula.ECOTag == "<")
                {
                    // Band "below EPValue", with no start tag and SPValue 0. Example: base 5 at
                    // CNY rate 7 gives 35, which matches EPValue 50.
                    if (BMBasePrice < priceFormula.EPValue.ToDecimal())
                    {
                        gradsList = GetPriceGradsList(pricing, priceFormula,decimals);
                        break;
                    }
                }
                else if (!string.IsNullOrEmpty(priceFormula.SCOTag) && priceFormula.SPValue.ToDecimal() > 0
                    && !string.IsNullOrEmpty(priceFormula.ECOTag) && priceFormula.EPValue.ToDecimal() > 0 && priceFormula.SCOTag == "<=")
                {
                    // Closed band SPValue <= price <= EPValue, which needs "<=" as both the start
                    // and end tags.
                    if (BMBasePrice >= priceFormula.SPValue.ToDecimal() && priceFormula.ECOTag == "<=" && BMBasePrice <= priceFormula.EPValue.ToDecimal())
                    {
                        gradsList = GetPriceGradsList(pricing, priceFormula, decimals);
                        break;
                    }
                }
                else if (string.IsNullOrEmpty(priceFormula.SCOTag) && priceFormula.SPValue.ToDecimal() == 0
                    && !string.IsNullOrEmpty(priceFormula.ECOTag) && priceFormula.EPValue.ToDecimal() > 0 && priceFormula.ECOTag == ">")
                {
                    // Band "above EPValue", with no start tag and SPValue 0.
                    if (BMBasePrice > priceFormula.EPValue.ToDecimal())
                    {
                        gradsList = GetPriceGradsList(pricing, priceFormula, decimals);
                        break;
                    }
                }
            }
            pricing.GradsList = gradsList;
            return pricing;
        }

        /// <summary>
        /// Builds tiers from the formula's rates relative to the base quantity: the tier containing
        /// BaseQty gets the converted base price, and each step to a neighbouring tier multiplies
        /// or divides by a rate.
        /// </summary>
        List<PriceGradsDto> GetPriceGradsList(ProductPricingBasisDto pricing, PriceFormula priceFormula, int decimals = 5)
        {
            var gradsList = new List<PriceGradsDto>();
            // A non-positive base price or base quantity yields no tiers at all.
            if (pricing.BasePrice.ToDecimal()<=0 || pricing.BaseQty.ToInt()<=0)
            {
                return gradsList;
            }
            var formulaItemList = new List<PriceFormulaItemDto>();
            // Only slots with a positive quantity become items, and item order follows slot order,
            // not quantity order.
            if (priceFormula.Qty1.ToInt() > 0)
            {
                formulaItemList.Add(new PriceFormulaItemDto { Qty = priceFormula.Qty1, Rate = priceFormula.Rate1 });
            }
            if (priceFormula.Qty2.ToInt() > 0)
            {
                formulaItemList.Add(new PriceFormulaItemDto { Qty = priceFormula.Qty2, Rate = priceFormula.Rate2 });
            }
            if (priceFormula.Qty3.ToInt() > 0)
            {
                formulaItemList.Add(new PriceFormulaItemDto { Qty = priceFormula.Qty3, Rate = priceFormula.Rate3 });
            }
            if (priceFormula.Qty4.ToInt() > 0)
            {
                formulaItemList.Add(new PriceFormulaItemDto { Qty = priceFormula.Qty4, Rate = priceFormula.Rate4 });
            }
            if (priceFormula.Qty5.ToInt() > 0)
            {
                formulaItemList.Add(new PriceFormulaItemDto { Qty = priceFormula.Qty5, Rate = priceFormula.Rate5 });
            }
            if (priceFormula.Qty6.ToInt() > 0)
            {
                formulaItemList.Add(new PriceFormulaItemDto { Qty = priceFormula.Qty6, Rate = priceFormula.Rate6 });
            }
            if (priceFormula.Qty7.ToInt() > 0)
            {
                formulaItemList.Add(new PriceFormulaItemDto { Qty = priceFormula.Qty7, Rate = priceFormula.Rate7 });
            }
            if (priceFormula.Qty8.ToInt() > 0)
            {
                formulaItemList.Add(new PriceFormulaItemDto { Qty = priceFormula.Qty8, Rate = priceFormula.Rate8 });
            }
            // The anchor is the last item whose Qty is at most BaseQty. FindLastIndex gives -1
            // when none qualifies, which is clamped to 0 so the first item becomes the anchor.
            var index = Math.Max(formulaItemList.FindLastIndex(a => pricing.BaseQty >= a.Qty.ToInt()), 0);
            for (int i = 0; i < formulaItemList.Count; i++)
            {
                // Every tier starts again from the base price in the target currency before the
                // rates are applied.
                decimal? price = pricing.BasePrice * pricing.BaseToTargetExchangeRate;
                // Tiers before the anchor are multiplied by the rates of items i through index-1.
                // Example: rates 1.2, 1.1 and 1.05 with anchor 1 and base 2 give tier 0 the price
                // 2 * 1.2 = 2.4.
                if (i < index)
                {
                    for (int j = index - i, n = 1; n <= j; n++)
                    {
                        price = price * formulaItemList[index - n].Rate;
                    }
                }
                else if (i > index)
                {
                    // Tiers after the anchor are divided by the rates of items index through i-1.
                    // Example: continuing with the same rates, tier 2 becomes 2 / 1.1 = 1.81818 at
                    // 5 decimals, and the anchor tier stays at 2.
                    for (int j = i - index, n = 0; n < j; n++)
                    {
                        price = price / formulaItemList[index + n].Rate;
                    }
                }
                // Each tier is rounded on its own from the unrounded chain, so rounding errors do
                // not add up across the steps.
                price = decimal.Round(price.ToDecimal(), decimals,MidpointRounding.AwayFromZero);
                gradsList.Add(new PriceGradsDto { Qty = formulaItemList[i].Qty, Price = price });
            }
            return gradsList;
        }


    }
}
