using SqlSugar;

namespace Lanvirex.Core.Entity
{
    /// <summary>Header row: snowflake Id and audit fields.</summary>
    public abstract class EntityBase
    {
        [SugarColumn(IsPrimaryKey = true)]
        public long Id { get; set; }

        public DateTime? CreateTime { get; set; }

        public long? CreateUserId { get; set; }

        public string? CreateUserName { get; set; }

        public DateTime? UpdateTime { get; set; }

        public long? UpdateUserId { get; set; }

        public string? UpdateUserName { get; set; }

        public bool IsDelete { get; set; }
    }

    /// <summary>Child row: own key EntryId, header key Id, line number Seq.</summary>
    public abstract class EntryBase
    {
        [SugarColumn(IsPrimaryKey = true)]
        public long EntryId { get; set; }

        public long Id { get; set; }

        public int Seq { get; set; }
    }

    /// <summary>Bill with number and status.</summary>
    public abstract class BillEntityBase : EntityBase
    {
        public string? BillNo { get; set; }

        public DocumentStatus DocumentStatus { get; set; }
    }

    /// <summary>Source bill of inspections, whose inspected quantity and result the inspections refresh.</summary>
    public abstract class InspectedBillBase : BillEntityBase
    {
        public string? EsBillNo { get; set; }

        public decimal InspectQty { get; set; }

        public QmInspectResult? InspectResult { get; set; }
    }
}
