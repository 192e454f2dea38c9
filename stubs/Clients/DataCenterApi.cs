// Stand-in for the ZenleDor.DataCenter.HttpApi client (not served here): each method is one HTTP call to the data center
// at the base address the program gives it (appsettings DataCenterApi).
using ZenleDor.DataCenter.HttpApi.IApi;
using ZenleDor.DataCenter.Model;

namespace ZenleDor.DataCenter.HttpApi
{
    public class DataCenterApi(HttpClient http) : ISearchPageApi, IPriceApi, IProductApi
    {
        public Task<AttributeSyncResult> GetAttributeSyncV2Async(AttributeSyncParameter parameter) => http.PostJsonAsync<AttributeSyncResult>("attribute/sync", parameter);
        public Task<AttributeValueResult> GetAttrValueByNameAsync(AttributeSyncParameterV2 parameter) => http.PostJsonAsync<AttributeValueResult>("attribute/values", parameter);
        public Task<StockPriceListDto> GetStockPriceV2Async(StockPriceParam parameter) => http.PostJsonAsync<StockPriceListDto>("price/stock", parameter);
        public Task<List<ProductResponse>> GetProductsAsync(ProductRequstModel parameter) => http.PostJsonAsync<List<ProductResponse>>("products", parameter);
    }

    internal static class JsonHttp
    {
        public static async Task<T> PostJsonAsync<T>(this HttpClient http, string path, object body) =>
            await ReadAsync<T>(await http.PostAsync(path, new StringContent(System.Text.Json.JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json")));

        public static async Task<T> GetJsonAsync<T>(this HttpClient http, string path) => await ReadAsync<T>(await http.GetAsync(path));

        private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
        {
            response.EnsureSuccessStatusCode();
            return (await System.Text.Json.JsonSerializer.DeserializeAsync<T>(await response.Content.ReadAsStreamAsync()))!;
        }
    }
}

namespace ZenleDor.DataCenter.HttpApi.IApi
{
    public interface ISearchPageApi
    {
        Task<AttributeSyncResult> GetAttributeSyncV2Async(AttributeSyncParameter parameter);
        Task<AttributeValueResult> GetAttrValueByNameAsync(AttributeSyncParameterV2 parameter);
    }

    public interface IPriceApi
    {
        Task<StockPriceListDto> GetStockPriceV2Async(StockPriceParam parameter);
    }

    public interface IProductApi
    {
        Task<List<ProductResponse>> GetProductsAsync(ProductRequstModel parameter);
    }
}

namespace ZenleDor.DataCenter.Model
{
    public class AttributeSyncParameter { public int CategoryID { get; set; } }
    public class AttributeSyncResult { public List<AttributeItem> Attributes { get; set; } = new(); }
    public class AttributeItem { public string AttrName { get; set; } = ""; }
    public class AttributeSyncParameterV2 { public int CategoryID { get; set; } public string AttrName { get; set; } = ""; }
    public class AttributeValueResult { public List<AttributeValueItem> AttributesValues { get; set; } = new(); }
    public class AttributeValueItem { public string AttrValue { get; set; } = ""; }

    public class StockPriceParam { public int LastID { get; set; } public int Limit { get; set; } }

    public class StockPriceListDto
    {
        public int? LastID { get; set; }
        public List<StockPriceDto> StockPriceArray { get; set; } = new();
    }

    public class StockPriceDto
    {
        public int? PID { get; set; }
        public int? MFGID { get; set; }
        public string? MFGPartNo { get; set; }
        public string? MFG { get; set; }
        public int? Stock { get; set; }
        public string? Currency { get; set; }
        public List<StepPriceDto> StepPrice { get; set; } = new();
    }

    public class StepPriceDto { public int? Qty { get; set; } public decimal? Price { get; set; } }

    public class ProductRequstModel { public List<ProductRequst> ProductRequsts { get; set; } = new(); }
    public class ProductRequst { public int? PID { get; set; } public string? MFG { get; set; } public string? MFGPartNo { get; set; } }

    public class ProductResponse
    {
        public int? PID { get; set; }
        public string? MFGPartNo { get; set; }
        public string? MFG { get; set; }
        public string? PicUrl { get; set; }
        /// <summary>主分类</summary>
        public int? ParentID { get; set; }
    }
}
