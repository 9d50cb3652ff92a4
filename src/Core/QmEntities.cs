/*
 * Maps the quality tables. These cover inspection bills with item rows, defect reason and handling
 * rows beneath each item, and inspected barcode rows; inspection item templates with child rows
 * and allowed defect reason types; defect reasons and handling methods; and barcode repair bills.
 * Inspection and repair bills store names and numbers beside ids and point back to a source bill.
 * The Navigate attributes form the trees QmInspect → Entries → DefectEntries →
 * DefectProcessEntries and QmInspect → BarcodeEntries → Barcode, which IncludeNavCol with isDeep
 * loads together.
 */
using SqlSugar;

namespace Lanvirex.Core.Entity
{
    [SugarTable(nameof(QmInspect), "检验单")]
    public class QmInspect : BillEntityBase
    {
        /// <summary>
        /// No member of QmInspectBusinessType is 0, so an unset value has no name.
        /// </summary>
        public QmInspectBusinessType BusinessType { get; set; }

        public string? Memo { get; set; }

        public long? CustomerId { get; set; }

        public string? CustomerName { get; set; }

        public long? SupplierId { get; set; }

        public int? OperNo { get; set; }

        public long? OperId { get; set; }

        public string? OperName { get; set; }

        public long MaterialId { get; set; }

        public string? MaterialNumber { get; set; }

        public string? MaterialName { get; set; }

        public string? MaterialSpecification { get; set; }

        public long? UnitId { get; set; }

        public string? UnitName { get; set; }

        /// <summary>
        /// The QmInspect1002 message requires InspectQty to equal QualifiedQty plus UnqualifiedQty;
        /// 10 inspected must split as, say, 8 and 2. SamplingQty is not part of that sum.
        /// </summary>
        public decimal InspectQty { get; set; }

        public decimal SamplingQty { get; set; }

        public decimal QualifiedQty { get; set; }

        public decimal UnqualifiedQty { get; set; }

        public string? BatchNo { get; set; }

        public DateTime? ProduceDate { get; set; }

        public DateTime? ExpiryDate { get; set; }

        public string? OrderBillNo { get; set; }

        public string? OutSrcBillNo { get; set; }

        public string? SrcBillKey { get; set; }

        public string? SrcBillNo { get; set; }

        public int? SrcBillEntrySeq { get; set; }

        public long? SrcBillId { get; set; }

        public long? SrcBillEntryId { get; set; }

        public string? InspectType { get; set; }

        /// <summary>
        /// Nullable so a bill without a result can be stored; QmInspect1000 is the message for that
        /// empty result.
        /// </summary>
        public QmInspectResult? InspectResult { get; set; }

        public QmInspectHandle? InspectHandle { get; set; }

        public long? ReworkOperId { get; set; }

        public DateTime? InspectTime { get; set; }

        public long? InspectEmpId { get; set; }

        public string? InspectEmpName { get; set; }

        public long? OperEmpId { get; set; }

        public long? EquipmentId { get; set; }

        public long? LineId { get; set; }

        public long? InspectItemId { get; set; }

        public string? Picture1 { get; set; }

        public string? Picture2 { get; set; }

        public string? Picture3 { get; set; }

        public long? WarehouseId { get; set; }

        public long? WhAreaId { get; set; }

        public long? WhLocId { get; set; }

        public long? ContainerId { get; set; }

        public long? OwnerId { get; set; }

        public long? AuxPropValueId { get; set; }

        /// <summary>
        /// Loads the QmInspectEntry rows whose Id equals this bill's Id.
        /// </summary>
        [Navigate(NavigateType.OneToMany, nameof(QmInspectEntry.Id))]
        public List<QmInspectEntry> Entries { get; set; }

        [Navigate(NavigateType.OneToMany, nameof(QmInspectBarcodeEntry.Id))]
        public List<QmInspectBarcodeEntry> BarcodeEntries { get; set; }
    }

    [SugarTable(nameof(QmInspectEntry), "检验单检验项目")]
    public class QmInspectEntry : EntryBase
    {
        public string? InspectChildItem { get; set; }

        public string? InspectMethod { get; set; }

        public string? InspectStdValue { get; set; }

        public string? InspectFloatValue { get; set; }

        public bool IsSpecial { get; set; }

        public string? InspectData1 { get; set; }

        public string? InspectData2 { get; set; }

        public string? InspectData3 { get; set; }

        public string? InspectData4 { get; set; }

        public string? InspectData5 { get; set; }

        public string? Memo { get; set; }

        /// <summary>
        /// Matched on RelEntryId rather than Id: a defect row's RelEntryId holds the EntryId of the
        /// QmInspectEntry it belongs to.
        /// </summary>
        [Navigate(NavigateType.OneToMany, nameof(QmInspectDefectEntry.RelEntryId))]
        public List<QmInspectDefectEntry> DefectEntries { get; set; }
    }

    [SugarTable(nameof(QmInspectDefectEntry), "检验单不良原因")]
    public class QmInspectDefectEntry : EntryBase
    {
        public long RelEntryId { get; set; }

        public long? DefectReasonId { get; set; }

        public string? Memo { get; set; }

        /// <summary>
        /// Same pattern one level down: RelEntryId holds the EntryId of the parent
        /// QmInspectDefectEntry.
        /// </summary>
        [Navigate(NavigateType.OneToMany, nameof(QmInspectDefectProcessEntry.RelEntryId))]
        public List<QmInspectDefectProcessEntry> DefectProcessEntries { get; set; }
    }

    [SugarTable(nameof(QmInspectDefectProcessEntry), "检验单不良处理")]
    public class QmInspectDefectProcessEntry : EntryBase
    {
        public long RelEntryId { get; set; }

        public long DefectProcessId { get; set; }

        public string? DefectProcessNumber { get; set; }

        public string? DefectProcessName { get; set; }

        public string? Memo { get; set; }
    }

    [SugarTable(nameof(QmInspectBarcodeEntry), "检验单条码")]
    public class QmInspectBarcodeEntry : EntryBase
    {
        public long BarcodeId { get; set; }

        /// <summary>
        /// Per-barcode quantities, next to the bill-level InspectQty and UnqualifiedQty on
        /// QmInspect.
        /// </summary>
        public decimal InspectQty { get; set; }

        public decimal UnqualifiedQty { get; set; }

        public long? DefectReasonId { get; set; }

        public QmBarcodeRepairResult? RepairResult { get; set; }

        /// <summary>
        /// One-to-one on this row's BarcodeId, matched to the primary key Id of BdBarcode.
        /// </summary>
        [Navigate(NavigateType.OneToOne, nameof(BarcodeId))]
        public BdBarcode Barcode { get; set; }
    }

    [SugarTable(nameof(QmInspectItem), "检验项目")]
    public class QmInspectItem : EntityBase
    {
        public string? Number { get; set; }

        public string? Name { get; set; }

        public bool IsForbid { get; set; }

        public QmInspectBusinessType BusinessType { get; set; }

        /// <summary>
        /// The nullable MaterialId, MaterialGroupId and OperId leave room for each BindType;
        /// Material_Oper is the type that names both a material and a step.
        /// </summary>
        public QmInspectBindType BindType { get; set; }

        public long? MaterialId { get; set; }

        public long? MaterialGroupId { get; set; }

        public long? OperId { get; set; }

        public string? InspectType { get; set; }

        [Navigate(NavigateType.OneToMany, nameof(QmInspectItemEntry.Id))]
        public List<QmInspectItemEntry> Entries { get; set; }
    }

    [SugarTable(nameof(QmInspectItemEntry), "检验项目明细")]
    public class QmInspectItemEntry : EntryBase
    {
        public string? InspectChildItem { get; set; }

        public string? InspectMethod { get; set; }

        public string? InspectStdValue { get; set; }

        public string? DataInputType { get; set; }

        public string? InspectFloatValue { get; set; }

        public bool IsSpecial { get; set; }
    }

    /// <summary>Defect reason types allowed for one child item (RelEntryId) of an inspection item.</summary>
    [SugarTable(nameof(QmInspectItemReasonEntry), "检验项目不良原因类型")]
    public class QmInspectItemReasonEntry : EntryBase
    {
        public long RelEntryId { get; set; }

        public long DefectReasonTypeId { get; set; }
    }

    [SugarTable(nameof(QmDefectReason), "不良原因")]
    public class QmDefectReason : EntityBase
    {
        public string? Number { get; set; }

        public string? Name { get; set; }

        public long DefectTypeId { get; set; }
    }

    [SugarTable(nameof(QmDefectProcess), "不良处理方式")]
    public class QmDefectProcess : EntityBase
    {
        public string? Number { get; set; }

        public string? Name { get; set; }

        public bool IsForbid { get; set; }

        public long DefectReasonId { get; set; }

        /// <summary>
        /// This navigation is not reached from QmInspect, because QmInspectDefectProcessEntry has
        /// no Navigate property, so a deep include of QmInspect does not load defect reasons.
        /// </summary>
        [Navigate(NavigateType.OneToOne, nameof(DefectReasonId))]
        public QmDefectReason DefectReason { get; set; }
    }

    /// <summary>
    /// Stores barcode, bill numbers, material and names as text next to the ids, so a repair can be
    /// shown without joins.
    /// </summary>
    [SugarTable(nameof(QmBarcodeRepair), "条码维修单")]
    public class QmBarcodeRepair : BillEntityBase
    {
        public long BarcodeId { get; set; }

        public string? BarcodeBarcode { get; set; }

        public long InspectId { get; set; }

        public string? InspectBillNo { get; set; }

        public QmInspectResult? InspectResult { get; set; }

        public long MiId { get; set; }

        public string? MiBillNo { get; set; }

        public string? MaterialNumber { get; set; }

        public string? MaterialName { get; set; }

        public string? MaterialSpecification { get; set; }

        public string? ApplyOperName { get; set; }

        public string? ApplyDefectReasonName { get; set; }

        public decimal ApplyQty { get; set; }

        public decimal UnqualifiedQty { get; set; }

        /// <summary>
        /// Not nullable, so a new repair reads Qualified (0) until set, unlike
        /// QmInspectBarcodeEntry.RepairResult, which can be null.
        /// </summary>
        public QmBarcodeRepairResult RepairResult { get; set; }

        public string? LineName { get; set; }

        public string? OperEmpName { get; set; }

        public string? RepairEmpName { get; set; }

        public string? InspectChildItem { get; set; }

        public long? InspectItemId { get; set; }

        public long? InspectItemEntryId { get; set; }

        public long? DefectReasonId { get; set; }

        public string? DefectReasonName { get; set; }

        public long? DefectProcessId { get; set; }

        public string? DefectProcessName { get; set; }

        public long? ReworkOperId { get; set; }

        public string? ReworkOperName { get; set; }

        [Navigate(NavigateType.OneToOne, nameof(BarcodeId))]
        public BdBarcode Barcode { get; set; }
    }
}
