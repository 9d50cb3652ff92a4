/*
 * Maps base data and stock tables. These cover materials, warehouses and their areas, locations,
 * containers, owners and auxiliary property values, and process steps, together with role
 * warehouse rights, inventory rows and bills (PrdMi, in and out notices, receipts) with their
 * rows. Bill headers derive InspectedBillBase, so beside number and status each carries an
 * inspected quantity and result. Rows derive EntryBase directly or through StkBillEntry and point
 * to their header through Id. StkInventory and BdBarcode share the warehouse, area, location,
 * container, owner and aux value columns.
 */
using SqlSugar;

namespace Lanvirex.Core.Entity
{
    [SugarTable(nameof(BdMaterial), "物料")]
    public class BdMaterial : EntityBase
    {
        public string? Number { get; set; }

        public string? Name { get; set; }

        public string? Specification { get; set; }

        /// <summary>
        /// Nullable; QmInspectItem can bind to a material group through its own MaterialGroupId.
        /// </summary>
        public long? MaterialGroupId { get; set; }
    }

    [SugarTable(nameof(BdWarehouse), "仓库")]
    public class BdWarehouse : EntityBase
    {
        public string? Name { get; set; }

        /// <summary>ERP organisation of the warehouse.</summary>
        public string? EsId { get; set; }

        public string? EsNumber { get; set; }
    }

    [SugarTable(nameof(BdWhArea), "库区")]
    public class BdWhArea : EntityBase
    {
        public string? Name { get; set; }
    }

    [SugarTable(nameof(BdWhLoc), "库位")]
    public class BdWhLoc : EntityBase
    {
        public string? Name { get; set; }
    }

    [SugarTable(nameof(BdContainer), "容器")]
    public class BdContainer : EntityBase
    {
        public string? Number { get; set; }
    }

    [SugarTable(nameof(BdOwner), "货主")]
    public class BdOwner : EntityBase
    {
        public string? Name { get; set; }
    }

    [SugarTable(nameof(BdAuxPropValue), "辅助属性值")]
    public class BdAuxPropValue : EntityBase
    {
        public string? Name { get; set; }
    }

    [SugarTable(nameof(EngOper), "工序")]
    public class EngOper : EntityBase
    {
        public string? Number { get; set; }

        public string? Name { get; set; }
    }

    /// <summary>Warehouses, with area and owner, that a role may work in.</summary>
    [SugarTable(nameof(StkRoleWhArea), "角色仓库权限")]
    public class StkRoleWhArea : EntityBase
    {
        /// <summary>
        /// AddRoleWhAreaFilter reads WarehouseId, WhAreaId and OwnerId of the current user's rows;
        /// null WhAreaId or OwnerId values are dropped there and grant nothing.
        /// </summary>
        public long RoleId { get; set; }

        public long WarehouseId { get; set; }

        public long? WhAreaId { get; set; }

        public long? OwnerId { get; set; }
    }

    [SugarTable(nameof(StkInventory), "库存")]
    public class StkInventory : EntityBase
    {
        public long MaterialId { get; set; }

        public long? UnitId { get; set; }

        public decimal Qty { get; set; }

        public string? BatchNo { get; set; }

        public DateTime? ProduceDate { get; set; }

        public DateTime? ExpiryDate { get; set; }

        public long? WarehouseId { get; set; }

        public long? WhAreaId { get; set; }

        public long? WhLocId { get; set; }

        public long? ContainerId { get; set; }

        public long? OwnerId { get; set; }

        public long? AuxPropValueId { get; set; }
    }

    [SugarTable(nameof(PrdMi), "制令单")]
    public class PrdMi : InspectedBillBase
    {
        public long MaterialId { get; set; }

        public long? UnitId { get; set; }

        public decimal Qty { get; set; }

        public decimal MadeQty { get; set; }

        public string? BatchNo { get; set; }

        public string? OrderBillNo { get; set; }
    }

    [SugarTable(nameof(PrdMiEntry), "制令单工序")]
    public class PrdMiEntry : EntryBase
    {
        public long OperId { get; set; }

        public int OperNo { get; set; }

        /// <summary>
        /// Nullable so a step can have no first-inspection result; QmInspectResult 0 is Qualified,
        /// so a non-nullable field would read as qualified by default.
        /// </summary>
        public QmInspectResult? FirstInspectResult { get; set; }
    }

    [SugarTable(nameof(StkInNotice), "入库通知单")]
    public class StkInNotice : InspectedBillBase
    {
        public string? OrderBillNo { get; set; }

        public long? WarehouseId { get; set; }
    }

    /// <summary>
    /// Empty: all columns come from StkBillEntry, stored in this class's own table.
    /// </summary>
    [SugarTable(nameof(StkInNoticeEntry), "入库通知单明细")]
    public class StkInNoticeEntry : StkBillEntry
    {
    }

    [SugarTable(nameof(StkReceive), "收货单")]
    public class StkReceive : InspectedBillBase
    {
        public long? CustomerId { get; set; }

        public long? SupplierId { get; set; }

        public long? WarehouseId { get; set; }
    }

    [SugarTable(nameof(StkReceiveEntry), "收货单明细")]
    public class StkReceiveEntry : StkBillEntry
    {
    }

    [SugarTable(nameof(StkOutNotice), "出库通知单")]
    public class StkOutNotice : InspectedBillBase
    {
        public long? CustomerId { get; set; }

        public long? SupplierId { get; set; }

        public string? OrderBillNo { get; set; }

        public long? WarehouseId { get; set; }
    }

    [SugarTable(nameof(StkOutNoticeEntry), "出库通知单明细")]
    public class StkOutNoticeEntry : StkBillEntry
    {
    }

    /// <summary>Material row of a stock bill.</summary>
    public abstract class StkBillEntry : EntryBase
    {
        /// <summary>
        /// StkBillEntry has no SugarTable attribute; its columns are stored in the table of each
        /// subclass.
        /// </summary>
        public long MaterialId { get; set; }

        public long? UnitId { get; set; }

        public string? BatchNo { get; set; }

        public decimal Qty { get; set; }
    }
}
