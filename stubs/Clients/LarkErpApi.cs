// Stand-in for the LarkErp.HttpApi client (not served here): one HTTP call to the ERP's no-stock statistic
// at the base address the program gives it (appsettings LarkErpApi).
using LarkErp.HttpApi.IApi;
using ZenleDor.DataCenter.HttpApi;

namespace LarkErp.HttpApi
{
    public class LarkErpApi(HttpClient http) : ILarkErpApi
    {
        public Task<NoStockStatisticResult> GetNoStockStatisticAsync(DateTime? startDate, DateTime? endDate, int? pageIndex, int? pageSize, string? keyword) =>
            http.GetJsonAsync<NoStockStatisticResult>($"nostock?startDate={startDate:yyyy-MM-dd HH:mm:ss}&endDate={endDate:yyyy-MM-dd HH:mm:ss}" +
                                                      $"&pageIndex={pageIndex}&pageSize={pageSize}&keyword={Uri.EscapeDataString(keyword ?? "")}");
    }

    public class NoStockStatisticResult { public NoStockStatisticPage? Data { get; set; } }
    public class NoStockStatisticPage { public List<NoStockStatisticRecord> Records { get; set; } = new(); }

    /// <summary>询价无库存的型号</summary>
    public class NoStockStatisticRecord
    {
        public string? PartNo { get; set; }
        public string? Brand { get; set; }
        public int InquiryCount { get; set; }
    }
}

namespace LarkErp.HttpApi.IApi
{
    public interface ILarkErpApi
    {
        Task<NoStockStatisticResult> GetNoStockStatisticAsync(DateTime? startDate, DateTime? endDate, int? pageIndex, int? pageSize, string? keyword);
    }
}
