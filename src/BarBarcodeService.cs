/*
 * Creates barcode records in batches and keeps the per-source-line labelled quantity in step with
 * them. BuildAsync checks and completes each incoming barcode and stamps every one with a shared
 * build transaction id. It then has GenericNoBatchAsync replace "codeRuleId_<id>" placeholders
 * with generated numbers, inserts the rows, adds their quantities through
 * CreateOrUpdateMadeQtyAsync and publishes an event. DisuseAsync retires barcodes and subtracts
 * their quantities through the same method. Code rules loaded during numbering are kept in
 * _codeRules for the life of the service instance, and paged queries can be narrowed to the
 * current user's organisation numbers.
 */
using Admin.NET.Core;
using Admin.NET.Core.Service;
using Furion.DatabaseAccessor;
using Furion.DependencyInjection;
using Furion.DynamicApiController;
using Furion.EventBus;
using Furion.FriendlyException;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Lanvirex.Application.ErrorCodes;
using Lanvirex.Application.Erp.Barcode;
using Lanvirex.Core.Entity;
using Lanvirex.Core.Enum;
using SqlSugar;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using Yitter.IdGenerator;

namespace Lanvirex.Application;

/// <summary>
/// 系统条码服务
/// </summary>
[ApiDescriptionSettings("默认业务分组", Name = "BarBarcode", Order = 100)]
public class BarBarcodeService : LanvirexBaseService<BarBarcode>, IDynamicApiController, ITransient
{
    /// <summary>
    /// Code rule records keyed by rule id, filled on first use in GenericNoBatchAsync and then read
    /// back when numbers are generated, so each rule is fetched from the rule service once per
    /// service instance.
    /// </summary>
    private readonly ConcurrentDictionary<long, SysCodeRule> _codeRules = new();

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="serviceProvider"></param>
    /// <param name="rep"></param>
    /// <param name="madeRep"></param>
    /// <param name="eventPublisher"></param>
    public BarBarcodeService(
        IServiceProvider serviceProvider,
        SqlSugarRepository<BarBarcode> rep,
        SqlSugarRepository<BarBarcodeMade> madeRep,
        IEventPublisher eventPublisher) : base(serviceProvider, rep)
    {
        EventPublisher = eventPublisher;
        MadeRep = madeRep;
        UserManager = ServiceProvider.GetService<UserManager>();
        RoleWhAreaService = ServiceProvider.GetService<StkRoleWhAreaService>();
        ConfigService = ServiceProvider.GetService<SysConfigService>();
    }

    protected IEventPublisher EventPublisher { get; }

    protected SqlSugarRepository<BarBarcodeMade> MadeRep { get; }

    protected UserManager UserManager { get; }

    protected StkRoleWhAreaService RoleWhAreaService { get; }

    protected SysConfigService ConfigService { get; }

    /// <summary>
    /// The generic create, update and delete are hidden from the API and throw, so barcodes are
    /// created only through BuildAsync and retired only through DisuseAsync.
    /// </summary>
    [NonAction]
    public override Task<long> AddAsync(BarBarcode input)
    {
        throw new NotSupportedException();
    }

    [NonAction]
    public override Task UpdateAsync(BarBarcode input)
    {
        throw new NotSupportedException();
    }

    [NonAction]
    public override Task<List<ExecResult>> DeleteAsync(IdsInput input)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Hidden from the API but still callable from other services, where it simply uses the base
    /// lookup.
    /// </summary>
    [NonAction]
    public override async Task<BarBarcode> GetAsync(IdInput input)
    {
        return await base.GetAsync(input);
    }

    #region 不复写无法设置

    /// <summary>
    /// Paging hook: when organisation filtering is on, it adds an OrgNumber "In" condition built
    /// from the organisations behind the user's warehouses.
    /// </summary>
    protected override void BeforeCustomQueryPageBuildQueryable(CustomPageInput input)
    {
        base.BeforeCustomQueryPageBuildQueryable(input);

        if (IsEnableCloudOrgFilter())
        {
            var orgNumbers = GetUserCloudOrgNumberByUserId(UserManager.UserId);
            if (orgNumbers.Count == 0)
            {
                orgNumbers.Add("-1"); //默认-1,防止绕过的情况
            }

            input.Conditions.Add(new QueryCondition(nameof(BarBarcode.OrgNumber), DataQueryOp.In, orgNumbers));
        }
    }

    #endregion 不复写无法设置

    #region 非物理删除不复写无法启用

    [HttpPost("build")]
    [UnitOfWork]
    public async Task<long> BuildAsync(BarBarcodeBuildInput input)
    {
        // An empty request is rejected before any id is allocated or anything is written.
        if (input.Barcodes.Count == 0)
        {
            throw Oops.Bah(BarErrorCode.BarBarcode1000, "Barcodes");
        }
        // One transaction id covers every barcode in this call; it is returned to the caller and
        // carried by the published event.
        var buildTranId = YitIdHelper.NextId();
        var barcodes = input.Barcodes;
        foreach (var item in barcodes)
        {
            if (string.IsNullOrEmpty(item.Barcode))
            {
                throw Oops.Bah(BarErrorCode.BarBarcode1004);
            }
            // A caller-supplied non-zero id is kept, and only zero ids get a new one.
            item.Id = item.Id == 0 ? YitIdHelper.NextId() : item.Id;
            // A null batch number is turned into an empty string so the prefix and emptiness
            // checks below can run.
            item.BatchNo ??= "";

            // For materials without batch management, a rule placeholder is cleared so that no
            // batch number is generated, and any other batch number is an error. For batch-managed
            // materials the batch number must be non-empty, and a placeholder counts as present.
            if (!item.IsBatchManage)
            {
                if (item.BatchNo.StartsWith(CodeRulePrefix))
                {
                    item.BatchNo = "";
                }
                if (!string.IsNullOrEmpty(item.BatchNo))
                {
                    throw Oops.Bah(BarErrorCode.BarBarcode1009, item.MaterialNumber);
                }
            }
            else if (string.IsNullOrEmpty(item.BatchNo))
            {
                throw Oops.Bah(BarErrorCode.BarBarcode1001, item.MaterialNumber);
            }



            // Without shelf-life control both dates must be absent and the period is forced to 0.
            // With it, at least one date is needed and a missing one is derived from the other one
            // and ExpPeriod in ExpUnit.
            if (!item.IsKfPeriod)
            {
                if (item.ProduceDate.HasValue || item.ExpiryDate.HasValue)
                {
                    throw Oops.Bah(BarErrorCode.BarBarcode1010, item.MaterialNumber);
                }
                item.ExpPeriod = 0;
            }
            else
            {
                if (!item.ProduceDate.HasValue && !item.ExpiryDate.HasValue)
                {
                    throw Oops.Bah(BarErrorCode.BarBarcode1002, item.MaterialNumber);
                }
                // Produce date is worked back from expiry; e.g. period 30 with unit Day gives a
                // produce date 30 days before expiry. Month and year steps use AddMonths/AddYears,
                // which clamp to the last valid day of the month.
                if (!item.ProduceDate.HasValue)
                {
                    switch (item.ExpUnit)
                    {
                        case ExpUnit.Day:
                            item.ProduceDate = item.ExpiryDate!.Value.AddDays(-item.ExpPeriod);
                            break;

                        case ExpUnit.Month:
                            item.ProduceDate = item.ExpiryDate!.Value.AddMonths(-item.ExpPeriod);
                            break;

                        case ExpUnit.Year:
                            item.ProduceDate = item.ExpiryDate!.Value.AddYears(-item.ExpPeriod);
                            break;

                        default:
                            throw new NotImplementedException($"{nameof(ExpUnit)}: {item.ExpUnit} not implemented");
                    }
                }
                // If both dates were given, neither is recomputed, so ExpPeriod is not compared
                // against them.
                if (!item.ExpiryDate.HasValue)
                {
                    switch (item.ExpUnit)
                    {
                        case ExpUnit.Day:
                            item.ExpiryDate = item.ProduceDate!.Value.AddDays(item.ExpPeriod);
                            break;

                        case ExpUnit.Month:
                            item.ExpiryDate = item.ProduceDate!.Value.AddMonths(item.ExpPeriod);
                            break;

                        case ExpUnit.Year:
                            item.ExpiryDate = item.ProduceDate!.Value.AddYears(item.ExpPeriod);
                            break;

                        default:
                            throw new NotImplementedException($"{nameof(ExpUnit)}: {item.ExpUnit} not implemented");
                    }
                }

                // The time part is dropped only after the derivation, so both stored dates are
                // whole days.
                item.ProduceDate = item.ProduceDate!.Value.Date;
                item.ExpiryDate = item.ExpiryDate!.Value.Date;
            }

            // Creation details are set per item, while the transaction id is the same for all.
            item.CreateTime = DateTime.Now;
            item.CreateUserId = CurUserId;
            item.CreateUserName = CurUserName;
            item.BuildTranId = buildTranId;
        }
        //根据编码规则生成批号和序列号
        await GenericNoBatchAsync(barcodes);

        // Rows are inserted only after numbering, so stored batch and serial numbers are already
        // generated. Under [UnitOfWork] the inserts and the quantity update share one unit of
        // work.
        foreach (var item in barcodes)
        {
            await Rep.InsertAsync(item);
        }
        await CreateOrUpdateMadeQtyAsync(barcodes, true);
        await EventPublisher.PublishAsync(new ChannelEventSource("Barcode:Build", buildTranId));
        return buildTranId;
    }

    [HttpPost("updatePrintedQty")]
    public async Task UpdatePrintedQtyAsync(UpdatePrintedQtyInput input)
    {

        // A single UPDATE adds one to the stored PrintedQty of each listed barcode. Ids that are
        // not in the 使用中 state are skipped without error.
        await Rep.AsUpdateable()
            .SetColumns(u => new BarBarcode() { PrintedQty = u.PrintedQty + 1, LastPrintTime = DateTime.Now, LastPrintUserId = CurUserId, LastPrintUserName = CurUserName })
            .Where(u => u.Status == BarcodeStatus.使用中 && input.BarcodeIds.Contains(u.Id))
            .ExecuteCommandAsync();

    }


    [HttpPost("disuse")]
    [UnitOfWork]
    public async Task DisuseAsync(BarBarcodeDisuseInput input)
    {
        // Only barcodes still in the 使用中 state are loaded, so disusing the same id again finds
        // nothing and does not subtract its quantity twice.
        var barcodes = await Rep.GetListAsync(u => u.Status == BarcodeStatus.使用中 && input.BarcodeIds.Contains(u.Id));
        var disuseTime = DateTime.Now;
        foreach (var item in barcodes)
        {
            item.Status = BarcodeStatus.停用;
            item.DisuseTime = disuseTime;
            item.DisuseUserId = CurUserId;
            item.DisuseUserName = CurUserName;
        }

        // Only the status and disuse columns are written back; other fields of the loaded rows are
        // left as stored.
        await Rep.AsUpdateable(barcodes)
            .UpdateColumns(u => new { u.Status, u.DisuseTime, u.DisuseUserId, u.DisuseUserName })
            .ExecuteCommandAsync();

        // The disused barcodes' quantities are taken off the matching made-quantity rows.
        await CreateOrUpdateMadeQtyAsync(barcodes, false);
    }

    [HttpGet("getFuncKeyEnum")]
    public Task<List<object>> GetFuncKeyEnum()
    {
        // The list is built once under a fixed key and never evicted. Each entry pairs a service
        // class name (Code) with its ApiDescriptionSettings Name (Value), for every loaded type
        // that derives from ErpBaseService<> and carries that attribute.
        return MemoryCache.GetOrCreateAsync(nameof(BarBarcodeService) + "_" + nameof(GetFuncKeyEnum), cacheEntry =>
        {
            cacheEntry.Priority = CacheItemPriority.NeverRemove;
            return Task.FromResult(Furion.App.Assemblies
                .SelectMany(u => u.GetTypes()
                    .Where(p => IsSubclassOfErpBaseServiceType(p) && p.IsDefined(typeof(ApiDescriptionSettingsAttribute), false))).ToList().Select<Type, object>(u =>
                        new
                        {
                            Code = u.Name,
                            Value = ((ApiDescriptionSettingsAttribute)u.GetCustomAttribute(typeof(ApiDescriptionSettingsAttribute))).Name,
                        }
                    ).ToList());
        });
    }

    /// <summary>
    /// Walks up the base-type chain and returns true at the first base that is a closed form of
    /// ErpBaseService&lt;&gt;; the type passed in is itself never tested.
    /// </summary>
    private bool IsSubclassOfErpBaseServiceType(Type type)
    {
        while (type.BaseType != null)
        {
            if (type.BaseType.IsGenericType
                && type.BaseType.GetGenericTypeDefinition() == typeof(ErpBaseService<>))
            {
                return true;
            }
            type = type.BaseType;
        }
        return false;

    }


    // 用于生成批号或者序列号的编码规则前缀
    private const string CodeRulePrefix = "codeRuleId_";

    /// <summary>
    /// Barcodes are grouped by FuncKey, SourceBillKey, SourceBillId and SourceBillEntryId, and
    /// those without SourceBillKey or SourceBillId are skipped. E.g. Qty 10, 10 and 5 on one entry
    /// make a group sum of 25. A missing row is created with that sum, and an existing row gains or
    /// loses it according to isAdd.
    /// </summary>
    [NonAction]
    public async Task CreateOrUpdateMadeQtyAsync(IList<BarBarcode> barcodes, bool isAdd)
    {
        foreach (var sourceLineGroup in barcodes
            .Where(u => !string.IsNullOrEmpty(u.SourceBillKey) && !string.IsNullOrEmpty(u.SourceBillId))
            .GroupBy(u => new { u.FuncKey, u.SourceBillKey, u.SourceBillId, u.SourceBillEntryId }, u => u))
        {
            var madeQty = await MadeRep.GetFirstAsync(u => u.FuncKey == sourceLineGroup.Key.FuncKey && u.SourceBillKey == sourceLineGroup.Key.SourceBillKey && u.SourceBillId == sourceLineGroup.Key.SourceBillId && u.SourceBillEntryId == sourceLineGroup.Key.SourceBillEntryId);
            if (madeQty == null)
            {
                madeQty = new BarBarcodeMade
                {
                    FuncKey = sourceLineGroup.Key.FuncKey,
                    SourceBillKey = sourceLineGroup.Key.SourceBillKey,
                    SourceBillId = sourceLineGroup.Key.SourceBillId,
                    SourceBillEntryId = sourceLineGroup.Key.SourceBillEntryId,
                    MadeQty = sourceLineGroup.Sum(u => u.Qty),
                };

                await MadeRep.InsertAsync(madeQty);
            }
            else
            {
                if (isAdd)
                {
                    madeQty.MadeQty += sourceLineGroup.Sum(u => u.Qty);
                }
                else
                {
                    madeQty.MadeQty -= sourceLineGroup.Sum(u => u.Qty);
                }
                await MadeRep.UpdateAsync(madeQty);
            }
        }
    }

    /// <summary>
    /// The query narrows rows by funcKey, sourceBillKey and the distinct source ids. The loop then
    /// drops rows whose id and entry pair was not requested. E.g. inputs (A,1) and (B,2) may fetch
    /// A/1, A/2 and B/2, and A/2 is removed. Iterating backwards keeps the indexes valid while
    /// removing.
    /// </summary>
    [NonAction]
    public async Task<IList<BarBarcodeMade>> GetMadeQtyAsync(string funcKey, string sourceBillKey, IList<IdEntryIdStrInput> idEntryIdInputs)
    {
        var madeQtys = await MadeRep.AsQueryable()
            .Where(u => u.FuncKey == funcKey && u.SourceBillKey == sourceBillKey)
            .Where(u => idEntryIdInputs.Select(p => p.Id).Distinct().Contains(u.SourceBillId)).ToListAsync();
        for (var i = madeQtys.Count - 1; i >= 0; i--)
        {
            var item = madeQtys[i];
            if (!idEntryIdInputs.Any(u => u.Id == item.SourceBillId && u.EntryId == item.SourceBillEntryId))
            {
                madeQtys.Remove(item);
            }
        }
        return madeQtys;
    }

    [NonAction]
    public async Task GenericNoAsync(BarBarcode barcode)
    {
        // Wraps the single barcode in a list so it goes through the same batch numbering path.
        await GenericNoBatchAsync([barcode]);
    }

    /// <summary>
    /// A null or empty list does nothing. Every string property of each barcode is checked for the
    /// placeholder prefix, ignoring case, and the remainder is parsed as a rule id; non-numeric
    /// text makes long.Parse throw. Barcodes are then grouped per rule and property, so e.g. two
    /// barcodes with BatchNo "codeRuleId_7" lead to one generation call for rule 7 and BatchNo.
    /// </summary>
    [NonAction]
    public async Task GenericNoBatchAsync(List<BarBarcode> barcodes)
    {
        if (barcodes != null && barcodes.Count != 0)
        {
            var codeRuleService = App.GetService<SysCodeRuleService>(ServiceProvider);
            var properties = typeof(BarBarcode).GetProperties().Where(u => u.PropertyType == typeof(string)).ToList();
            // 记录需要生成的属性信息：codeRuleId -> (属性名 -> 条码列表)
            var codeRuleProps = new Dictionary<long, List<(string propName, List<object> seqList)>>();
            // For each barcode, the property name and rule id pairs it used; these are later
            // written into UsedCodeRule.
            var barcodeNoMap = new Dictionary<BarBarcode, List<KeyValuePair<string, long>>>(); // 记录每个条码对每个prop的记录,方便后续回设置编码规则


            foreach (var item in barcodes)
            {
                var usedCodeRules = new List<KeyValuePair<string, long>>();
                foreach (var property in properties)
                {
                    string value = property.GetValue(item)?.ToString() ?? "";
                    if (!value.StartsWith(CodeRulePrefix, StringComparison.CurrentCultureIgnoreCase))
                    {
                        continue;
                    }
                    value = value[CodeRulePrefix.Length..];
                    var codeRuleId = long.Parse(value);

                    // 缓存codeRule记录
                    if (!_codeRules.ContainsKey(codeRuleId))
                    {
                        // An unknown rule id stops the whole batch with an exception.
                        var codeRuleRecord = await codeRuleService.GetAsync(new IdInput() { Id = codeRuleId, }) ?? throw new NotImplementedException($"条码规则id：{codeRuleId} 不存在");
                        _codeRules[codeRuleId] = codeRuleRecord;
                    }
                    usedCodeRules.Add(new KeyValuePair<string, long>(property.Name, codeRuleId));
                    if (!codeRuleProps.ContainsKey(codeRuleId))
                        codeRuleProps[codeRuleId] = [];
                    var existingCodeRuleProps = codeRuleProps[codeRuleId].FirstOrDefault(g => g.propName == property.Name);
                    // FirstOrDefault on the tuple list returns a tuple with both fields null when
                    // no entry for this property exists yet.
                    if (existingCodeRuleProps.propName is null && existingCodeRuleProps.seqList is null)
                    {
                        // The tuple holds a reference to its list, so adding to the local copy
                        // below also adds to the entry stored in codeRuleProps.
                        existingCodeRuleProps = new(property.Name, []);
                        codeRuleProps[codeRuleId].Add(existingCodeRuleProps);
                    }
                    existingCodeRuleProps.seqList.Add(item);
                }
                barcodeNoMap[item] = usedCodeRules;
            }

            // 按 codeRuleId 批量生成
            foreach (var kvp in codeRuleProps)
            {
                var codeRuleId = kvp.Key;
                var codeRuleRecord = _codeRules[codeRuleId];
                foreach (var (propName, seqList) in kvp.Value)
                {
                    // The result is keyed by the barcode objects passed in, and each generated
                    // value overwrites the placeholder in the same property.
                    var resultDic = await codeRuleService.GenerateNoBatchAsync(codeRuleRecord, seqList);
                    var property = properties.First(p => p.Name == propName);
                    foreach (var kv in resultDic)
                    {
                        var item = (BarBarcode)kv.Key;
                        var result = kv.Value;
                        property.SetValue(item, result);
                    }
                }
            }

            foreach (var barcode in barcodes)
            {
                var usedCodeRules = barcodeNoMap[barcode];
                // UsedCodeRule is set only for barcodes that had a placeholder; others keep
                // whatever value they carried.
                if (usedCodeRules.Count > 0)
                {
                    barcode.UsedCodeRule = usedCodeRules.ToJson();
                }
            }
        }
    }

    [HttpGet("getBarcode")]
    public async Task<BarBarcode?> GetBarcodeAsync([FromQuery] string barcode)
    {
        // Exact match on the barcode text, excluding deleted and 停用 rows; returns the first match
        // or null.
        return await Rep.GetFirstAsync(b => b.Barcode.Equals(barcode) && !b.IsDelete && b.Status != BarcodeStatus.停用);

    }

    #endregion 非物理删除不复写无法启用

    /// <summary>
    /// 是否开启机构筛选
    /// </summary>
    /// <returns></returns>
    [NonAction]
    public bool IsEnableCloudOrgFilter()
    {
        // The config read is awaited synchronously, and this runs on every paged query.
        var enableCloudOrgFilter = ConfigService.GetConfigValueByCode<bool>("bar_enable_cloud_org_filter").GetAwaiter().GetResult();
        // Super and system administrators are never filtered, even when the setting is on.
        return enableCloudOrgFilter && !UserManager.SuperAdmin && !UserManager.SysAdmin;
    }

    /// <summary>
    /// 通过用户ID获取云组织数据
    /// </summary>
    /// <param name="userId"></param>
    /// <returns></returns>
    [NonAction]
    public List<CloudOrg> GetUserCloudOrgByUserId(long? userId = default)
    {
        // Defaults to the current user when no id is passed.
        userId ??= UserManager.UserId;
        var warehouseIds = RoleWhAreaService.GetUserWarehouseIdsByUserId((long)userId);
        // Organisations come from the warehouses the user's roles reach, mapped from EsId,
        // EsNumber and Name. Several warehouses in one organisation give repeated entries.
        return Rep.Change<BdWarehouse>().GetList(u => warehouseIds.Contains(u.Id)).Select(u => new CloudOrg
        {
            OrgId = u.EsId,
            OrgNumber = u.EsNumber,
            OrgName = u.Name,
        }).ToList();
    }

    /// <summary>
    /// 通过用户ID获取云组织编码
    /// </summary>
    /// <param name="userId"></param>
    /// <returns></returns>
    [NonAction]
    public List<string> GetUserCloudOrgNumberByUserId(long? userId = default)
    {
        // Distinct removes repeats from shared organisations. The result is a new list, so the
        // paging hook can add its placeholder to it.
        var orgNumbers = GetUserCloudOrgByUserId(userId).Select(u => u.OrgNumber).Distinct().ToList();
        return orgNumbers;
    }
}
