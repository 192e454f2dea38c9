using Valrelio.ScheduledTaskSystem.Repository.IRepository;
using Valrelio.ScheduledTaskSystem.Repository.Repository;
using Microsoft.Extensions.Logging;
using Valrelio.ScheduledTaskSystem.Model.Entity;
using Valrelio.ScheduledTaskSystem.Model.Enum;
using Valrelio.ScheduledTaskSystem.Service.IService;

namespace Valrelio.ScheduledTaskSystem.Service.Service
{
    public class DisplayStoreCustomPriceService : IDisplayStoreCustomPriceService
    {
        private readonly IDisplayStoreCustomPriceRepository _displayStoreCustomPriceRepository;

        private readonly ICustomPriceRepository _customPriceRepository;

        private readonly IRfqOrderRepository _orderRepository;

        private readonly ILogger<IDisplayStoreCustomPriceService> _logger;

        /// <summary>
        /// Static, so it is shared by every instance in the process and at most one Process runs at
        /// a time.
        /// </summary>
        private static readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public DisplayStoreCustomPriceService(IDisplayStoreCustomPriceRepository displayStoreCustomPriceRepository,
            ICustomPriceRepository customPriceRepository,
            IRfqOrderRepository orderRepository,
            ILogger<IDisplayStoreCustomPriceService> logger)
        {
            _displayStoreCustomPriceRepository = displayStoreCustomPriceRepository;
            _customPriceRepository = customPriceRepository;
            _orderRepository = orderRepository;
            _logger = logger;
        }

        public async Task Process()
        {
            // A zero timeout makes an overlapping call return at once and not wait. This return
            // sits before the try, so the finally never releases a slot this call did not take.
            if (!await _semaphore.WaitAsync(TimeSpan.Zero))
            {
                return;
            }

            try
            {

                var displayStoreCustomPriceList = await _displayStoreCustomPriceRepository.GetDisplayStoreCustomPriceList();
                if (displayStoreCustomPriceList.Count == 0)
                {
                    return;
                }

                var random = new Random();
                foreach (var x in displayStoreCustomPriceList)
                {
                    // Next excludes 21, so the margin is a whole percent from 10% to 20%. For
                    // example, 5.00 with 0.15 becomes 5.75.
                    var margin = random.Next(10, 21) / 100.00M;
                    var basePrice = x.BasePrice * (1 + margin);
                    var customPrice = await _customPriceRepository.GetByPartNoMFG(x.PartNo, x.MFG);
                    if (customPrice is null)
                    {
                        var order = await _orderRepository.GetRfqOrderByParam(x.DetailId, x.PartNo, x.MFG);
                        customPrice = new Model.Entity.JAKMS_New.CustomPrice()
                        {
                            ProductID = order.ProductID.Value,
                            PartNo = x.PartNo,
                            MFG = x.MFG,
                            PriceModel = (int)PriceModelEnum.Formula,
                            BaseQty = x.BaseQTY,
                            BasePrice = basePrice,
                            Currency = x.CurrencyName,
                            UpdateTime = DateTime.Now,
                            EnabledQty = false,
                            EnabledPrice = true,
                            MarkNoStock = x.NoStock,
                        };
                        await _customPriceRepository.InsertCustomPrice(customPrice);
                    }
                    else
                    {
                        customPrice.Currency = x.CurrencyName;
                        customPrice.BaseQty = x.BaseQTY;
                        customPrice.BasePrice = basePrice;
                        customPrice.UpdateTime = DateTime.Now;
                        customPrice.EnabledQty = false;
                        customPrice.EnabledPrice = true;
                        customPrice.MarkNoStock = x.NoStock;
                        // Only existing prices get MallQty zeroed for NoStock. New prices leave it
                        // unset.
                        if (x.NoStock)
                        {
                            customPrice.EnabledQty = false;
                            customPrice.MallQty = 0;
                        }
                        await _customPriceRepository.UpdateCustomPrice(customPrice);
                    }
                }

                // Rows are marked handled only after every row has been written. An exception
                // skips this step, so the whole batch runs again next time with new random
                // margins.
                await _displayStoreCustomPriceRepository.UpdateDisplayStoreCustomPriceState(displayStoreCustomPriceList.Select(o => o.Id).ToList(), (int)DisplayStoreStateEnum.Handled);
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                throw;
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }
}
