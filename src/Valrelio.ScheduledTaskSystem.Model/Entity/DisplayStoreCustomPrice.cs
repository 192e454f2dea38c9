/*
 * A queued display-store quote that is waiting to become a custom price; State holds
 * DisplayStoreStateEnum values as an int.
 */
using SqlSugar;

namespace Valrelio.ScheduledTaskSystem.Model.Entity
{
    /// <summary>
    /// 展示店铺报价：待转为自定义价格
    /// </summary>
    public class DisplayStoreCustomPrice
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)] public int Id { get; set; }
        /// <summary>
        /// 询价明细 BomDetail.BDID
        /// </summary>
        public Guid DetailId { get; set; }
        public string PartNo { get; set; }
        public string MFG { get; set; }
        public decimal BasePrice { get; set; }
        public int BaseQTY { get; set; }
        public string CurrencyName { get; set; }
        public bool NoStock { get; set; }
        /// <summary>
        /// Stored as int, so compare it with (int)DisplayStoreStateEnum.Pending or Handled.
        /// </summary>
        public int State { get; set; }
    }

    /// <summary>
    /// Pending is 0, so a row whose State was never set reads as pending.
    /// </summary>
    public enum DisplayStoreStateEnum { Pending = 0, Handled = 1 }
}
