/*
 * Holds request and response shapes for id inputs, batch results, paged custom queries, column
 * metadata and lookups. QueryCondition links these to SqlSugar: ToConditionalModel turns one
 * field, operator and value into a ConditionalModel, joining list values into comma-separated
 * text.
 */
using System.Text.Json;

namespace Lanvirex.Application.Model
{
    public class IdInput
    {
        public long Id { get; set; }
    }

    public class IdsInput
    {
        /// <summary>
        /// Starts as an empty list, so a request without Ids gives no null list.
        /// </summary>
        public List<long> Ids { get; set; } = new();
    }

    /// <summary>Source bill id and row id as text.</summary>
    public class IdEntryIdStrInput
    {
        public string? Id { get; set; }

        public string? EntryId { get; set; }
    }

    /// <summary>Result of one id of a batch operation.</summary>
    public class ExecResult
    {
        /// <summary>
        /// One entry per id of the batch, carrying its own outcome and message.
        /// </summary>
        public long Id { get; set; }

        public bool IsSuccess { get; set; }

        public string? Message { get; set; }
    }

    public enum DataQueryOp
    {
        Equals,
        Like,
        In,
    }

    public enum InputCtrlType
    {
        Input,
        Select,
    }

    public class QueryCondition
    {
        public QueryCondition()
        {
        }

        public QueryCondition(string fieldName, DataQueryOp op, object value)
        {
            FieldName = fieldName;
            Op = op;
            Value = value;
        }

        public string FieldName { get; set; }

        public DataQueryOp Op { get; set; }

        /// <summary>Value, a list for In.</summary>
        public object Value { get; set; }

        public ConditionalModel ToConditionalModel()
        {
            // A JSON array, as System.Text.Json gives for an object property, or any non-string
            // collection is joined with commas, so In with [3, 5] becomes "3,5"; strings are
            // excluded because they are collections of characters, and a null Value stays null.
            var value = Value switch
            {
                JsonElement { ValueKind: JsonValueKind.Array } array => string.Join(",", array.EnumerateArray().Select(u => u.ToString())),
                System.Collections.IEnumerable list and not string => string.Join(",", list.Cast<object>()),
                _ => Value?.ToString(),
            };
            // Equals, and any other value, maps to ConditionalType.Equal.
            var type = Op switch { DataQueryOp.Like => ConditionalType.Like, DataQueryOp.In => ConditionalType.In, _ => ConditionalType.Equal };
            return new ConditionalModel { FieldName = FieldName, ConditionalType = type, FieldValue = value };
        }
    }

    /// <summary>Page of a custom query: conditions and the fields to return.</summary>
    public class CustomPageInput : BasePageInput
    {
        public List<QueryCondition> Conditions { get; set; } = new();

        public List<string> FieldNames { get; set; } = new();
    }

    /// <summary>A queryable column of an entity.</summary>
    public class QueryColumnInfo
    {
        /// <summary>
        /// The role filters look up FieldName keys of a dictionary of these to decide whether an
        /// entity has the column to filter.
        /// </summary>
        public string FieldName { get; set; }

        public string? Title { get; set; }

        public Type PropertyType { get; set; }
    }

    public class ListColumn
    {
        public string FieldName { get; set; }

        public string? Title { get; set; }

        public List<SelectOption>? Options { get; set; }
    }

    public class SelectOption
    {
        public object Value { get; set; }

        public string Title { get; set; }
    }

    public class LiteSearchColumn
    {
        public string FieldName { get; set; }

        public DataQueryOp Op { get; set; }

        public InputCtrlType InputCtrl { get; set; }
    }

    public class LookupOutput
    {
        public long Id { get; set; }

        public string? Number { get; set; }

        public string? Name { get; set; }
    }

    public class SysCodeRuleLookupInput : BasePageInput
    {
        /// <summary>
        /// Keyword is separate from the Number and Name filters.
        /// </summary>
        public string? Keyword { get; set; }

        public string? Number { get; set; }

        public string? Name { get; set; }

        public string? EntityName { get; set; }

        /// <summary>Only rules of BarBarcode.</summary>
        public bool IsBarcodeCodeRule { get; set; }
    }
}
