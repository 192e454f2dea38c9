// Stand-in for the EasyBom.DataCenter.HttpApi client (not served here): one HTTP call to EasyBom's associate search
// at the base address the program gives it (appsettings EasyBomApi).
using EasyBom.DataCenter.HttpApi.IApi;
using EasyBom.DataCenter.Model;
using ZenleDor.DataCenter.HttpApi;

namespace EasyBom.DataCenter.HttpApi
{
    public class DetailsPageApi(HttpClient http) : IDetailsPageApi
    {
        public Task<AssociateResult> GetAssociateAsync(AssociateParameter parameter) => http.PostJsonAsync<AssociateResult>("associate", parameter);
    }
}

namespace EasyBom.DataCenter.HttpApi.IApi
{
    public interface IDetailsPageApi
    {
        /// <summary>型号以 PrePartNo 开头的产品，最多 Limit 个</summary>
        Task<AssociateResult> GetAssociateAsync(AssociateParameter parameter);
    }
}

namespace EasyBom.DataCenter.Model
{
    public class AssociateParameter { public string? PrePartNo { get; set; } public int Limit { get; set; } }
    public class AssociateResult { public List<AssociateProduct> Products { get; set; } = new(); }
    public class AssociateProduct { public int? PID { get; set; } public string? PartNo { get; set; } public string? MFG { get; set; } }
}
