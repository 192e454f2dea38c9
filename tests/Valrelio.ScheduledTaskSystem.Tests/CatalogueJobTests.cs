using System.IO.Compression;
using Newtonsoft.Json.Linq;
using Valrelio.ElasticSearch.Model;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;
using Valrelio.ScheduledTaskSystem.Model.Entity.PublicLib_New;

namespace Valrelio.ScheduledTaskSystem.Tests;

/// <summary>
/// The fixture is shared by every test in the "program" collection, so each test first clears the
/// tables and indexes it reads.
/// </summary>
[Collection("program")]
public class CatalogueJobTests(ProgramFixture program)
{
    [Fact]
    public async Task UpdateCategoryAttributeData_FillsCategoriesNotUpdatedForAMonth()
    {
        await program.Clear(typeof(CategoryAttributeData));
        program.WriteData(new { datacenter = new { attributes = new object[] {
            new { CategoryID = 1, AttrName = "Voltage", Values = new[] { "3.3V", "5V" } }, new { CategoryID = 1, AttrName = "Package", Values = new[] { "SOP-8" } },
            new { CategoryID = 2, AttrName = "Speed", Values = new[] { "1GHz" } }, new { CategoryID = 3, AttrName = "Speed", Values = new[] { "2GHz" } } } } });
        // Category 1 has never been updated and category 2 was updated two months ago, so both are
        // refilled. Category 3 was updated yesterday, so it keeps "recent"; the cutoff lies
        // between those ages.
        await program.Db.Insertable(new List<CategoryAttributeData>
        {
            new() { CategoryID = 1 }, new() { CategoryID = 2, AttributeData = "old", UpdateTime = DateTime.Now.AddMonths(-2) },
            new() { CategoryID = 3, AttributeData = "recent", UpdateTime = DateTime.Now.AddDays(-1) },
        }).ExecuteCommandAsync();

        await program.Run("UpdateCategoryAttributeData");

        var data = (await program.Db.Queryable<CategoryAttributeData>().ToListAsync()).ToDictionary(c => c.CategoryID);
        // Attributes and their values keep the order the data center gave them.
        Assert.Equal("""[{"AttributeName":"Voltage","List":[{"Value":"3.3V"},{"Value":"5V"}]},{"AttributeName":"Package","List":[{"Value":"SOP-8"}]}]""", data[1].AttributeData);
        Assert.Equal("""[{"AttributeName":"Speed","List":[{"Value":"1GHz"}]}]""", data[2].AttributeData);
        Assert.True(data[2].UpdateTime > DateTime.Now.AddMinutes(-1));
        Assert.Equal("recent", data[3].AttributeData);
    }

    [Fact]
    public async Task UpdateCustomProduct_RefreshesHotPopularAndFeaturedProducts()
    {
        await program.Clear(typeof(IcsPotStocks), typeof(CustomProduct), typeof(CustomCategory), typeof(PromotionProduct)); // IcsPotStocks empty, under 200 rows
        // Products fall under category 3 unless a parent is passed.
        object Product(int id, string? picture, int parent = 3) => new { PID = id, MFGPartNo = "P" + id, MFG = "TI", PicUrl = picture, ParentID = parent };
        // Products 21–30 and 11 have pictures, 12 and 31 have none, and 32 has a picture but sits
        // under category 4.
        program.WriteData(new { datacenter = new { products = Enumerable.Range(21, 10).Select(i => Product(i, $"/p/{i}.jpg"))
            .Append(Product(11, "/p/11.jpg")).Append(Product(12, null)).Append(Product(31, null)).Append(Product(32, "/p/32.jpg", 4)) } });
        // Product 40 starts out featured but is in no promotion, so the run must clear its flag.
        await program.Db.Insertable(new List<CustomProduct>
        {
            new() { ProductID = 11, IsHot = true }, new() { ProductID = 12, IsHot = true }, new() { ProductID = 40, IsFeatured = true },
        }).ExecuteCommandAsync();
        await program.Db.Insertable(new List<CustomCategory> { new() { CategoryID = 3, IsPopular = true }, new() { CategoryID = 4 } }).ExecuteCommandAsync();
        // Promotion rows 21–32 are the featured candidates. Product 31 drops out because it has no
        // picture, while 32 stays featured even though its category is 4.
        await program.Db.Insertable(Enumerable.Range(21, 12).Select(i => new PromotionProduct { ProductID = i, PartNo = "P" + i, MFG = "TI", MainCategoryID = 3 }).ToList()).ExecuteCommandAsync();
        // The category name becomes the link text, with spaces turned to hyphens and the ID
        // appended: "Op Amps" and 3 give "/category/Op-Amps-3.html".
        await program.Redis.StringSetAsync("MainCategorys", """[{"CategoryID":3,"CategoryName":"Op Amps"}]""");
        program.Index<ProductIndex>("productindex");

        await program.Run("UpdateCustomProduct");
        await program.Run("UpdateCustomProduct"); // replaces the documents of the first run

        var products = (await program.Db.Queryable<CustomProduct>().ToListAsync()).ToDictionary(c => c.ProductID);
        Assert.Equal([11], products.Values.Where(p => p.IsHot == true).Select(p => p.ProductID)); // 12 has no picture
        Assert.Equal(Enumerable.Range(21, 10).Append(32), products.Values.Where(p => p.IsFeatured == true).Select(p => p.ProductID).Order());
        Assert.False(products[40].IsFeatured);
        // CategoryID is copied from the product's ParentID.
        Assert.Equal(("P21", "/p/21.jpg", 3), (products[21].PartNo, products[21].PicUrl, products[21].CategoryID));
        Assert.False(products.ContainsKey(31));
        var indexed = program.Documents<ProductIndex>("productindex");
        // The index holds the two hot candidates (including 12, which has no picture) and the 11
        // featured products, but not 31. Thirteen documents after two runs shows that a run
        // replaces documents rather than adding to them.
        Assert.Equal(Enumerable.Range(21, 10).Append(11).Append(12).Append(32).Order(), indexed.Select(p => p.ProductID!.Value).Order());
        var popular = (JObject)JArray.Parse((await program.Redis.StringGetAsync("PopularCategorys")).ToString()).Single();
        Assert.Equal((3, "/category/Op-Amps-3.html"), (popular.Value<int>("MainCategoryID"), popular.Value<string>("LinkUrl")));
        // Product 32 belongs to category 4, so it is left out of the category 3 list. Distinct
        // keeps the check independent of how often an ID repeats.
        Assert.Equal(Enumerable.Range(21, 10), popular["ProductList"]!.Select(p => p.Value<int>("ProductID")).Distinct().Order());
    }

    [Fact]
    public async Task HandleDailyNoStockProduct_RecordsYesterdaysNoStockAndRecommendsMatches()
    {
        await program.Clear(typeof(DailyNoStockProduct), typeof(StockFilter));
        // Each record is stamped 10:00 on the day daysAgo back, in the text form the ERP returns.
        object Record(string partNo, string brand, int daysAgo) => new { Date = DateTime.Today.AddDays(-daysAgo).AddHours(10).ToString("yyyy-MM-dd HH:mm:ss"), PartNo = partNo, Brand = brand };
        program.WriteData(new
        {
            erp = new { noStock = new[] { Record("LM358", "TI", 1), Record("AD620", "ADI", 1), Record("OLD", "X", 3) } },
            easybom = new { products = new[] { new { PID = 359, PartNo = "LM358A", MFG = "TI" }, new { PID = 358, PartNo = "LM358", MFG = "TI" },
                new { PID = 620, PartNo = "AD620", MFG = "Analog" } } },
        });

        await program.Run("HandleDailyNoStockProduct");

        var rows = (await program.Db.Queryable<DailyNoStockProduct>().ToListAsync()).ToDictionary(d => d.PartNo);
        Assert.Equal(["AD620", "LM358"], rows.Keys.Order());
        Assert.Equal((Model.Enum.DailyNoStockProductState.CurCanRecommendImpSpecial, 358, "TI"), (rows["LM358"].State, rows["LM358"].ProductId, rows["LM358"].Manufacturer));
        Assert.Equal((0, 0), ((int)rows["AD620"].State, rows["AD620"].ProductId)); // its associate's manufacturer differs
        var filter = Assert.Single(await program.Db.Queryable<StockFilter>().ToListAsync());
        // The link is built as /stock/{MFG}/{PartNo}-{PID}.html.
        Assert.Equal((358, "LM358", "/stock/TI/LM358-358.html"), (filter.ProductID, filter.PartNo, filter.LinkUrl));
    }

    [Fact]
    public async Task ReplaceProductDescriptionKeyword_LinksEachKeywordOnceBeforeTheFaq()
    {
        await program.Clear(typeof(ProductDescription), typeof(ProductDescriptionKeyword));
        await program.Redis.KeyDeleteAsync("ProductDescriptionKeyword");
        // "SOT-23 [5]" contains brackets and "I2C-bus" a hyphen, so both must be matched
        // literally.
        await program.Db.Insertable(new List<ProductDescriptionKeyword> { new() { Keyword = "op amp", RelatedUrl = "/tag/op-amp" }, new() { Keyword = "I2C-bus", RelatedUrl = "/tag/i2c" },
            new() { Keyword = "SOT-23 [5]", RelatedUrl = "/tag/sot23" } }).ExecuteCommandAsync();
        // The FAQ also contains "op amp", but it must stay unlinked.
        const string faq = "<p><strong>FAQs</strong> an op amp ?</p>";
        await program.Db.Insertable(new List<ProductDescription>
        {
            new() { ProductID = 1, Description = "<p>An Op Amp with I2C-bus in SOT-23 [5] , an op amp and a top amp </p>" + faq, CreateTime = new DateTime(2024, 1, 1) },
            new() { ProductID = 2, Description = "<p>An op amp </p>", CreateTime = new DateTime(2024, 10, 1) },
        }).ExecuteCommandAsync();

        await program.Run("ReplaceProductDescriptionKeyword");

        var rows = (await program.Db.Queryable<ProductDescription>().ToListAsync()).ToDictionary(p => p.ProductID);
        // The match ignores case, yet the link text is the keyword as stored. Only the first "op
        // amp" is linked; the later "an op amp" and "top amp" are left as they are.
        Assert.Equal("<p>An <a href='/tag/op-amp'>op amp</a> with <a href='/tag/i2c'>I2C-bus</a> in <a href='/tag/sot23'>SOT-23 [5]</a> , an op amp and a top amp </p>" + faq, rows[1].Description);
        Assert.True(rows[1].CreateTime > DateTime.Now.AddMinutes(-1));
        // Product 2 keeps its text and CreateTime, even though it contains "op amp".
        Assert.Equal(("<p>An op amp </p>", new DateTime(2024, 10, 1)), (rows[2].Description, rows[2].CreateTime!.Value));
    }

    [Fact]
    public async Task GenerateSiteMap_WritesNewDescriptionsAndTheIndex()
    {
        await program.Clear(typeof(ProductDescription), typeof(SiteMap));
        var path = Path.Combine(program.Work, "sitemap");
        await program.Db.Insertable(new List<ProductDescription>
        {
            new() { ProductID = 1, PartNo = "LM358", MFG = "TI", CreateTime = DateTime.Now.AddDays(-2) },
            new() { ProductID = 2, PartNo = "NE555", MFG = "TI", CreateTime = DateTime.Now.AddDays(-1) },
        }).ExecuteCommandAsync();
        // The type 4 file 1 already holds 15000 URLs, which counts as full. The two type 1 files
        // only need to show up in the index.
        await program.Db.Insertable(new List<SiteMap>
        {
            new() { SiteMapID = Guid.NewGuid(), SiteMapType = 1, FileName = "product-1.xml", FileNo = 1, CreateTime = new DateTime(2026, 1, 2) },
            new() { SiteMapID = Guid.NewGuid(), SiteMapType = 4, FileName = "new_product-1.xml.gz", UrlCount = 15000, FileNo = 1, CreateTime = DateTime.Now.AddDays(-3) },
            new() { SiteMapID = Guid.NewGuid(), SiteMapType = 1, FileName = "product-2.xml", FileNo = 2, CreateTime = new DateTime(2026, 1, 2) },
        }).ExecuteCommandAsync();
        string Urls(int fileNo) => new StreamReader(new GZipStream(File.OpenRead(Path.Combine(path, $"new_product-{fileNo}.xml.gz")), CompressionMode.Decompress)).ReadToEnd();

        await program.Run("GenerateSiteMap"); // file 1 is full: file 2 is started
        // This row is dated one second ahead and the test waits past that second, so the row falls
        // after the first run and is picked up by the second.
        await program.Db.Insertable(new ProductDescription { ProductID = 3, PartNo = "AD620", MFG = "ADI", CreateTime = DateTime.Now.AddSeconds(1) }).ExecuteCommandAsync();
        await Task.Delay(1100);
        await program.Run("GenerateSiteMap"); // added to file 2

        // Both older descriptions went into file 2 on the first run. Each URL has the form
        // /product/{MFG}/{PartNo}-{ID}.html.
        Assert.Equal(["/product/TI/LM358-1.html", "/product/TI/NE555-2.html", "/product/ADI/AD620-3.html"],
            System.Text.RegularExpressions.Regex.Matches(Urls(2), "<loc>https://www.storefront.example([^<]*)</loc>").Select(m => m.Groups[1].Value));
        var second = Assert.Single(await program.Db.Queryable<SiteMap>().Where(s => s.FileNo == 2 && s.SiteMapType == 4).ToListAsync());
        // UrlCount adds up across runs: 2 from the first run plus 1 from the second.
        Assert.Equal((4, 3, "new_product-2.xml.gz"), (second.SiteMapType, second.UrlCount, second.FileName));
        var index = File.ReadAllText(Path.Combine(path, "20220905-sitemap-index.xml"));
        Assert.Equal(["product-1.xml", "product-2.xml", "new_product-1.xml.gz", "new_product-2.xml.gz"], // by type, then file number
            System.Text.RegularExpressions.Regex.Matches(index, "<loc>https://www.storefront.example/sitemap/([^<]*)</loc>").Select(m => m.Groups[1].Value));
    }
}
