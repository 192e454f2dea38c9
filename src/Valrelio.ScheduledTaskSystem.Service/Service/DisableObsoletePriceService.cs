/*
 * Disables obsolete custom prices through the repository and logs how many rows were affected,
 * tagged with the task's method name.
 */
using Valrelio.ScheduledTaskSystem.Repository.IRepository;
using Valrelio.ScheduledTaskSystem.Service.IService;
using Microsoft.Extensions.Logging;

namespace Valrelio.ScheduledTaskSystem.Service.Service
{
    public class DisableObsoletePriceService : IDisableObsoletePriceService
    {
        private readonly ILogger<DisableObsoletePriceService> _logger;
        private readonly ICustomPriceRepository _customPriceRepository;

        public DisableObsoletePriceService(ILogger<DisableObsoletePriceService> logger, ICustomPriceRepository customPriceRepository)
        {
            _logger = logger;
            _customPriceRepository = customPriceRepository;
        }

        public async Task DisableObsoletePrice()
        {
            try
            {
                // The repository decides which prices are past their last day, and this method
                // only reports the row count it returns.
                var rows = await _customPriceRepository.DisableCustomPriceOverLastDay();
                _logger.LogInformation("执行任务{taskName}成功: {count}条!", nameof(IDisableObsoletePriceService.DisableObsoletePrice), rows);
            }
            catch (Exception e)
            {
                // Failures are logged and rethrown so the caller still sees them.
                _logger.LogError(e, e.Message);
                throw;
            }
        }
    }
}
