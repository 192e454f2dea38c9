/*
 * Each test seeds the data one price job reads (database rows, the Setting table, Redis keys, the
 * data file or Elasticsearch documents), runs the job, and checks the resulting prices, enabled
 * flags, index documents or CSV feeds. The Price helper builds an enabled CustomPrice with base
 * price 12 at quantity 5 in USD and mall quantity 50. Those figures feed the expected values in
 * the display-store and promotion tests.
 */
using Valrelio.ElasticSearch.Model;
using Valrelio.ScheduledTaskSystem.Model.Entity;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;

namespace Valrelio.ScheduledTaskSystem.Tests;

[Collection("program")]
public class PriceJobTests(ProgramFixture program)
{
    /// <summary>
    /// PriceModel defaults to 1; the update time is given per call so that staleness can be tested.
    /// </summary>
    private static CustomPrice Price(int id, string partNo, DateTime updated, int model = 1) => new()
        { ProductID = id, PartNo = partNo, MFG = "TI", PriceModel = model, BasePrice = 12, BaseQty = 5, Currency = "USD", MallQty = 50, UpdateTime = updated, EnabledPrice = true };

    [Fact]
    public async Task DisableObsoletePrice_DisablesPricesNotUpdatedForADay()
    {
        await program.Clear(typeof(CustomPrice));
        // STALE was last updated two days ago and FRESH now; only STALE should be disabled.
        await program.Db.Insertable(new List<CustomPrice> { Price(1, "STALE", DateTime.Now.AddDays(-2)), Price(2, "FRESH", DateTime.Now) }).ExecuteCommandAsync();

        await program.Run("DisableObsoletePrice");

        var enabled = (await program.Db.Queryable<CustomPrice>().ToListAsync()).ToDictionary(c => c.PartNo, c => c.EnabledPrice);
        Assert.Equal(new Dictionary<string, bool?> { ["STALE"] = false, ["FRESH"] = true }, enabled);
    }

    [Fact]
    public async Task DisplayStoreCustomPrice_CreatesOrUpdatesCustomPricesOnce()
    {
        await program.Clear(typeof(CustomPrice), typeof(DisplayStoreCustomPrice), typeof(BomDetail));
        var detailId = Guid.NewGuid();
        // This BomDetail supplies ProductID 101 through the first request's DetailId, and the
        // created price is expected to take that ID.
        await program.Db.Insertable(new BomDetail { BDID = detailId, PartNo = "NEW1", MFG = "TI", ProductID = 101 }).ExecuteCommandAsync();
        // OLD1 already has a price with PriceModel 2 and an old update time, so the lower-case
        // request must update it rather than create a new one.
        await program.Db.Insertable(Price(202, "OLD1", new DateTime(2020, 1, 1), 2)).ExecuteCommandAsync();
        await program.Db.Insertable(new List<DisplayStoreCustomPrice>
        {
            new() { DetailId = detailId, PartNo = "NEW1", MFG = "TI", BasePrice = 10, BaseQTY = 5, CurrencyName = "USD" },
            new() { DetailId = Guid.NewGuid(), PartNo = "old1", MFG = "TI", BasePrice = 20, BaseQTY = 7, CurrencyName = "EUR", NoStock = true },
        }).ExecuteCommandAsync();

        // The prices are captured after the first run. The second run must leave them untouched:
        // the final assertion compares update times.
        await program.Run("DisplayStoreCustomPrice");
        var prices = (await program.Db.Queryable<CustomPrice>().ToListAsync()).ToDictionary(c => c.ProductID);
        await program.Run("DisplayStoreCustomPrice");

        var created = prices[101];
        Assert.Equal(("NEW1", 1, 5, "USD", false, true), (created.PartNo, created.PriceModel, created.BaseQty, created.Currency, created.MarkNoStock, created.EnabledPrice));
        // Both expected base prices are the request price raised by 10 to 20 %: 10 becomes 11 to
        // 12 here, and 20 becomes 22 to 24 below.
        Assert.InRange(created.BasePrice!.Value, 11, 12);
        Assert.Equal([101, 202], prices.Keys.Order()); // old1 is OLD1's price, as the collation compares them
        var updated = prices[202];
        // The update takes the request's quantity, currency and NoStock flag, and drops MallQty
        // from the helper's 50 to 0.
        Assert.Equal((7, "EUR", true, 0), (updated.BaseQty, updated.Currency, updated.MarkNoStock, updated.MallQty!.Value));
        Assert.InRange(updated.BasePrice!.Value, 22, 24);
        // Every request is marked Handled after the first run.
        Assert.All(await program.Db.Queryable<DisplayStoreCustomPrice>().ToListAsync(), d => Assert.Equal((int)DisplayStoreStateEnum.Handled, d.State));
        // Both queries are unordered, so this comparison also relies on the rows coming back in
        // the same order.
        Assert.Equal(prices.Values.Select(p => p.UpdateTime), (await program.Db.Queryable<CustomPrice>().ToListAsync()).Select(p => p.UpdateTime));
    }

    [Fact]
    public async Task PullProductPrice_IndexesMarginPricesAndDeletesStaleAndFiltered()
    {
        await program.Clear(typeof(PriceFilter));
        // Removing the cached Setting key makes the job read the Setting row written below.
        await program.Redis.KeyDeleteAsync("Setting");
        await program.Db.Insertable(new PriceFilter { ProductID = 3 }).ExecuteCommandAsync();
        // The Setting row sets brand 9 as filtered and the gross margin to 0.1.
        await program.Db.Ado.ExecuteCommandAsync("DELETE FROM Setting; INSERT INTO Setting (FilteredBrands, GrossMargin) VALUES ('9', 0.1)");
        // Break i gets quantity 10^i, so the four prices of product 1 sit at quantities 1, 10, 100
        // and 1000.
        object Stock(int pid, int mfgId, params double[] prices) => new
            { PID = pid, MFGID = mfgId, MFGPartNo = "P" + pid, MFG = "TI", Stock = 100, StepPrice = prices.Select((p, i) => new { Qty = (int)Math.Pow(10, i), Price = p }) };
        // Products 4 to 103 have one price of 1 each. Product 1 has breaks 1, 1, 1 and 0.8.
        // Product 2 is brand 9, and product 3 is listed in PriceFilter. Indexing 100 + 1 + 1 = 102
        // documents is expected.
        program.WriteData(new { datacenter = new { stockPrices = Enumerable.Range(4, 100).Select(i => Stock(i, 7, 1)).Append(Stock(1, 7, 1, 1, 1, 0.8))
            .Append(Stock(2, 9, 5)).Append(Stock(3, 7, 0.2)) } });
        // A week-old document, a brand-9 document and one without MFGID are pre-indexed; all three
        // are expected to be deleted.
        program.Index("productpriceindex", new ProductPriceIndex { ID_Distributor = "old", MFGID = 7, CreateTime = DateTime.Now.AddDays(-7) },
            new ProductPriceIndex { ID_Distributor = "brand9", MFGID = 9, CreateTime = DateTime.Now },
            new ProductPriceIndex { ID_Distributor = "no-mfg", CreateTime = DateTime.Now });

        await program.Run("PullProductPrice");

        var documents = program.Documents<ProductPriceIndex>("productpriceindex").ToDictionary(d => d.ID_Distributor);
        Assert.Equal(102, documents.Count); // two pages; brand 9 skipped; stale, filtered-brand and MFGID-less deleted
        var first = documents["1_New"];
        Assert.Equal(("P1", 7, "USD", 100, true), (first.PartNo, first.MFGID!.Value, first.Currency, first.MallQty!.Value, first.IsEnabled));
        // With margin 0.1, price 1 becomes 1.1 and 0.8 becomes 0.88.
        Assert.Equal((1, 10, 100, 1.1M, 0.88M), (first.Qty1!.Value, first.Qty2!.Value, first.Qty3!.Value, first.Price1!.Value, first.Price4!.Value));
        Assert.InRange(first.Price2!.Value, 1.1M / 1.05M, 1.1M / 1.04M); // equal to the break before: lowered by the offset
        Assert.InRange(first.Price3!.Value, 0.99M, first.Price2!.Value - 0.01M); // and again below that one
        // Product 3 is indexed, but disabled because of its PriceFilter row.
        Assert.False(documents["3_New"].IsEnabled);
        Assert.Equal(3, program.Calls("datacenter").Count); // two pages after LastID, then the empty one
    }

    [Fact]
    public async Task GeneratePromotionData_PricesPopularBrandsAndWritesFeeds()
    {
        await program.Clear(typeof(PromotionProduct), typeof(TPrice), typeof(PopularBrand), typeof(CustomPrice));
        // Only TI is popular, so product 500 of brand "Unpopular" must get no TPrice row.
        await program.Db.Insertable(new PopularBrand { Name = "TI" }).ExecuteCommandAsync();
        await program.Db.Insertable(new List<PromotionProduct>
        {
            new() { ProductID = 1, PartNo = "LM358", MFG = "TI" }, new() { ProductID = 101, PartNo = "NEW1", MFG = "TI" }, new() { ProductID = 2, PartNo = "NE555", MFG = "TI" },
            new() { ProductID = 500, PartNo = "X", MFG = "Unpopular" },
        }).ExecuteCommandAsync();
        await program.Db.Insertable(Price(101, "NEW1", DateTime.Now)).ExecuteCommandAsync();
        // Product 1 is priced in EUR at 8, 6 and 4 for 1, 100 and 1000 pieces, with mall quantity
        // 2000. Product 2's only break has price 0.
        program.Index("productpriceindex", new ProductPriceIndex { ID_Distributor = "1_New", ProductID = 1, Currency = "EUR", MallQty = 2000,
            Qty1 = 1, Price1 = 8, Qty2 = 100, Price2 = 6, Qty3 = 1000, Price3 = 4 }, new ProductPriceIndex { ID_Distributor = "2_New", ProductID = 2, Qty1 = 1, Price1 = 0 });
        // USD at 8 and EUR at 10 give a EUR-to-USD factor of 10 / 8 = 1.25, so 8, 6 and 4 become
        // 10, 7.5 and 5.
        await program.Redis.StringSetAsync("ExchangeRate", """[{"Currency":"USD","Rate":8,"ExcuteTime":"2020-01-01"},{"Currency":"EUR","Rate":10,"ExcuteTime":"2020-01-01"}]""");
        // The expected custom-price figures equal 12, 12 / 1.2 and 12 / 1.2 / 1.1 rounded to four
        // places.
        await program.Redis.StringSetAsync("PriceFormula", """[{"ECOTag":"<","EPValue":1000,"Qty1":1,"Rate1":1.2,"Qty2":10,"Rate2":1.1,"Qty3":100,"Rate3":1}]""");
        var octopart = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "platform/Octopart")).FullName;
        var stale = Path.Combine(octopart, $"VALRELIO_Octopart_{DateTime.Now.AddDays(-3):MMdd}.csv");
        // An empty feed dated three days back is expected to be deleted by the run.
        File.WriteAllText(stale, "");

        await program.Run("GeneratePromotionData");

        var prices = (await program.Db.Queryable<TPrice>().ToListAsync()).ToDictionary(t => t.ProductID!.Value);
        // Product 500 is absent: only the popular brand is priced.
        Assert.Equal([1, 2, 101], prices.Keys.Order());
        Assert.Null(prices[2].PriceUSD1); // its only break has no price
        // productpriceindex, EUR to USD at 10/8; each column the first break at or above it; 10000 is 1000's lowered by 4–6 %
        Assert.Equal((10M, 7.5M, 7.5M, 5M), (prices[1].PriceUSD1!.Value, prices[1].PriceUSD2!.Value, prices[1].PriceUSD3!.Value, prices[1].PriceUSD4!.Value));
        // 5 / 1.06 = 4.7170 and 5 / 1.04 = 4.8077 bound the lowered price.
        Assert.InRange(prices[1].PriceUSD5!.Value, Math.Round(5 / 1.06M, 4), Math.Round(5 / 1.04M, 4));
        Assert.InRange(prices[1].Qty!.Value, 2050, 2500);
        // the custom price's formula from base 12 at 5: 12, 10, 9.0909
        Assert.Equal((12M, 10M, 9.0909M), (prices[101].PriceUSD1!.Value, prices[101].PriceUSD2!.Value, prices[101].PriceUSD3!.Value));
        Assert.InRange(prices[101].Qty!.Value, 50, 500);
        Assert.False(File.Exists(stale));
        // Each platform gets today's file with four lines; the second line carries the VALRELIO
        // name and LM358 with its brand.
        foreach (var platform in new[] { "Octopart", "Oemstrade", "Digipart" })
        {
            var feed = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, $"platform/{platform}/VALRELIO_{platform}_{DateTime.Now:MMdd}.csv"));
            Assert.Equal(4, feed.Length);
            Assert.Contains("VALRELIO", feed[1]);
            Assert.Contains("LM358,TI", feed[1]);
        }
    }
}
