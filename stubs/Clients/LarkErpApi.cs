// Stand-in for the LarkErp.HttpApi client (not served here): one HTTP call to the ERP's no-stock statistic
// at the base address the program gives it (appsettings LarkErpApi).
using LarkErp.HttpApi.IApi;

namespace LarkErp.HttpApi
{
    public class LarkErpApi(HttpClient http) : ILarkErpApi
    {
        public async Task<NoStockStatisticResult> GetNoStockStatisticAsync(DateTime? startDate, DateTime? endDate, int? pageIndex, int? pageSize, string? keyword)
        {
            var query = $"nostock?startDate={startDate:yyyy-MM-dd HH:mm:ss}&endDate={endDate:yyyy-MM-dd HH:mm:ss}&pageIndex={pageIndex}&pageSize={pageSize}&keyword={Uri.EscapeDataString(keyword ?? "")}";
            var response = await http.GetAsync(query);
            response.EnsureSuccessStatusCode();
            return (await System.Text.Json.JsonSerializer.DeserializeAsync<NoStockStatisticResult>(await response.Content.ReadAsStreamAsync()))!;
        }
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
