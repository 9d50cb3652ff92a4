/*
 * Declares the SqlSugar table mappings for barcode data and coding rules. It covers barcode
 * archive rows with material, batch, date, print and disuse fields; a generated-quantity row per
 * source row; live barcode rows with stock location and source bill ids; a per-bill change log
 * that keeps a barcode's earlier state as JSON; and coding rules with ordered elements and serial
 * counters. Each class maps to the table named by its class name, with the Chinese text as the
 * table description.
 */
using SqlSugar;

namespace Lanvirex.Core.Entity
{
    /// <summary>
    /// Identifies its source bill by text keys and its material by number and name, where BdBarcode
    /// uses numeric ids.
    /// </summary>
    [SugarTable(nameof(BarBarcode), "条码档案")]
    public class BarBarcode : EntityBase
    {
        public string? Barcode { get; set; }

        public string? FuncKey { get; set; }

        public string? SourceBillKey { get; set; }

        public string? SourceBillId { get; set; }

        public string? SourceBillEntryId { get; set; }

        public string? OrgNumber { get; set; }

        public string? MaterialNumber { get; set; }

        public string? MaterialName { get; set; }

        public decimal Qty { get; set; }

        public bool IsBatchManage { get; set; }

        public string? BatchNo { get; set; }

        public bool IsKfPeriod { get; set; }

        public ExpUnit ExpUnit { get; set; }

        public int ExpPeriod { get; set; }

        public DateTime? ProduceDate { get; set; }

        public DateTime? ExpiryDate { get; set; }

        /// <summary>
        /// BarcodeStatus 0 is 使用中, so a new row has that status until Status is set.
        /// </summary>
        public BarcodeStatus Status { get; set; }

        public long BuildTranId { get; set; }

        public string? UsedCodeRule { get; set; }

        public int PrintedQty { get; set; }

        public DateTime? LastPrintTime { get; set; }

        public long? LastPrintUserId { get; set; }

        public string? LastPrintUserName { get; set; }

        public DateTime? DisuseTime { get; set; }

        public long? DisuseUserId { get; set; }

        public string? DisuseUserName { get; set; }
    }

    /// <summary>
    /// Carries the same FuncKey, SourceBillKey, SourceBillId and SourceBillEntryId fields as
    /// BarBarcode, so a made-quantity row can be matched to the archive rows of the same source
    /// row.
    /// </summary>
    [SugarTable(nameof(BarBarcodeMade), "条码已生成数量")]
    public class BarBarcodeMade : EntityBase
    {
        public string? FuncKey { get; set; }

        public string? SourceBillKey { get; set; }

        public string? SourceBillId { get; set; }

        public string? SourceBillEntryId { get; set; }

        public decimal MadeQty { get; set; }
    }

    [SugarTable(nameof(BdBarcode), "条码")]
    public class BdBarcode : EntityBase
    {
        public string? Barcode { get; set; }

        public long MaterialId { get; set; }

        public decimal Qty { get; set; }

        /// <summary>
        /// WillBeChecked is 0, so a new BdBarcode has that status until Status is set.
        /// </summary>
        public BdBarcodeStatus Status { get; set; }

        public string? BatchNo { get; set; }

        public DateTime? ProduceDate { get; set; }

        public DateTime? ExpiryDate { get; set; }

        public long? WarehouseId { get; set; }

        public long? WhAreaId { get; set; }

        public long? WhLocId { get; set; }

        public long? ContainerId { get; set; }

        public long? OwnerId { get; set; }

        public long? AuxPropValueId { get; set; }

        public string? SrcBillKey { get; set; }

        public long? SrcBillId { get; set; }

        public long? SrcBillEntryId { get; set; }

        public long? LastExecBillId { get; set; }

        public long? LastExecBillEntryId { get; set; }

        public long? CurMiEntryId { get; set; }
    }

    /// <summary>A bill's change of a barcode, with the barcode as it was before, for rollback.</summary>
    [SugarTable(nameof(BdBarcodeLog), "条码变更记录")]
    public class BdBarcodeLog : EntityBase
    {
        public long? OpTranId { get; set; }

        public long BarcodeId { get; set; }

        public string? RelBillKey { get; set; }

        public long RelBillId { get; set; }

        public string? RelBillNo { get; set; }

        /// <summary>
        /// CodeFirst_BigString makes code-first create a large text column, so a long JSON copy of
        /// a BdBarcode is not held to the default string length.
        /// </summary>
        [SugarColumn(ColumnDataType = StaticConfig.CodeFirst_BigString)]
        public string? BeforeJson { get; set; }
    }

    [SugarTable(nameof(SysCodeRule), "编码规则")]
    public class SysCodeRule : EntityBase
    {
        public string? Number { get; set; }

        public string? Name { get; set; }

        public bool IsForbid { get; set; }

        public string? EntityName { get; set; }

        public string? Description { get; set; }

        /// <summary>
        /// Loads the SysCodeRuleEntry rows whose Id equals this rule's Id, the header-key column of
        /// EntryBase.
        /// </summary>
        [Navigate(NavigateType.OneToMany, nameof(SysCodeRuleEntry.Id))]
        public List<SysCodeRuleEntry> Entries { get; set; }
    }

    [SugarTable(nameof(SysCodeRuleEntry), "编码规则明细")]
    public class SysCodeRuleEntry : EntryBase
    {
        public ElementType ElementType { get; set; }

        public string? ConstValue { get; set; }

        public string? ElementName { get; set; }

        public string? ElementProperty { get; set; }

        public string? Format { get; set; }

        public int Length { get; set; }

        public string? AddChar { get; set; }

        /// <summary>true pads on the right.</summary>
        public bool AddStyle { get; set; }

        /// <summary>true cuts values longer than Length.</summary>
        public bool CutStyle { get; set; }

        public string? ReChar { get; set; }

        /// <summary>
        /// The SysCodeRule1011 and SysCodeRule1012 messages require a serial element's step to be
        /// above zero and allow one serial element per rule.
        /// </summary>
        public int Seed { get; set; }

        public int Increment { get; set; }

        public bool CodeElement { get; set; }

        public bool CodeOnlyBy { get; set; }
    }

    [SugarTable(nameof(SysCodeRuleSerial), "编码规则流水号")]
    public class SysCodeRuleSerial : EntityBase
    {
        /// <summary>
        /// Links to SysCodeRule through the plain CodeRuleId column with no Navigate attribute, so
        /// including a rule's navigations does not load its counters.
        /// </summary>
        public long CodeRuleId { get; set; }

        public string? ByValue { get; set; }

        /// <summary>
        /// Decimal here, while Seed and Increment on SysCodeRuleEntry are int.
        /// </summary>
        public decimal CurNumber { get; set; }

        public long TenantId { get; set; }
    }
}
