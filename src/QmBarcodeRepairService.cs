/*
 * Records repairs of inspected barcodes as bills and keeps the related records in step with
 * approval. Every add or update passes through one validation that ties the repair result to the
 * unqualified quantity and to the repair details it requires. Approval sets the barcode's status
 * from the result, recalculates made quantities for scraps, writes the result to the matching
 * inspection barcode entry and refreshes status for the entity's MiId. Unapproval rolls the
 * barcode back through the change recorded under this entity's name and id, recalculates again,
 * clears the inspection entry's result and refreshes the same MiId.
 */
using Lanvirex.Application.Model;
using Lanvirex.Core.Entity;
using Lanvirex.Core.Enum;

namespace Lanvirex.Application;

/// <summary>
/// Exposes the service as a dynamic API in the default business group, with order 100.
/// </summary>
[ApiDescriptionSettings("默认业务分组", Name = nameof(QmBarcodeRepair), Order = 100)]
public class QmBarcodeRepairService : QmBaseBillService<QmBarcodeRepair>, IDynamicApiController, ITransient
{
    /// <summary>
    /// Used as RelBillKey when the barcode change is written at approval and as the key passed to
    /// rollback at unapproval, so both sides name the same record.
    /// </summary>
    protected string EntityName => nameof(QmBarcodeRepair);
    protected BdBarcodeService BarcodeService { get; }
    protected PrdMiService MiService { get; }

    /// <inheritdoc />
    public QmBarcodeRepairService(IServiceProvider serviceProvider, SqlSugarRepository<QmBarcodeRepair> rep) : base(serviceProvider, rep)
    {
        // Both helpers are resolved from the service provider, and approval and unapproval each
        // use both of them.
        BarcodeService = serviceProvider.GetService<BdBarcodeService>();
        MiService = serviceProvider.GetService<PrdMiService>();
    }

    /// <inheritdoc />
    protected override List<LiteSearchColumn> GetCustomQueryDefaultSearchColumns(IDictionary<string, QueryColumnInfo> columnInfos)
    {
        // Default search filters: barcode, bill number and applying operation match by Like
        // through text inputs, while the inspection result matches exactly through a select.
        return new()
        {
            new() { FieldName = nameof(QmBarcodeRepair.BarcodeBarcode), Op = DataQueryOp.Like, InputCtrl = InputCtrlType.Input },
            new() { FieldName = nameof(QmBarcodeRepair.BillNo), Op = DataQueryOp.Like, InputCtrl = InputCtrlType.Input },
            new() { FieldName = nameof(QmBarcodeRepair.ApplyOperName), Op = DataQueryOp.Like, InputCtrl = InputCtrlType.Input },
            new() { FieldName = nameof(QmBarcodeRepair.InspectResult), Op = DataQueryOp.Equals, InputCtrl = InputCtrlType.Select },
        };
    }

    /// <inheritdoc />
    protected override List<string> GetCustomQueryDefaultFieldNames(IDictionary<string, QueryColumnInfo> columnInfos)
    {
        // Default result columns, shown in this order.
        return new()
        {
            nameof(QmBarcodeRepair.BillNo),
            nameof(QmBarcodeRepair.DocumentStatus),
            nameof(QmBarcodeRepair.BarcodeBarcode),
            nameof(QmBarcodeRepair.MaterialNumber),
            nameof(QmBarcodeRepair.MaterialName),
            nameof(QmBarcodeRepair.MaterialSpecification),
            nameof(QmBarcodeRepair.ApplyOperName),
            nameof(QmBarcodeRepair.ApplyDefectReasonName),
            nameof(QmBarcodeRepair.ApplyQty),
            nameof(QmBarcodeRepair.UnqualifiedQty),
            nameof(QmBarcodeRepair.RepairResult),
            nameof(QmBarcodeRepair.MiBillNo),
            nameof(QmBarcodeRepair.InspectBillNo),
            nameof(QmBarcodeRepair.LineName),
            nameof(QmBarcodeRepair.OperEmpName),
            nameof(QmBarcodeRepair.RepairEmpName),
            nameof(QmBarcodeRepair.DefectReasonName),
            nameof(QmBarcodeRepair.DefectProcessName),
            nameof(QmBarcodeRepair.ReworkOperName),
            nameof(QmBarcodeRepair.CreateTime),
            nameof(QmBarcodeRepair.CreateUserName),
        };
    }

    /// <inheritdoc />
    protected override void OnBeforeAdd(QmBarcodeRepair entity)
    {
        // The base hook runs first, then the shared validation, so adds and updates reject the
        // same inconsistent results.
        base.OnBeforeAdd(entity);
        BeforeSaveHandle(entity);
    }

    /// <inheritdoc />
    protected override void OnBeforeUpdate(QmBarcodeRepair entity)
    {
        base.OnBeforeUpdate(entity);
        BeforeSaveHandle(entity);
    }

    /// <summary>
    /// Throws a localized business error at the first broken rule. For example, Qualified with
    /// UnqualifiedQty 1 stops at the first check, and Scrap with UnqualifiedQty 0 stops at the
    /// quantity check before any detail is examined.
    /// </summary>
    private void BeforeSaveHandle(QmBarcodeRepair entity)
    {
        // 维修结果为合格或让步接收时，不合格数需要为0
        if (entity.RepairResult is QmBarcodeRepairResult.Qualified or QmBarcodeRepairResult.Concession)
        {
            if (entity.UnqualifiedQty > 0)
            {
                throw Oops.Bah(L.Text["维修结果为合格或让步接收时，不合格数需要为0"]);
            }
        }
        else
        {
            // 维修结果为返修或报废时，不合格数需要大于0
            if (entity.UnqualifiedQty == 0)
            {
                throw Oops.Bah(L.Text["维修结果为返修或报废时，不合格数需要大于0"]);
            }

            // Any result other than Qualified or Concession reaches here. It needs the repair item
            // text and the defect reason, process, item and item entry ids, checked in this order.
            if (string.IsNullOrEmpty(entity.InspectChildItem))
            {
                throw Oops.Bah(L.Text["维修结果为返修或报废时，维修项目不能为空"]);
            }

            if (entity.DefectReasonId == null)
            {
                throw Oops.Bah(L.Text["维修结果为返修或报废时，维修不良原因不能为空"]);
            }

            if (entity.DefectProcessId == null)
            {
                throw Oops.Bah(L.Text["维修结果为返修或报废时，维修方法不能为空"]);
            }

            if (entity.InspectItemId == null)
            {
                throw Oops.Bah(L.Text["维修结果为返修或报废时，维修项目Id不能为空"]);
            }

            if (entity.InspectItemEntryId == null)
            {
                throw Oops.Bah(L.Text["维修结果为返修或报废时，维修项目明细Id不能为空"]);
            }

            // 维修结果为返修时，返修工序为空时需要提示
            if (entity.RepairResult == QmBarcodeRepairResult.Rework)
            {
                // Only Rework needs a rework operation, so Scrap passes without one. For example,
                // Rework with UnqualifiedQty 2 and every detail set except ReworkOperId is
                // rejected here.
                if (entity.ReworkOperId == null)
                {
                    throw Oops.Bah(L.Text["维修结果为返修时，返修工序不能为空"]);
                }
            }
        }
    }

    /// <inheritdoc />
    protected override void OnAfterAudit(QmBarcodeRepair entity)
    {
        // The base audit runs first. Then the barcode status changes before made quantities are
        // recalculated.
        base.OnAfterAudit(entity);
        UpdateBarcodeInfo(entity);
        ReCalcBillMadeQty(entity);

        // 回写检验条码明细的维修结果
        var inspectRep = Rep.Change<QmInspectBarcodeEntry>();
        // Finds the inspection barcode entry by the repair's InspectId and BarcodeId. If none
        // matches, the write-back is skipped and approval continues.
        var barcodeEntry = inspectRep.GetFirst(u => u.Id == entity.InspectId && u.BarcodeId == entity.BarcodeId);
        if (barcodeEntry != null)
        {
            barcodeEntry.RepairResult = entity.RepairResult;
            inspectRep.Update(barcodeEntry);
        }

        // Refreshes the status of the single MiId after all the writes above.
        MiService.RefreshStatus(new List<long>() { entity.MiId });
    }

    /// <inheritdoc />
    protected override void OnAfterUnAudit(QmBarcodeRepair entity)
    {
        base.OnAfterUnAudit(entity);
        // Reverses the barcode change recorded at approval, keyed by EntityName and this repair's
        // id.
        BarcodeService.RollbackBarcodeInfo(EntityName, entity.Id);
        // Recalculates again only for Scrap, after the rollback, mirroring approval, where
        // recalculation follows the status change.
        ReCalcBillMadeQty(entity);

        // 清除检验条码明细的维修结果
        var inspectRep = Rep.Change<QmInspectBarcodeEntry>();
        var barcodeEntry = inspectRep.GetFirst(u => u.Id == entity.InspectId && u.BarcodeId == entity.BarcodeId);
        if (barcodeEntry != null)
        {
            // Setting the result to null leaves the inspection entry without a repair result
            // again.
            barcodeEntry.RepairResult = null;
            inspectRep.Update(barcodeEntry);
        }

        MiService.RefreshStatus(new List<long>() { entity.MiId });
    }

    private void UpdateBarcodeInfo(QmBarcodeRepair entity)
    {
        var barcode = entity.Barcode;
        // Qualified and Concession return the barcode to QualityInspect, Rework sets Rework and
        // Scrap sets Used. Any other value throws ArgumentOutOfRangeException, which aborts the
        // approval.
        var status = entity.RepairResult switch
        {
            QmBarcodeRepairResult.Qualified or QmBarcodeRepairResult.Concession => BdBarcodeStatus.QualityInspect,
            QmBarcodeRepairResult.Rework => BdBarcodeStatus.Rework,
            QmBarcodeRepairResult.Scrap => BdBarcodeStatus.Used,
            _ => throw new ArgumentOutOfRangeException(),
        };
        // Replace passes the barcode's own quantity, batch, dates, area, location and owner, so
        // only the status differs from the barcode's current values. Source fields stay null.
        var input = new BdBarcodeChange
        {
            OpTranId = null,
            BarcodeId = barcode.Id,
            OpQty = barcode.Qty,
            OpQtyType = OpQtyType.Replace,
            CurStatus = status,
            BatchNo = barcode.BatchNo,
            ProduceDate = barcode.ProduceDate,
            ExpiryDate = barcode.ExpiryDate,
            RelBillKey = EntityName,
            RelBillId = entity.Id,
            RelBillEntryId = null,
            RelBillNo = entity.BillNo,
            RelBillType = null,
            RelBillEntrySeq = null,
            SrcWhAreaId = null,
            SrcWhLocId = null,
            DestWhAreaId = barcode.WhAreaId,
            DestWhLocId = barcode.WhLocId,
            SrcOwnerId = null,
            DestOwnerId = barcode.OwnerId,
            NotUpdateLastExecBillInfo = true,
        };
        // The change carries RelBillKey and RelBillId equal to the pair that unapproval hands to
        // RollbackBarcodeInfo.
        BarcodeService.UpdateBarcodeInfo(input);
    }

    /// <summary>
    /// 重算和更新制单数
    /// </summary>
    /// <param name="entity"></param>
    private void ReCalcBillMadeQty(QmBarcodeRepair entity)
    {
        // 维修结果为报废时，才需要重算条码制单数
        if (entity.RepairResult != QmBarcodeRepairResult.Scrap)
        {
            // Non-scrap results leave made quantities untouched, on both approval and unapproval.
            return;
        }

        BarcodeService.ReCalcMadeQty(new List<BdBarcode>() { entity.Barcode });
    }
}

/// <summary>
/// Carries a repair submission: the barcode, the inspection bill, the result and the unqualified
/// quantity, plus optional ids for operator, equipment, repairer and the details that validation
/// requires for Rework and Scrap.
/// </summary>
public class QmBarcodeRepairDeskSubmitInput
{
    public long BarcodeId { get; set; }
    public long InspectBillId { get; set; }
    public QmBarcodeRepairResult RepairResult { get; set; }
    public decimal UnqualifiedQty { get; set; }
    public long? OperEmpId { get; set; }
    public long? EquipmentId { get; set; }
    public long? RepairEmpId { get; set; }
    public long? InspectItemEntryId { get; set; }
    public long? DefectReasonId { get; set; }
    public long? DefectProcessId { get; set; }
    public long? ReworkOperId { get; set; }
}

/// <summary>
/// Data returned for one barcode: its MiId and bill numbers, the inspection bill and business type,
/// material, the applying operation and defect reason, line, RepairTimes, the inspection item with
/// its child items, and the rework operation options.
/// </summary>
public class QmBarcodeRepairDeskOutput
{
    public long? BarcodeId { get; set; }
    public string Barcode { get; set; }
    public long MiId { get; set; }
    public long MiEntryId { get; set; }
    public string MiBillNo { get; set; }
    public long InspectBillId { get; set; }
    public string InspectBillNo { get; set; }
    public QmInspectBusinessType InspectBusinessType { get; set; }
    public decimal ApplyQty { get; set; }
    public long MaterialId { get; set; }
    public string MaterialNumber { get; set; }
    public string MaterialName { get; set; }
    public string MaterialSpecification { get; set; }
    public long ApplyOperId { get; set; }
    public string ApplyOperName { get; set; }
    public int ApplyOperNo { get; set; }
    public long ApplyDefectReasonId { get; set; }
    public string ApplyDefectReasonName { get; set; }
    public long? LineId { get; set; }
    public string LineName { get; set; }
    public int RepairTimes { get; set; }
    public QmBarcodeRepairDeskInspectItemInfo InspectItemInfo { get; set; }
    public List<QmInspectReworkOperInfo> ReworkOperList { get; set; }
}

/// <summary>
/// One inspection item with its child entries. Each child pairs an InspectItemEntryId with its
/// InspectChildItem text.
/// </summary>
public class QmBarcodeRepairDeskInspectItemInfo
{
    public long InspectItemId { get; set; }
    public string InspectItemNumber { get; set; }
    public string InspectItemName { get; set; }
    public List<QmBarcodeRepairDeskInspectChildItemInfo> InspectChildItemInfos { get; set; }
}

public class QmBarcodeRepairDeskInspectChildItemInfo
{
    public long InspectItemEntryId { get; set; }
    public string InspectChildItem { get; set; }
}

/// <summary>
/// Identifies a defect reason by id, number and name.
/// </summary>
public class QmBarcodeRepairDeskDefectReason
{
    public long DefectReasonId { get; set; }
    public string DefectReasonNumber { get; set; }
    public string DefectReasonName { get; set; }
}

/// <summary>
/// Pairs a defect process with the defect reason it belongs to, each given by id, number and name.
/// </summary>
public class QmBarcodeRepairDeskDefectProcess
{
    public long DefectReasonId { get; set; }
    public string DefectReasonNumber { get; set; }
    public string DefectReasonName { get; set; }
    public long DefectProcessId { get; set; }
    public string DefectProcessNumber { get; set; }
    public string DefectProcessName { get; set; }
}
