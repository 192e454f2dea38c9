/*
 * Reads and writes pricing tables through the shared SqlSugar client. It covers custom-price
 * flags, display-store price states, price filters, and promotion products with their tier prices.
 * Promotion rows can be pruned to popular brands, read in pages or sampled at random, and their
 * TPrice rows can be deleted and bulk-inserted. Three raw-SQL exports join PromotionProduct to
 * TPrice on the same ID and differ only in column names and order, so they return only products
 * that have a matching TPrice row.
 */
using SqlSugar;
using Valrelio.ScheduledTaskSystem.Model.Entity;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;
using Valrelio.ScheduledTaskSystem.Repository.IRepository;

namespace Valrelio.ScheduledTaskSystem.Repository.Repository
{
    public class CustomPriceRepository : BaseRepository, ICustomPriceRepository
    {
        public CustomPriceRepository(SqlSugarClient mainDbClient) : base(mainDbClient) { }

        /// <summary>
        /// Turns off both the price and quantity overrides on rows where either one is on and the
        /// row was last updated more than 24 hours ago. It returns the number of rows the update
        /// affected.
        /// </summary>
        public async Task<int> DisableCustomPriceOverLastDay()
        {
            // The cutoff is relative to the server's local time. For example, a run at 10:00
            // selects rows last updated before 10:00 on the previous day.
            var lastDay = DateTime.Now.AddDays(-1);
            var list = await MainDbClient.Queryable<CustomPrice>()
                .Where(c => (c.EnabledPrice == true || c.EnabledQty == true) && c.UpdateTime < lastDay).ToListAsync();
            // Both flags are cleared even when only one was set. UpdateTime stays as it was,
            // because only the two flag columns are written back.
            list.ForEach(c => c.EnabledPrice = c.EnabledQty = false);
            return await MainDbClient.Updateable(list).UpdateColumns(c => new { c.EnabledPrice, c.EnabledQty }).ExecuteCommandAsync();
        }

        /// <summary>
        /// Matches PartNo and MFG exactly and returns the first matching row.
        /// </summary>
        public Task<CustomPrice> GetByPartNoMFG(string partNo, string mfg) =>
            MainDbClient.Queryable<CustomPrice>().FirstAsync(c => c.PartNo == partNo && c.MFG == mfg);

        public Task InsertCustomPrice(CustomPrice customPrice) => MainDbClient.Insertable(customPrice).ExecuteCommandAsync();

        public Task UpdateCustomPrice(CustomPrice customPrice) => MainDbClient.Updateable(customPrice).ExecuteCommandAsync();

        /// <summary>
        /// Despite the parameter name, rows are matched on CustomPrice.ProductID, and the list
        /// becomes an IN condition in SQL.
        /// </summary>
        public Task<List<CustomPrice>> GetByIds(List<int> productIds) =>
            MainDbClient.Queryable<CustomPrice>().Where(c => productIds.Contains(c.ProductID)).ToListAsync();
    }

    public class DisplayStoreCustomPriceRepository : BaseRepository, IDisplayStoreCustomPriceRepository
    {
        public DisplayStoreCustomPriceRepository(SqlSugarClient mainDbClient) : base(mainDbClient) { }

        /// <summary>
        /// Returns every row whose State is anything other than Handled.
        /// </summary>
        public Task<List<DisplayStoreCustomPrice>> GetDisplayStoreCustomPriceList() =>
            MainDbClient.Queryable<DisplayStoreCustomPrice>().Where(d => d.State != (int)DisplayStoreStateEnum.Handled).ToListAsync();

        /// <summary>
        /// A single UPDATE statement sets only State on rows whose Id is in ids and leaves other
        /// columns untouched.
        /// </summary>
        public Task UpdateDisplayStoreCustomPriceState(List<int> ids, int state) =>
            MainDbClient.GetSimpleClient<DisplayStoreCustomPrice>().UpdateAsync(d => new DisplayStoreCustomPrice { State = state }, d => ids.Contains(d.Id));
    }

    public class ProductPriceRepository : BaseRepository, IProductPriceRepository
    {
        public ProductPriceRepository(SqlSugarClient mainDbClient) : base(mainDbClient) { }

        public Task<List<PriceFilter>> GetPriceFilterListByProductIds(List<int> productIds) =>
            MainDbClient.Queryable<PriceFilter>().Where(p => productIds.Contains(p.ProductID)).ToListAsync();
    }

    public class PromotionProductRepository : BaseRepository, IPromotionProductRepository
    {
        public PromotionProductRepository(SqlSugarClient mainDbClient) : base(mainDbClient) { }

        /// <summary>
        /// Loads every PopularBrand name into memory, then deletes each PromotionProduct whose MFG
        /// is not among them. The name list is translated into the delete's condition.
        /// </summary>
        public async Task DelUnPopularBrandProduct()
        {
            var brands = (await MainDbClient.Queryable<PopularBrand>().ToListAsync()).Select(b => b.Name).ToList();
            await MainDbClient.Deleteable<PromotionProduct>().Where(p => !brands.Contains(p.MFG)).ExecuteCommandAsync();
        }

        /// <summary>
        /// There is no Where clause, so the delete targets every TPrice row.
        /// </summary>
        public Task DelAllPromotionProductPrice() => MainDbClient.Deleteable<TPrice>().ExecuteCommandAsync();

        /// <summary>
        /// pageIndex is zero-based here and is converted to SqlSugar's one-based page number. With
        /// pageSize 500, pageIndex 0 returns rows 1–500 in ID order and pageIndex 1 returns rows
        /// 501–1000. Ordering by ID keeps page contents stable between calls.
        /// </summary>
        public Task<List<PromotionProduct>> GetListPage(int pageIndex, int pageSize) =>
            MainDbClient.Queryable<PromotionProduct>().OrderBy(p => p.ID).ToPageListAsync(pageIndex + 1, pageSize);

        public Task AddPromotionProductPriceList(List<TPrice> list) => MainDbClient.Insertable(list).ExecuteCommandAsync();

        /// <summary>
        /// This is the shared tail of the three export queries. The inner join keeps only promotion
        /// products that have a TPrice row with the same ID, and ID order fixes the output row
        /// order.
        /// </summary>
        private const string PromotionData = " FROM PromotionProduct p JOIN TPrice t ON t.ID = p.ID ORDER BY p.ID";

        public Task<System.Data.DataTable> GetOctopartPromotionData(string ownSite) => MainDbClient.Ado.GetDataTableAsync(
            "SELECT p.PartNo AS `MPN`, p.MFG AS `Manufacturer`, t.Qty AS `Stock`, @ownSite AS `Seller`, 1 AS `Break1`, t.PriceUSD1 AS `Price1`, " +
            "10 AS `Break2`, t.PriceUSD2 AS `Price2`, 100 AS `Break3`, t.PriceUSD3 AS `Price3`, 1000 AS `Break4`, t.PriceUSD4 AS `Price4`, " +
            "10000 AS `Break5`, t.PriceUSD5 AS `Price5`, 'USD' AS `Currency`" + PromotionData, new { ownSite });

        /// <summary>
        /// Backtick-quoted aliases allow spaces and plus signs in the column names. Here the break
        /// quantities are written into the headers instead of separate columns.
        /// </summary>
        public Task<System.Data.DataTable> GetOemstradePromotionData(string ownSite) => MainDbClient.Ado.GetDataTableAsync(
            "SELECT p.PartNo AS `Part Number`, p.MFG AS `Manufacturer`, t.Qty AS `Quantity`, t.PriceUSD1 AS `Price 1+`, t.PriceUSD2 AS `Price 10+`, " +
            "t.PriceUSD3 AS `Price 100+`, t.PriceUSD4 AS `Price 1000+`, t.PriceUSD5 AS `Price 10000+`, @ownSite AS `Distributor`" + PromotionData, new { ownSite });

        /// <summary>
        /// Returns the same rows as the other exports, with the supplier column first and the break
        /// quantities written into headers such as USD@10.
        /// </summary>
        public Task<System.Data.DataTable> GetDigipartPromotionData(string ownSite) => MainDbClient.Ado.GetDataTableAsync(
            "SELECT @ownSite AS `Supplier`, p.PartNo AS `PartNumber`, p.MFG AS `Brand`, t.Qty AS `Stock`, t.PriceUSD1 AS `USD@1`, " +
            "t.PriceUSD2 AS `USD@10`, t.PriceUSD3 AS `USD@100`, t.PriceUSD4 AS `USD@1000`, t.PriceUSD5 AS `USD@10000`" + PromotionData, new { ownSite });

        /// <summary>
        /// Loads the whole PromotionProduct table, shuffles it in memory by a random sort key, and
        /// keeps the first count rows. If count exceeds the row count, all rows are returned; a
        /// count of 0 yields an empty list.
        /// </summary>
        public async Task<List<PromotionProduct>> GetRandomList(int count) =>
            (await MainDbClient.Queryable<PromotionProduct>().ToListAsync()).OrderBy(_ => Random.Shared.Next()).Take(count).ToList();

        /// <summary>
        /// The category filter runs in SQL, so only the matching rows are loaded and shuffled in
        /// memory.
        /// </summary>
        public async Task<List<PromotionProduct>> GetRandomListByMainCategoryIds(List<int> mainCategoryIds, int count) =>
            (await MainDbClient.Queryable<PromotionProduct>().Where(p => mainCategoryIds.Contains(p.MainCategoryID)).ToListAsync())
            .OrderBy(_ => Random.Shared.Next()).Take(count).ToList();
    }
}
