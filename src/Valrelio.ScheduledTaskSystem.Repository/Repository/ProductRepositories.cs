/*
 * Reads and writes product catalogue tables through the shared SqlSugar client. It covers stale
 * category attribute data, product descriptions read in pages and rewritten, description keywords,
 * custom products with their featured and hot flags, popular categories, and stock rows read in
 * slices. Each method is a single query or a bulk write. Updates limited to named columns leave
 * the rest of each row unchanged, while UpdateByList writes whole entities.
 */
using System.Linq.Expressions;
using SqlSugar;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;
using Valrelio.ScheduledTaskSystem.Repository.IRepository;

namespace Valrelio.ScheduledTaskSystem.Repository.Repository
{
    public class CategoryAttributeDataRepository : BaseRepository, ICategoryAttributeDataRepository
    {
        public CategoryAttributeDataRepository(SqlSugarClient mainDbClient) : base(mainDbClient) { }

        /// <summary>
        /// A row is stale when UpdateTime is null or older than one calendar month. AddMonths
        /// clamps the day, so a run on the 31st puts the cutoff on the last day of a shorter
        /// previous month.
        /// </summary>
        public async Task<List<CategoryAttributeData>> GetOverMonthNotUpdatedList()
        {
            var lastMonth = DateTime.Now.AddMonths(-1);
            return await MainDbClient.Queryable<CategoryAttributeData>().Where(c => c.UpdateTime == null || c.UpdateTime < lastMonth).ToListAsync();
        }

        /// <summary>
        /// Writes every mapped column of each entity, matched by its primary key.
        /// </summary>
        public Task UpdateByList(List<CategoryAttributeData> list) => MainDbClient.Updateable(list).ExecuteCommandAsync();
    }

    public class ProductDescriptionRepository : BaseRepository, IProductDescriptionRepository
    {
        public ProductDescriptionRepository(SqlSugarClient mainDbClient) : base(mainDbClient) { }

        /// <summary>
        /// pageIndex goes straight to SqlSugar, so it is one-based here, unlike in
        /// PromotionProductRepository.GetListPage. UpdateList rewrites CreateTime, so any row given
        /// a CreateTime at or after before drops out of this filter and changes what later page
        /// numbers contain.
        /// </summary>
        public Task<List<ProductDescription>> BeforeDateTimePage(DateTime before, int pageIndex, int pageSize) =>
            MainDbClient.Queryable<ProductDescription>().Where(p => p.CreateTime < before).OrderBy(p => p.ProductID).ToPageListAsync(pageIndex, pageSize);

        /// <summary>
        /// Only Description and CreateTime are written; every other column keeps its stored value.
        /// </summary>
        public Task UpdateList(List<ProductDescription> list) => MainDbClient.Updateable(list).UpdateColumns(p => new { p.Description, p.CreateTime }).ExecuteCommandAsync();
    }

    public class ProductDescriptionKeywordRepository : BaseRepository, IProductDescriptionKeywordRepository
    {
        public ProductDescriptionKeywordRepository(SqlSugarClient mainDbClient) : base(mainDbClient) { }

        public Task<List<ProductDescriptionKeyword>> GetAll() => MainDbClient.Queryable<ProductDescriptionKeyword>().ToListAsync();
    }

    public class CustomProductRepository : BaseRepository, ICustomProductRepository
    {
        public CustomProductRepository(SqlSugarClient mainDbClient) : base(mainDbClient) { }

        /// <summary>
        /// The caller's expression is translated to SQL, so it may only use members SqlSugar can
        /// translate.
        /// </summary>
        public Task<List<CustomProduct>> GetList(Expression<Func<CustomProduct, bool>> where) => MainDbClient.Queryable<CustomProduct>().Where(where).ToListAsync();

        /// <summary>
        /// The conditions are joined with OR, not AND: a row is returned if its ProductID is in ids
        /// or its IsFeatured equals isFeatured. Passing false therefore also returns every
        /// non-featured row.
        /// </summary>
        public Task<List<CustomProduct>> GetListByIdsAndFeature(List<int?> ids, bool isFeatured) =>
            MainDbClient.Queryable<CustomProduct>().Where(c => ids.Contains(c.ProductID) || c.IsFeatured == isFeatured).ToListAsync();

        /// <summary>
        /// Only IsFeatured and UpdateTime are written, by primary key.
        /// </summary>
        public Task UpdateIsFeatured(List<CustomProduct> list) => MainDbClient.Updateable(list).UpdateColumns(c => new { c.IsFeatured, c.UpdateTime }).ExecuteCommandAsync();

        /// <summary>
        /// SqlSugar decides for each entity, by primary key, whether to insert or update it.
        /// </summary>
        public Task AddOrUpdateList(List<CustomProduct> list) => MainDbClient.GetSimpleClient<CustomProduct>().InsertOrUpdateAsync(list);

        /// <summary>
        /// A single UPDATE clears IsHot on every row where it is true. No other column changes,
        /// including UpdateTime.
        /// </summary>
        public async Task UpdateIsNotHot() =>
            await MainDbClient.GetSimpleClient<CustomProduct>().UpdateAsync(c => new CustomProduct { IsHot = false }, c => c.IsHot == true);
    }

    public class CustomCategoryRepository : BaseRepository, ICustomCategoryRepository
    {
        public CustomCategoryRepository(SqlSugarClient mainDbClient) : base(mainDbClient) { }

        public Task<List<CustomCategory>> GetPopularList() => MainDbClient.Queryable<CustomCategory>().Where(c => c.IsPopular).ToListAsync();
    }

    public class IcsPotStocksRepository : BaseRepository, IIcsPotStocksRepository
    {
        public IcsPotStocksRepository(SqlSugarClient mainDbClient) : base(mainDbClient) { }

        /// <summary>
        /// Returns the row count of the whole table, which can be used with GetIcsPotStocks to step
        /// through it in slices.
        /// </summary>
        public Task<int> GetIcsPotStockCount() => MainDbClient.Queryable<IcsPotStocks>().CountAsync();

        /// <summary>
        /// Reads the full table ordered by ID and slices it in memory. start is a zero-based
        /// offset, so start 200 with count 100 returns the 201st through 300th rows, and a start
        /// past the end returns an empty list.
        /// </summary>
        public async Task<List<IcsPotStocks>> GetIcsPotStocks(int start, int count) =>
            (await MainDbClient.Queryable<IcsPotStocks>().OrderBy(i => i.ID).ToListAsync()).Skip(start).Take(count).ToList();
    }
}
