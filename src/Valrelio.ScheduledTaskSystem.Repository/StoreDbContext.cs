/*
 * Gives services one entry point to several store tables and to the transaction on a single
 * SqlSugar client. Each table property builds a new SimpleClient wrapper over Db on every access.
 * Work done through these wrappers, or through repositories that share the scoped client,
 * therefore runs inside a transaction begun here.
 */
using SqlSugar;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;

namespace Valrelio.ScheduledTaskSystem.Repository
{
    /// <summary>
    /// 商城数据库的表客户端与事务
    /// </summary>
    public class StoreDbContext
    {
        public StoreDbContext(SqlSugarClient db)
        {
            Db = db;
        }

        public SqlSugarClient Db { get; }

        public SimpleClient<DataCenterErrorStatistic> DataCenterErrorStatistic => new(Db);
        public SimpleClient<ExceptionLog> ExceptionLog => new(Db);
        public SimpleClient<BomMaster> BomMaster => new(Db);
        public SimpleClient<BomDetail> BomDetail => new(Db);
        public SimpleClient<MessageTemplate> MessageTemplate => new(Db);
        public SimpleClient<Mailbox> Mailbox => new(Db);
        public SimpleClient<StockFilter> StockFilter => new(Db);
        public SimpleClient<DailyNoStockProduct> DailyNoStockProduct => new(Db);

        public Task BeginTranAsync() => Db.BeginTranAsync();
        public Task CommitAsync() => Db.CommitTranAsync();
        public Task RollbackTranAsync() => Db.RollbackTranAsync();
    }
}
