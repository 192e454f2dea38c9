using Microsoft.Extensions.DependencyInjection;
using Valrelio.ElasticSearch.Model;
using Valrelio.ScheduledTaskSystem.Model.Dto;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;
using Valrelio.ScheduledTaskSystem.Service.IService;

namespace Valrelio.ScheduledTaskSystem.Tests;

[Collection("program")]
public class CommonServiceTests(ProgramFixture program)
{
    /// <summary>
    /// A fresh scope per use, so scoped services are not carried from one case to the next.
    /// </summary>
    private ICommonService Common => program.Services.CreateScope().ServiceProvider.GetRequiredService<ICommonService>();

    private static readonly List<ExchangeRate> Rates =
    [
        new() { Currency = "USD", Rate = 7.2M, LastRate = 7.0M, ExcuteTime = DateTime.Now.AddDays(-1) },
        new() { Currency = "EUR", Rate = 7.8M, LastRate = 7.6M, ExcuteTime = DateTime.Now.AddDays(1) },
    ];

    [Theory]
    [InlineData("USD", "USD", 1)]
    [InlineData("USD", "RMB", 7.2)] // to RMB
    [InlineData("EUR", "RMB", 7.6)] // a rate whose ExcuteTime is still ahead uses LastRate
    [InlineData("RMB", "USD", 1 / 7.2)] // from RMB
    [InlineData("EUR", "USD", 7.6 / 7.2)] // between two other currencies
    [InlineData("JPY", "RMB", 0)] // no rate
    [InlineData("USD", "JPY", 0)]
    public async Task CalcExchangeRate(string from, string to, double expected)
    {
        // Compared to ten decimal places, since the expected values come in as doubles.
        Assert.Equal((decimal)expected, await Common.CalcExchangeRate(from, to, Rates), 10);
    }

    [Fact]
    public async Task CalcProductGrads_FormulaBreaksFromBasePriceAndQuantity()
    {
        var formula = new PriceFormula { ECOTag = "<", EPValue = 1000, Qty1 = 1, Rate1 = 1.2M, Qty2 = 10, Rate2 = 1.1M, Qty3 = 100, Rate3 = 1 };
        var price = new CustomPrice { PriceModel = 1, BasePrice = 10, BaseQty = 10 };
        var product = await Common.CalcProductGrads(new ProductDto { Currency = "USD" }, price, [formula], 0.5M, 1);
        // At the base quantity of 10 the price is 10 × 0.5 = 5. The price at quantity 1 is 5 × 1.2
        // = 6, and at 100 it is 5 ÷ 1.1 = 4.54545, rounded to five places.
        Assert.Equal([(1, 6M), (10, 5M), (100, 4.54545M)], product.GradsList.Select(g => (g.Qty!.Value, g.Price!.Value)));
        Assert.Equal(4.54545M, product.LowestPrice);
        Assert.Equal(100, product.MaxQty);
        // a base quantity below every break prices the first break
        var below = await Common.CalcProductGrads(new ProductDto(), new CustomPrice { PriceModel = 1, BasePrice = 10, BaseQty = 5 },
            [new PriceFormula { ECOTag = "<", EPValue = 1000, Qty1 = 10, Rate1 = 1.2M, Qty2 = 100, Rate2 = 1 }], 0.5M, 1);
        // Here the price at quantity 100 is 5 ÷ 1.2 = 4.16667.
        Assert.Equal([(10, 5M), (100, 4.16667M)], below.GradsList.Select(g => (g.Qty!.Value, g.Price!.Value)));
    }

    [Fact]
    public async Task CalcProductGrads_PairsDiscountAndMoq()
    {
        var price = new ProductPriceIndex { Qty1 = 100, Price1 = 2, Qty2 = 1, Price2 = 3, Qty3 = 10, Price3 = 2.5M, Qty4 = 1000, Price4 = 0 };
        var product = await Common.CalcProductGrads(new ProductDto { Discount = 9, MOQ = 50 }, price, null, 2);
        // pairs in quantity order, a zero price left out; the discount keeps the old price; breaks below the MOQ trimmed
        Assert.Equal([(10, 4.5M, 5M), (100, 3.6M, 4M)], product.GradsList.Select(g => (g.Qty!.Value, g.Price!.Value, g.OPrice!.Value)));
        Assert.Equal(50, product.MOQ);
        Assert.Equal((3.6M, 4M), (product.LowestPrice, product.OLowestPrice));
    }
}
