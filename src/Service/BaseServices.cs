/*
 * Generic endpoint bases for entities and bills. Add, update, delete and status changes each run
 * in a unit of work that commits only after every step, including the virtual hooks a subclass
 * overrides, has passed; delete and status loops take one unit per id and turn friendly errors
 * into per-id results. Child rows are found by reflection on one-to-many navigations and saved
 * recursively, every level carrying the header's id in Id and its own EntryId, so an update
 * deletes all levels by header id and inserts the input's rows again. The custom query endpoints
 * read the entity's columns from SqlSugar metadata and keep request fields and conditions to those
 * columns. QmBaseBillService adds draft numbering, approval locks and audit and unaudit.
 */
using System.Collections;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;

namespace Lanvirex.Application;

/// <summary>
/// Base of the entity services: add, update, delete and get endpoints that save the header with its
/// child rows, and the custom query endpoints.
/// </summary>
public abstract class LanvirexBaseService<T> where T : EntityBase, new()
{
    protected LanvirexBaseService(IServiceProvider serviceProvider, SqlSugarRepository<T> rep)
    {
        ServiceProvider = serviceProvider;
        Rep = rep;
        MemoryCache = serviceProvider.GetService<IMemoryCache>();
    }

    protected IServiceProvider ServiceProvider { get; }

    protected SqlSugarRepository<T> Rep { get; }

    protected IMemoryCache MemoryCache { get; }

    /// <summary>
    /// A user id of 0, which UserManager gives when the claim is missing or not a number, is stored
    /// as null.
    /// </summary>
    protected long? CurUserId => ServiceProvider.GetService<UserManager>().UserId is var id and not 0 ? id : null;

    protected string? CurUserName => ServiceProvider.GetService<UserManager>().RealName;

    [HttpPost("add")]
    public virtual async Task<long> AddAsync(T input)
    {
        // The checks and the bill number drawn in OnBeforeAdd share the transaction of the insert.
        var uow = Rep.RootContext.CreateContext(Rep.Context.Ado.IsNoTran());
        try
        {
            OnBeforeAdd(input);
            // A caller-given id is kept; only 0 draws a new snowflake id.
            input.Id = input.Id == 0 ? YitIdHelper.NextId() : input.Id;
            input.CreateTime = DateTime.Now;
            input.CreateUserId = CurUserId;
            input.CreateUserName = CurUserName;
            await Rep.InsertAsync(input);
            // Children go in after the header, all under the header's id.
            await InsertChildrenAsync(input, input.Id);
            uow.Commit();
        }
        finally
        {
            uow.Dispose();
        }
        return input.Id;
    }

    [HttpPost("update")]
    public virtual async Task UpdateAsync(T input)
    {
        // A transaction is begun only when none is open, so a call made inside an outer
        // transaction joins it; disposing without Commit rolls the work back.
        var uow = Rep.RootContext.CreateContext(Rep.Context.Ado.IsNoTran());
        try
        {
            OnBeforeUpdate(input);
            input.UpdateTime = DateTime.Now;
            input.UpdateUserId = CurUserId;
            input.UpdateUserName = CurUserName;
            // Every column but the create audit ones is written, so the original creator and time
            // survive the update.
            await Rep.Context.Updateable(input).IgnoreColumns(u => new { u.CreateTime, u.CreateUserId, u.CreateUserName }).ExecuteCommandAsync();
            // Children are replaced wholesale: all stored rows go, then the input's rows are
            // inserted, so a row left out of the input is deleted and a row that keeps its EntryId
            // keeps its id.
            await DeleteChildrenAsync(typeof(T), input.Id);
            await InsertChildrenAsync(input, input.Id);
            uow.Commit();
        }
        finally
        {
            uow.Dispose();
        }
    }

    [HttpPost("delete")]
    public virtual async Task<List<ExecResult>> DeleteAsync(IdsInput input)
    {
        var results = new List<ExecResult>();
        // Each id gets its own unit of work: a friendly error fails only that id and the loop goes
        // on, while any other exception leaves the loop and the endpoint.
        foreach (var id in input.Ids)
        {
            var uow = Rep.RootContext.CreateContext(Rep.Context.Ado.IsNoTran());
            try
            {
                var entity = await Rep.GetFirstAsync(u => u.Id == id) ?? throw Oops.Bah(L.Text["数据Id: {0} 不存在", id]);
                OnBeforeDelete(entity);
                // Child rows at every level are removed before the header.
                await DeleteChildrenAsync(typeof(T), id);
                await Rep.DeleteByIdAsync(id);
                uow.Commit();
                results.Add(new ExecResult { Id = id, IsSuccess = true });
            }
            catch (AppFriendlyException ex)
            {
                results.Add(new ExecResult { Id = id, IsSuccess = false, Message = ex.Message });
            }
            finally
            {
                uow.Dispose();
            }
        }
        return results;
    }

    [HttpGet("get")]
    public virtual async Task<T> GetAsync([FromQuery] IdInput input)
    {
        // IncludeNavCol loads the navigation lists too; a missing id gives null, which
        // ChangeStatusAsync turns into an error.
        return await Rep.AsQueryable().IncludeNavCol(true).FirstAsync(u => u.Id == input.Id);
    }

    /// <summary>Columns, default search columns and default fields of the custom query.</summary>
    [HttpGet("customQueryConfig")]
    public virtual Task<object> GetCustomQueryConfigAsync()
    {
        var columnInfos = GetQueryColumnInfos();
        return Task.FromResult<object>(new
        {
            ListColumns = GetCustomQueryListColumns(columnInfos),
            SearchColumns = GetCustomQueryDefaultSearchColumns(columnInfos),
            FieldNames = GetCustomQueryDefaultFieldNames(columnInfos),
        });
    }

    [HttpPost("customQueryPage")]
    public virtual async Task<SqlSugarPagedList<dynamic>> CustomQueryPageAsync(CustomPageInput input)
    {
        var columnInfos = GetQueryColumnInfos();
        BeforeCustomQueryPageBuildQueryable(input);
        // The request's field names, or the defaults when it names none, with Id put first; names
        // that are not columns are dropped and repeats removed, so ["BillNo", "Id", "Foo"] gives
        // "Id,BillNo".
        var fieldNames = (input.FieldNames.Count > 0 ? input.FieldNames : GetCustomQueryDefaultFieldNames(columnInfos))
            .Prepend(nameof(EntityBase.Id)).Where(columnInfos.ContainsKey).Distinct();
        // Conditions on fields that are not columns are dropped without an error.
        var conditions = input.Conditions.Where(u => columnInfos.ContainsKey(u.FieldName)).Select(u => (IConditionalModel)u.ToConditionalModel()).ToList();
        var query = Rep.AsQueryable().Where(conditions).OrderBuilder(input).Select<dynamic>(string.Join(",", fieldNames));
        // The hook gets the built query after filters, order and select are set, just before
        // paging.
        BeforeCustomQueryPage(columnInfos, input, query);
        return await query.ToPagedListAsync(input.Page, input.PageSize);
    }

    protected virtual void OnBeforeAdd(T entity)
    {
    }

    protected virtual void OnBeforeUpdate(T entity)
    {
    }

    protected virtual void OnBeforeDelete(T entity)
    {
    }

    protected virtual void BeforeCustomQueryPageBuildQueryable(CustomPageInput input)
    {
    }

    protected virtual void BeforeCustomQueryPage(IDictionary<string, QueryColumnInfo> columnInfos, CustomPageInput input, ISugarQueryable<dynamic> query)
    {
    }

    protected virtual List<ListColumn> GetCustomQueryListColumns(IDictionary<string, QueryColumnInfo> columnInfos)
    {
        return columnInfos.Values.Select(u =>
        {
            // Nullable types are unwrapped so an enum? column still gets its options.
            var type = Nullable.GetUnderlyingType(u.PropertyType) ?? u.PropertyType;
            return new ListColumn
            {
                FieldName = u.FieldName,
                Title = u.Title,
                Options = type.IsEnum ? type.GetEnumDescDictionary().Select(p => new SelectOption { Value = p.Key, Title = p.Value }).ToList() : null,
            };
        }).ToList();
    }

    protected virtual List<LiteSearchColumn> GetCustomQueryDefaultSearchColumns(IDictionary<string, QueryColumnInfo> columnInfos)
    {
        return new List<LiteSearchColumn>();
    }

    protected virtual List<string> GetCustomQueryDefaultFieldNames(IDictionary<string, QueryColumnInfo> columnInfos)
    {
        return columnInfos.Keys.ToList();
    }

    private IDictionary<string, QueryColumnInfo> GetQueryColumnInfos()
    {
        // Ignored columns and navigations are left out; the property name is both the key and the
        // field name the requests must use.
        return Rep.Context.EntityMaintenance.GetEntityInfo<T>().Columns.Where(u => !u.IsIgnore && u.Navigat == null)
            .ToDictionary(u => u.PropertyName, u => new QueryColumnInfo { FieldName = u.PropertyName, Title = u.ColumnDescription, PropertyType = u.PropertyInfo.PropertyType });
    }

    private static IEnumerable<PropertyInfo> ChildListProperties(Type type)
        => type.GetProperties().Where(u => u.GetCustomAttribute<Navigate>()?.NavigatType == NavigateType.OneToMany);

    /// <summary>Inserts the child rows of the navigations, each tied to its parent row and to the header.</summary>
    private async Task InsertChildrenAsync(object parent, long headerId)
    {
        // For the header the children point at the header id; for a child row they point at that
        // row's EntryId: header 100 with entry 200 gives its own children foreign key 200 and Id
        // 100.
        var parentKey = parent is EntryBase parentEntry ? parentEntry.EntryId : headerId;
        foreach (var property in ChildListProperties(parent.GetType()))
        {
            // The foreign key property is the one the Navigate attribute names on the child
            // element type.
            var foreignKey = property.PropertyType.GetGenericArguments()[0].GetProperty(property.GetCustomAttribute<Navigate>().GetName());
            // A null list counts as empty; each element must be an EntryBase or the cast throws.
            foreach (EntryBase child in (IEnumerable)property.GetValue(parent) ?? Array.Empty<EntryBase>())
            {
                // A child that brings an EntryId keeps it, so update's delete and insert keeps
                // entry ids stable.
                child.EntryId = child.EntryId == 0 ? YitIdHelper.NextId() : child.EntryId;
                child.Id = headerId;
                foreignKey.SetValue(child, parentKey);
                await Rep.Context.InsertableByObject(child).ExecuteCommandAsync();
                await InsertChildrenAsync(child, headerId);
            }
        }
    }

    /// <summary>Deletes the child rows of a header at every level; all of them carry the header id.</summary>
    private async Task DeleteChildrenAsync(Type type, long headerId)
    {
        foreach (var childType in ChildListProperties(type).Select(u => u.PropertyType.GetGenericArguments()[0]))
        {
            // Deeper levels are deleted first; every level can be cleared by header id alone
            // because InsertChildrenAsync sets Id to the header's id on all of them.
            await DeleteChildrenAsync(childType, headerId);
            // The table name comes from entity metadata and the header id goes in as a parameter.
            await Rep.Context.Ado.ExecuteCommandAsync($"DELETE FROM {Rep.Context.EntityMaintenance.GetTableName(childType)} WHERE {nameof(EntryBase.Id)} = @id", new SugarParameter("@id", headerId));
        }
    }
}

/// <summary>Base of the business services (their types make the function keys of barcodes).</summary>
public abstract class ErpBaseService<T> : LanvirexBaseService<T> where T : EntityBase, new()
{
    protected ErpBaseService(IServiceProvider serviceProvider, SqlSugarRepository<T> rep) : base(serviceProvider, rep)
    {
    }
}

/// <summary>Base of master data services, with a lookup endpoint.</summary>
public abstract class BaseBdService<T, TLookupInput, TLookupOutput> : ErpBaseService<T> where T : EntityBase, new()
{
    protected BaseBdService(IServiceProvider serviceProvider, SqlSugarRepository<T> rep) : base(serviceProvider, rep)
    {
    }

    [HttpPost("lookupQuery")]
    public abstract Task<SqlSugarPagedList<TLookupOutput>> LookupQueryAsync(TLookupInput input);
}

/// <summary>
/// Base of bills: a new bill is a draft numbered by the enabled code rule of its entity when it has no
/// number; approved bills are neither changed nor deleted; audit and unaudit run per id.
/// </summary>
public abstract class QmBaseBillService<T> : ErpBaseService<T> where T : BillEntityBase, new()
{
    protected QmBaseBillService(IServiceProvider serviceProvider, SqlSugarRepository<T> rep) : base(serviceProvider, rep)
    {
    }

    [HttpPost("audit")]
    public virtual Task<List<ExecResult>> AuditAsync(IdsInput input)
    {
        // Draft to approved, with OnBeforeAudit able to stop it; unaudit runs with no before hook.
        return ChangeStatusAsync(input, DocumentStatus.DRAFT, DocumentStatus.Approved, OnBeforeAudit, OnAfterAudit);
    }

    [HttpPost("unAudit")]
    public virtual Task<List<ExecResult>> UnAuditAsync(IdsInput input)
    {
        return ChangeStatusAsync(input, DocumentStatus.Approved, DocumentStatus.DRAFT, _ => { }, OnAfterUnAudit);
    }

    protected override void OnBeforeAdd(T entity)
    {
        base.OnBeforeAdd(entity);
        // Any status sent with a new bill is replaced by draft.
        entity.DocumentStatus = DocumentStatus.DRAFT;
        if (string.IsNullOrEmpty(entity.BillNo))
        {
            // First returns null when no enabled rule exists for the entity's type name, and the
            // bill then keeps an empty number; the number is drawn by blocking on the async
            // generator inside the add's transaction.
            var codeRule = Rep.Change<SysCodeRule>().AsQueryable().Includes(u => u.Entries).First(u => u.EntityName == typeof(T).Name && !u.IsForbid);
            if (codeRule != null)
                entity.BillNo = ServiceProvider.GetService<SysCodeRuleService>().GenerateNoAsync(codeRule, entity).GetAwaiter().GetResult();
        }
    }

    protected override void OnBeforeUpdate(T entity)
    {
        base.OnBeforeUpdate(entity);
        // The stored status is checked, not the input's, so sending draft for an approved bill
        // still fails.
        if (Rep.IsAny(u => u.Id == entity.Id && u.DocumentStatus == DocumentStatus.Approved))
            throw Oops.Bah(L.Text["单据[{0}]已审核，不能修改", entity.BillNo]);
    }

    protected override void OnBeforeDelete(T entity)
    {
        base.OnBeforeDelete(entity);
        // DeleteAsync passes the row it loaded, so this is the stored status.
        if (entity.DocumentStatus == DocumentStatus.Approved)
            throw Oops.Bah(L.Text["单据[{0}]已审核，不能删除", entity.BillNo]);
    }

    protected virtual void OnBeforeAudit(T entity)
    {
    }

    protected virtual void OnAfterAudit(T entity)
    {
    }

    protected virtual void OnAfterUnAudit(T entity)
    {
    }

    private async Task<List<ExecResult>> ChangeStatusAsync(IdsInput input, DocumentStatus from, DocumentStatus to, Action<T> before, Action<T> after)
    {
        var results = new List<ExecResult>();
        foreach (var id in input.Ids)
        {
            var uow = Rep.RootContext.CreateContext(Rep.Context.Ado.IsNoTran());
            try
            {
                // Loads with its navigations so the hooks see the child rows; a missing id fails
                // only this id.
                var entity = await GetAsync(new IdInput { Id = id }) ?? throw Oops.Bah(L.Text["单据Id: {0} 不存在", id]);
                // A bill not in the from status fails, e.g. auditing an already approved bill.
                if (entity.DocumentStatus != from)
                    throw Oops.Bah(L.Text["单据[{0}]状态为{1}，不能执行此操作", entity.BillNo, entity.DocumentStatus.GetDescription()]);
                // The before hook can throw to stop the change before anything is written.
                before(entity);
                // The loaded entity is set to the new status too, so the after hook sees it, while
                // only the status column is written.
                entity.DocumentStatus = to;
                await Rep.AsUpdateable().SetColumns(u => u.DocumentStatus == to).Where(u => u.Id == id).ExecuteCommandAsync();
                after(entity);
                // Commit comes after the after hook so its writes share the transaction with the
                // status change.
                uow.Commit();
                results.Add(new ExecResult { Id = id, IsSuccess = true });
            }
            catch (AppFriendlyException ex)
            {
                results.Add(new ExecResult { Id = id, IsSuccess = false, Message = ex.Message });
            }
            finally
            {
                uow.Dispose();
            }
        }
        return results;
    }
}
