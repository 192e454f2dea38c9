/*
 * Cancels sales orders that are more than 15 hours old and still have status 1. It loads them
 * through the repository, sets each one to status 0 and saves the whole list in one update call.
 * Any failure is logged and rethrown to the caller.
 */
using Valrelio.ScheduledTaskSystem.Repository.IRepository;
using Valrelio.ScheduledTaskSystem.Service.IService;
using Microsoft.Extensions.Logging;

namespace Valrelio.ScheduledTaskSystem.Service.Service;

public class CancelSalesOrderService : ICancelSalesOrderService
{
    private readonly ILogger<CancelSalesOrderService> _logger;
    private readonly ISalesOrderRepository _salesOrderRepository;

    public CancelSalesOrderService(ILogger<CancelSalesOrderService> logger, ISalesOrderRepository salesOrderRepository)
    {
        _logger = logger;
        _salesOrderRepository = salesOrderRepository;
    }

    /// <summary>
    /// 取消订单：
    ///15小时到期还未支付的订单取消掉
    /// </summary>
    public async Task CancelSalesOrder()
    {
        try
        {
            // The cutoff is in local time, so a run at 20:00 selects orders created before 05:00
            // the same day.
            var date = DateTime.Now.AddHours(-15);
            var list = await _salesOrderRepository.GetSalesOrderList(a=>a.CreateTime<date && a.OrderStatus==1);
            list.ForEach(o => o.OrderStatus = 0);
            await _salesOrderRepository.UpdateSalesOrdersStatus(list);
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            // Rethrowing lets the scheduler see the failure after it has been logged.
            throw;
        }
    }
}
