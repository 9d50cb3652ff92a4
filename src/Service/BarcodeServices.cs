/*
 * Barcode bookkeeping and small services around bills. BdBarcodeService applies each change in
 * order: it loads the barcode, logs its whole prior state as JSON under the bill's key and id,
 * then overwrites status, batch, dates, area, location and owner and saves it; RollbackBarcodeInfo
 * replays those logs for one bill to restore the barcodes. InspectedBillService writes the
 * approved inspections of a source bill, matched by the entity type's name, back onto that bill,
 * with four subclasses binding it to one bill entity each. The rest finds a user's warehouse areas
 * through their roles, lists table entities by reflection, and holds barcode inputs and results.
 */
namespace Lanvirex.Application
{
    /// <summary>A bill's change of one barcode.</summary>
    public class BdBarcodeChange
    {
        public long? OpTranId { get; set; }

        public long BarcodeId { get; set; }

        public decimal OpQty { get; set; }

        public OpQtyType OpQtyType { get; set; }

        public BdBarcodeStatus CurStatus { get; set; }

        public string? BatchNo { get; set; }

        public DateTime? ProduceDate { get; set; }

        public DateTime? ExpiryDate { get; set; }

        public string? RelBillKey { get; set; }

        public long RelBillId { get; set; }

        public long? RelBillEntryId { get; set; }

        public string? RelBillNo { get; set; }

        public string? RelBillType { get; set; }

        public int? RelBillEntrySeq { get; set; }

        public long? SrcWhAreaId { get; set; }

        public long? SrcWhLocId { get; set; }

        public long? DestWhAreaId { get; set; }

        public long? DestWhLocId { get; set; }

        public long? SrcOwnerId { get; set; }

        public long? DestOwnerId { get; set; }

        /// <summary>Leaves the barcode's last executing bill as it is.</summary>
        public bool NotUpdateLastExecBillInfo { get; set; }
    }

    /// <summary>
    /// Applies bills' changes to barcodes, logging each barcode as it was so that the bill's changes
    /// can be rolled back, and recalculates production orders' made quantities.
    /// </summary>
    public class BdBarcodeService : ITransient
    {
        private readonly SqlSugarRepository<BdBarcode> _rep;

        public BdBarcodeService(SqlSugarRepository<BdBarcode> rep)
        {
            _rep = rep;
        }

        /// <summary>
        /// Wraps the one change in a list so both overloads log and save the same way.
        /// </summary>
        public void UpdateBarcodeInfo(BdBarcodeChange change)
        {
            UpdateBarcodeInfo(new List<BdBarcodeChange> { change });
        }

        public void UpdateBarcodeInfo(List<BdBarcodeChange> changes)
        {
            foreach (var change in changes)
            {
                // A missing barcode throws; the changes before it in the list have already been
                // logged and saved by this loop when that happens.
                var barcode = _rep.GetFirst(u => u.Id == change.BarcodeId) ?? throw Oops.Bah(L.Text["条码Id: {0} 不存在", change.BarcodeId]);
                // The log is written before any field changes so BeforeJson holds the barcode as
                // it was; RollbackBarcodeInfo restores exactly that state.
                _rep.Change<BdBarcodeLog>().Insert(new BdBarcodeLog
                {
                    OpTranId = change.OpTranId,
                    BarcodeId = barcode.Id,
                    RelBillKey = change.RelBillKey,
                    RelBillId = change.RelBillId,
                    RelBillNo = change.RelBillNo,
                    BeforeJson = barcode.ToJson(),
                    CreateTime = DateTime.Now,
                });
                // Only Replace sets the quantity: a barcode of 10 with Replace and OpQty 4 becomes
                // 4, while any other OpQtyType leaves it at 10 here.
                barcode.Qty = change.OpQtyType == OpQtyType.Replace ? change.OpQty : barcode.Qty;
                barcode.Status = change.CurStatus;
                // Batch, dates, area, location and owner are copied as given, so a null in the
                // change clears the barcode's value.
                barcode.BatchNo = change.BatchNo;
                barcode.ProduceDate = change.ProduceDate;
                barcode.ExpiryDate = change.ExpiryDate;
                barcode.WhAreaId = change.DestWhAreaId;
                barcode.WhLocId = change.DestWhLocId;
                barcode.OwnerId = change.DestOwnerId;
                // When the flag is set the barcode keeps the bill it last ran under, though all
                // other fields still change.
                if (!change.NotUpdateLastExecBillInfo)
                {
                    barcode.LastExecBillId = change.RelBillId;
                    barcode.LastExecBillEntryId = change.RelBillEntryId;
                }
                _rep.Update(barcode);
            }
        }

        /// <summary>Restores the barcodes that a bill changed, latest change first, and drops its log.</summary>
        public void RollbackBarcodeInfo(string relBillKey, long relBillId)
        {
            var logRep = _rep.Change<BdBarcodeLog>();
            // Higher log ids are restored first, so when one bill changed a barcode twice the
            // earliest log, its state before the bill, is written last and wins: logs 1 (qty 10)
            // and 2 (qty 4) end at 10.
            foreach (var log in logRep.AsQueryable().Where(u => u.RelBillKey == relBillKey && u.RelBillId == relBillId).OrderByDescending(u => u.Id).ToList())
            {
                // The whole barcode is rebuilt from the logged JSON and updated by its key, so
                // every column returns to its logged value.
                _rep.Update(System.Text.Json.JsonSerializer.Deserialize<BdBarcode>(log.BeforeJson));
                logRep.Delete(log);
            }
        }

        /// <summary>Made quantity of the barcodes' production orders: the quantity of their barcodes that are neither scrapped nor used up.</summary>
        public void ReCalcMadeQty(List<BdBarcode> barcodes)
        {
            // Only barcodes whose source is a PrdMi with an id count, and Distinct makes each
            // order recalculated once however many of its barcodes were passed.
            foreach (var miId in barcodes.Where(u => u.SrcBillKey == nameof(PrdMi) && u.SrcBillId.HasValue).Select(u => u.SrcBillId.Value).Distinct())
            {
                // The sum runs over every barcode of that order in the database, not only the ones
                // passed in: barcodes of 5, 3 scrapped and 2 give MadeQty 7.
                var madeQty = _rep.AsQueryable().Where(u => u.SrcBillKey == nameof(PrdMi) && u.SrcBillId == miId && u.Status != BdBarcodeStatus.Scrap && u.Status != BdBarcodeStatus.Used).Sum(u => u.Qty);
                _rep.Change<PrdMi>().AsUpdateable().SetColumns(u => u.MadeQty == madeQty).Where(u => u.Id == miId).ExecuteCommand();
            }
        }
    }

    /// <summary>Refreshes a source bill's inspected quantity and latest result from its approved inspections.</summary>
    public abstract class InspectedBillService<T> : ITransient where T : InspectedBillBase, new()
    {
        private readonly SqlSugarRepository<T> _rep;

        protected InspectedBillService(SqlSugarRepository<T> rep)
        {
            _rep = rep;
        }

        public void RefreshStatus(List<long> ids)
        {
            foreach (var id in ids)
            {
                // Inspections match by SrcBillKey equal to the entity's type name and only
                // approved ones count; ordering by create time makes the last one the latest.
                var inspects = _rep.Change<QmInspect>().AsQueryable()
                    .Where(u => u.SrcBillKey == typeof(T).Name && u.SrcBillId == id && u.DocumentStatus == DocumentStatus.Approved)
                    .OrderBy(u => u.CreateTime).ToList();
                var bill = _rep.GetFirst(u => u.Id == id);
                // An id with no bill is skipped without an error.
                if (bill == null) continue;
                bill.InspectQty = inspects.Sum(u => u.InspectQty);
                // With no approved inspections the quantity becomes 0 and the result null, which
                // is what an unaudit leaves behind.
                bill.InspectResult = inspects.LastOrDefault()?.InspectResult;
                // Only the two inspection columns are written, so other fields of the loaded bill
                // are left as stored.
                _rep.Context.Updateable(bill).UpdateColumns(u => new { u.InspectQty, u.InspectResult }).ExecuteCommand();
            }
        }
    }

    /// <summary>
    /// Each subclass fixes T, and with it the SrcBillKey that RefreshStatus matches, to one bill
    /// entity.
    /// </summary>
    public class PrdMiService(SqlSugarRepository<PrdMi> rep) : InspectedBillService<PrdMi>(rep);

    public class StkInNoticeService(SqlSugarRepository<StkInNotice> rep) : InspectedBillService<StkInNotice>(rep);

    public class StkReceiveService(SqlSugarRepository<StkReceive> rep) : InspectedBillService<StkReceive>(rep);

    public class StkOutNoticeService(SqlSugarRepository<StkOutNotice> rep) : InspectedBillService<StkOutNotice>(rep);

    /// <summary>Warehouses, areas and owners that a user's roles may use.</summary>
    public class StkRoleWhAreaService(SqlSugarRepository<StkRoleWhArea> rep) : ITransient
    {
        public List<StkRoleWhArea> GetUserRoleWhAreas(long userId)
        {
            // The user's roles are read first; a user with no roles gives an empty id list, and
            // the next query then returns no rows.
            var roleIds = rep.Change<SysUserRole>().AsQueryable().Where(u => u.UserId == userId).Select(u => u.RoleId).ToList();
            return rep.GetList(u => roleIds.Contains(u.RoleId));
        }

        public List<long> GetUserWarehouseIdsByUserId(long userId)
        {
            // Several roles or areas can point at one warehouse, so Distinct keeps each warehouse
            // id once.
            return GetUserRoleWhAreas(userId).Select(u => u.WarehouseId).Distinct().ToList();
        }
    }

    public class SysEntityOutput
    {
        public string EntityName { get; set; }

        public string? Description { get; set; }
    }

    /// <summary>The entities of the program, from their table attributes.</summary>
    public class SysEntityService : ITransient
    {
        public Task<List<SysEntityOutput>> ListAsync()
        {
            // Scans every type of the loaded assemblies; types without SugarTable are dropped and
            // the rest are sorted by type name, all done synchronously and wrapped in a finished
            // task.
            return Task.FromResult(App.Assemblies.SelectMany(u => u.GetTypes())
                .Select(u => (Type: u, Table: u.GetCustomAttributes(typeof(SugarTable), false).OfType<SugarTable>().FirstOrDefault()))
                .Where(u => u.Table != null)
                .Select(u => new SysEntityOutput { EntityName = u.Type.Name, Description = u.Table.TableDescription })
                .OrderBy(u => u.EntityName).ToList());
        }
    }

    /// <summary>A code generated from a rule, with its serial number.</summary>
    public class SysCodeRuleGenerateInfo
    {
        public string GenerateNo { get; set; }

        public decimal? SerialNo { get; set; }

        public string? FormatSerialNo { get; set; }

        public SysCodeRule CodeRule { get; set; }
    }
}

namespace Lanvirex.Application.Erp.Barcode
{
    /// <summary>ERP organisation of a warehouse.</summary>
    public class CloudOrg
    {
        public string? OrgId { get; set; }

        public string? OrgNumber { get; set; }

        public string? OrgName { get; set; }
    }

    public class BarBarcodeBuildInput
    {
        public List<BarBarcode> Barcodes { get; set; } = new();
    }

    public class UpdatePrintedQtyInput
    {
        public List<long> BarcodeIds { get; set; } = new();
    }

    public class BarBarcodeDisuseInput
    {
        public List<long> BarcodeIds { get; set; } = new();
    }
}
