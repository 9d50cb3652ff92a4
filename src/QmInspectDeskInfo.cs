/*
 * Data shapes of the inspection desk: what a scan returns (a bill line or an inventory row, each
 * with its barcodes), the inspection items to fill in, the defect reasons with their ways of
 * handling, the rework operations, and what a submitted inspection carries. The types only nest
 * and hold no logic: a scan result holds barcode infos, a barcode may hold one defect reason,
 * which lists its processes, and an inspect item lists its child items. The three submit inputs
 * share the totals, result, handling, images, barcodes and entry results of the abstract base and
 * differ only in how they point at the bill.
 */
namespace Lanvirex.Application;

/// <summary>扫码结果：单据行</summary>
public class QmInspectDeskScanInfo
{
    public string BillKey { get; set; }
    public long BillId { get; set; }
    public long? BillEntryId { get; set; }
    public string? BillNo { get; set; }
    public decimal Qty { get; set; }
    public long MaterialId { get; set; }
    public string? MaterialNumber { get; set; }
    public string? MaterialName { get; set; }
    public string? MaterialSpecification { get; set; }
    public long? OperId { get; set; }
    public string? OperName { get; set; }
    public int? OperNo { get; set; }
    public bool IsEnableBarcodeRepairDesk { get; set; }
    /// <summary>
    /// Nullable, unlike the child lists of the item and defect types, so a scan result may carry no
    /// barcode list at all.
    /// </summary>
    public List<QmInspectDeskBarcodeInfo>? BarcodeInfos { get; set; }
}

/// <summary>扫码结果：库存</summary>
public class QmInspectDeskInventoryScanInfo
{
    public long InvId { get; set; }
    public decimal Qty { get; set; }
    public long MaterialId { get; set; }
    public string? MaterialNumber { get; set; }
    public string? MaterialName { get; set; }
    public string? MaterialSpecification { get; set; }
    public string? BatchNo { get; set; }
    public DateTime? ProduceDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public long? WarehouseId { get; set; }
    public string? WarehouseName { get; set; }
    public long? WhAreaId { get; set; }
    public string? WhAreaName { get; set; }
    public long? WhLocId { get; set; }
    public string? WhLocName { get; set; }
    public long? ContainerId { get; set; }
    public string? ContainerNumber { get; set; }
    public long? OwnerId { get; set; }
    public string? OwnerName { get; set; }
    public long? AuxPropValueId { get; set; }
    public string? AuxPropValueName { get; set; }
    public List<QmInspectDeskBarcodeInfo>? BarcodeInfos { get; set; }
}

/// <summary>扫码结果：条码</summary>
public class QmInspectDeskBarcodeInfo
{
    public long BarcodeId { get; set; }
    public string? Barcode { get; set; }
    public decimal Qty { get; set; }
    public decimal InspectQty { get; set; }
    public QmInspectDeskDefectReason? DefectReason { get; set; }
}

/// <summary>检验项目</summary>
public class QmInspectDeskInspectItemInfo
{
    public long InspectItemId { get; set; }
    public string? InspectItemNumber { get; set; }
    public string? InspectItemName { get; set; }
    /// <summary>
    /// A non-nullable type with no initializer: the list is null until it is assigned, so a reader
    /// cannot count on an empty list here; the same holds for DefectProcesses, Barcodes and
    /// InspectEntryResults.
    /// </summary>
    public List<QmInspectDeskInspectChildItemInfo> InspectChildItemInfos { get; set; }
}

/// <summary>检验项目明细</summary>
public class QmInspectDeskInspectChildItemInfo
{
    public long InspectItemEntryId { get; set; }
    public string? InspectChildItem { get; set; }
    public string? InspectMethod { get; set; }
    public string? InspectStdValue { get; set; }
    public string? DataInputType { get; set; }
    public string? InspectFloatValue { get; set; }
    public bool IsSpecial { get; set; }
}

/// <summary>不良原因及其处理方式</summary>
public class QmInspectDeskDefectReason
{
    public long DefectReasonId { get; set; }
    public string? DefectReasonNumber { get; set; }
    public string? DefectReasonName { get; set; }
    public List<QmInspectDeskDefectProcess> DefectProcesses { get; set; }
}

/// <summary>不良处理方式</summary>
public class QmInspectDeskDefectProcess
{
    /// <summary>
    /// Each process repeats its reason's id, number and name, so a flat list of processes can be
    /// read without going back to the parent reason.
    /// </summary>
    public long DefectReasonId { get; set; }
    public string? DefectReasonNumber { get; set; }
    public string? DefectReasonName { get; set; }
    public long DefectProcessId { get; set; }
    public string? DefectProcessNumber { get; set; }
    public string? DefectProcessName { get; set; }
}

/// <summary>返工工序</summary>
public class QmInspectReworkOperInfo
{
    public long OperId { get; set; }
    public int OperNo { get; set; }
    public string? OperNumber { get; set; }
    public string? OperName { get; set; }
}

/// <summary>检验提交的公共内容</summary>
public abstract class QmInspectDeskSubmitInputBase
{
    public long BillId { get; set; }
    public decimal TotalInspectQty { get; set; }
    public decimal TotalSamplingQty { get; set; }
    public decimal TotalUnqualifiedQty { get; set; }
    public long InspectEmpId { get; set; }
    /// <summary>
    /// Result and handling are enums, so they bind to their numeric or named members only.
    /// </summary>
    public QmInspectResult InspectResult { get; set; }
    public QmInspectHandle InspectHandle { get; set; }
    public List<string>? ImagePaths { get; set; }
    public List<QmInspectDeskSubmitBarcode> Barcodes { get; set; }
    public List<QmInspectDeskSubmitInspectEntryResult> InspectEntryResults { get; set; }
}

/// <summary>成品检验 提交（制令单或入库通知单）</summary>
public class QmInspectDeskProductSubmitInput : QmInspectDeskSubmitInputBase
{
    /// <summary>
    /// Unlike the receive and shipment inputs, the bill key travels with the input, so this one
    /// class serves more than one kind of bill, as its summary names.
    /// </summary>
    public string BillKey { get; set; }
    /// <summary>
    /// Nullable here but a plain long in the receive and shipment inputs, where an entry id left
    /// out of the input reads as 0 instead of null.
    /// </summary>
    public long? BillEntryId { get; set; }
    public long? ReworkOperId { get; set; }
    public long? LineId { get; set; }
}

/// <summary>委外收货检验 提交</summary>
public class QmInspectDeskReceiveSubmitInput : QmInspectDeskSubmitInputBase
{
    public long BillEntryId { get; set; }
}

/// <summary>出货检验 提交</summary>
public class QmInspectDeskShipmentSubmitInput : QmInspectDeskSubmitInputBase
{
    public long BillEntryId { get; set; }
}
