/*
 * Reads and writes RFQ records, statistics, referrer records and sales orders through the shared
 * SqlSugar client. Date-range queries treat the range as half-open, including start and excluding
 * end, so consecutive ranges never share a row. BOM masters are loaded with their detail lines by
 * two queries joined in memory rather than in SQL.
 */
using System.Linq.Expressions;
using SqlSugar;
using Valrelio.ScheduledTaskSystem.Model.Dto;
using Valrelio.ScheduledTaskSystem.Model.Entity.BELRIVEL_New;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;
using Valrelio.ScheduledTaskSystem.Model.Enum;
using Valrelio.ScheduledTaskSystem.Repository.IRepository;

namespace Valrelio.ScheduledTaskSystem.Repository.Repository
{
    public class RfqOrderRepository : BaseRepository, IRfqOrderRepository
    {
        public RfqOrderRepository(SqlSugarClient mainDbClient) : base(mainDbClient) { }

        /// <summary>
        /// Returns a BomDetail row, not a master. The detail ID is combined with PartNo and MFG, so
        /// a mismatch on either one gives no result.
        /// </summary>
        public Task<BomDetail> GetRfqOrderByParam(Guid detailId, string partNo, string mfg) =>
            MainDbClient.Queryable<BomDetail>().FirstAsync(d => d.BDID == detailId && d.PartNo == partNo && d.MFG == mfg);

        /// <summary>
        /// First loads masters with BomDate in [start, end), then loads all their details in a
        /// second query. Each master gets the details that share its BMID, or an empty list if
        /// there are none. With start at midnight and end at the next midnight, exactly that day is
        /// covered.
        /// </summary>
        public async Task<List<BomMaster>> GetRfqOrderWithDetailListInRangeOfDate(DateTime start, DateTime end)
        {
            var list = await MainDbClient.Queryable<BomMaster>().Where(b => b.BomDate >= start && b.BomDate < end).ToListAsync();
            var ids = list.Select(b => b.BMID).ToList();
            var details = await MainDbClient.Queryable<BomDetail>().Where(d => ids.Contains(d.BMID)).ToListAsync();
            list.ForEach(b => b.BomDetailList = details.Where(d => d.BMID == b.BMID).ToList());
            return list;
        }
    }

    public class StatisticRepository : BaseRepository, IStatisticRepository
    {
        public StatisticRepository(SqlSugarClient mainDbClient) : base(mainDbClient) { }

        /// <summary>
        /// The projection runs in SQL, so only the period type and out-of-stock rate columns are
        /// read.
        /// </summary>
        public Task<List<StatisticSettingDto>> GetStatisticSetting() => MainDbClient.Queryable<StatisticSetting>()
            .Select(s => new StatisticSettingDto { StatisticPeriodType = s.StatisticPeriodType, RfqOutOfStockRate = s.RfqOutOfStockRate }).ToListAsync();

        public Task AddRfqStatistic(RfqStatistic rfqStatistic) => MainDbClient.Insertable(rfqStatistic).ExecuteCommandAsync();

        /// <summary>
        /// Returns the first row matching the caller's expression. With no ordering, the database
        /// decides which of several matches comes back.
        /// </summary>
        public Task<RfqStatistic> GetRfqStatistic(Expression<Func<RfqStatistic, bool>> where) => MainDbClient.Queryable<RfqStatistic>().FirstAsync(where);
    }

    public class ReferrerRecordRepository : BaseRepository, IReferrerRecordRepository
    {
        public ReferrerRecordRepository(SqlSugarClient mainDbClient) : base(mainDbClient) { }

        /// <summary>
        /// Enum arguments are compared as their int values. Only payment-source records of that
        /// type and site created in [start, end) are returned.
        /// </summary>
        public Task<List<ReferrerRecord>> PaymentSourceReferrerListInDateRange(ReferrerRecordTypeEnum type, DateTime start, DateTime end, WebSiteEnum webSite) =>
            MainDbClient.Queryable<ReferrerRecord>().Where(r => r.IsPaymentSource && r.Type == (int)type && r.WebSite == (int)webSite
                                                                && r.CreateTime >= start && r.CreateTime < end).ToListAsync();
    }

    public class SalesOrderRepository : BaseRepository, ISalesOrderRepository
    {
        public SalesOrderRepository(SqlSugarClient mainDbClient) : base(mainDbClient) { }

        /// <summary>
        /// The caller's expression is translated into the SQL WHERE clause.
        /// </summary>
        public Task<List<SalesOrder>> GetSalesOrderList(Expression<Func<SalesOrder, bool>> where) => MainDbClient.Queryable<SalesOrder>().Where(where).ToListAsync();

        /// <summary>
        /// Writes only OrderStatus for each order, locating the row by primary key.
        /// </summary>
        public Task UpdateSalesOrdersStatus(List<SalesOrder> list) => MainDbClient.Updateable(list).UpdateColumns(o => new { o.OrderStatus }).ExecuteCommandAsync();
    }
}
