/*
 * Serves a quality inspection desk over HTTP: it picks the inspection item template for a material
 * and/or operation, uploads base64 result photos, lists defect reasons with their handling
 * options, and offers a scan-then-submit pair for each of six inspection kinds. The scan endpoints
 * first try the scanned text as a barcode and, if one is found, take the bill and row from the
 * barcode's bill fields. Otherwise they match approved bills by BillNo or EsBillNo, and they put
 * barcode details on the first result row. Each submit endpoint loads the template named by the
 * first entry result and then the source bill or stock record. It builds a draft QmInspect with
 * child rows from BuildQmInspectEntries and BuildQmInspectBarcode, then adds and audits it in one
 * unit of work that commits only when the audit reports success. All database access starts from
 * the single QmInspect repository, switched to other entities with Change<T>.
 */
using Furion.Localization;
using Microsoft.AspNetCore.Mvc;

namespace Lanvirex.Application;

/// <summary>
/// 质量检验桌面 服务
/// </summary>
[ApiDescriptionSettings(new[] { "默认业务分组" }, Name = "QmInspectDesk", Order = 100)]
public class QmInspectDeskService : IDynamicApiController
{
    // Kept so that UploadImage can resolve SysFileService through the same provider the
    // constructor used.
    private readonly IServiceProvider _serviceProvider;
    // Base repository for every query in this class; Change<T> switches it to other entities, and
    // its RootContext and Context supply the unit of work used by the submit endpoints.
    private readonly SqlSugarRepository<QmInspect> _inspectRep;
    // Supplies the add and audit steps used by every submit endpoint, the rework-operation list,
    // and the barcode-repair-desk switch read by the scan endpoints.
    private readonly QmInspectService _inspectService;

    // Both dependencies are resolved from the provider instead of being injected one by one.
    public QmInspectDeskService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        _inspectRep = _serviceProvider.GetService<SqlSugarRepository<QmInspect>>();
        _inspectService = _serviceProvider.GetService<QmInspectService>();
    }

    /// <summary>
    /// 获取检验项目信息
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    [HttpPost("getInspectItem")]
    public async Task<QmInspectDeskInspectItemInfo> GetInspectItem(QmInspectDeskGetInspectItemInput input)
    {
        // At least one key is required. Either one alone is enough, and with both the combined
        // material-and-operation binding is tried first.
        if (input.MaterialId == null && input.OperId == null)
        {
            throw new ArgumentNullException(nameof(input), "物料Id或工序Id不能同时为空");
        }

        // 获取物料
        BdMaterial material = null;
        EngOper oper = null;
        if (input.MaterialId != null)
        {
            // GetFirstAsync yields null when no material matches; material then feeds only the
            // group id and the error message.
            material = await _inspectRep.Change<BdMaterial>().GetFirstAsync(u => u.Id == input.MaterialId);
        }

        if (input.OperId != null)
        {
            oper = await _inspectRep.Change<EngOper>().GetFirstAsync(u => u.Id == input.OperId);
        }

        // The group id lets a material fall back to a template bound to its material group. It is
        // null when no material id was given or no material was found.
        long? materialGroupId = material?.MaterialGroupId;
        // Fetches a superset: every enabled template of the requested business type that matches
        // the material, its group or the operation. The choice of one template by bind type
        // happens in memory below.
        var inspectItemList = await _inspectRep.Change<QmInspectItem>()
            .AsQueryable()
            .Where(u => !u.IsForbid && u.BusinessType == input.BusinessType)
            .Where(u => u.MaterialId == input.MaterialId || u.MaterialGroupId == materialGroupId || u.OperId == input.OperId)
            .ToListAsync();
        // Picks by precedence. Example: with material 5 and operation 9, a Material_Oper template
        // with MaterialId 5 and OperId 9 wins, and failing that any Oper template for operation 9.
        // Material-only and group bindings are not considered in this branch.
        QmInspectItem inspectItem;
        if (input.MaterialId != null && input.OperId != null)
        {
            inspectItem = inspectItemList.FirstOrDefault(u => u.BindType == QmInspectBindType.Material_Oper && u.MaterialId == input.MaterialId && u.OperId == input.OperId) ??
                inspectItemList.FirstOrDefault(u => u.BindType == QmInspectBindType.Oper && u.OperId == input.OperId);
        }
        else if (input.OperId != null)
        {
            // Operation only: just an Oper binding for that operation qualifies.
            inspectItem = inspectItemList.FirstOrDefault(u => u.BindType == QmInspectBindType.Oper && u.OperId == input.OperId);
        }
        else
        {
            // Material only: an exact Material binding wins over a MaterialGroup binding for the
            // material's group.
            inspectItem = inspectItemList.FirstOrDefault(u => u.BindType == QmInspectBindType.Material && u.MaterialId == input.MaterialId) ??
                inspectItemList.FirstOrDefault(u => u.BindType == QmInspectBindType.MaterialGroup && u.MaterialGroupId == materialGroupId);
        }

        // When the operation was found, the message names the operation. Otherwise it names the
        // material, or uses an empty name when the material id matched nothing.
        if (inspectItem == null)
        {
            throw Oops.Bah(oper != null ? L.Text["未查询到工序[{0}]所对应的检验项目", oper.Name].Value : L.Text["未查询到物料[{0}]所对应的检验项目", material?.Name ?? ""].Value);
        }

        // Reloads the chosen template with its navigation collections so that Entries (its child
        // items) is filled; the candidate query above did not load them.
        var inspectItemRes = await _inspectRep.Change<QmInspectItem>().AsQueryable().IncludeNavCol().Where(u => u.Id == inspectItem.Id).FirstAsync();
        // Flattens the template into the desk result. Each child keeps its EntryId as
        // InspectItemEntryId, the key that BuildQmInspectEntries matches against and that
        // GetDefectReasonAndProcess takes as its query parameter.
        return new QmInspectDeskInspectItemInfo
        {
            InspectItemId = inspectItemRes.Id,
            InspectItemNumber = inspectItemRes.Number,
            InspectItemName = inspectItemRes.Name,
            InspectChildItemInfos = inspectItemRes.Entries.Select(u => new QmInspectDeskInspectChildItemInfo
            {
                InspectItemEntryId = u.EntryId,
                InspectChildItem = u.InspectChildItem,
                InspectMethod = u.InspectMethod,
                InspectStdValue = u.InspectStdValue,
                DataInputType = u.DataInputType,
                InspectFloatValue = u.InspectFloatValue,
                IsSpecial = u.IsSpecial
            }).ToList()
        };
    }

    /// <summary>
    /// 上传检验结果图片
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    [HttpPost("uploadImage")]
    public async Task<List<string>> UploadImage([FromBody] QmInspectDeskUploadImageInput input)
    {
        // One stored location per input image, in input order.
        var uploadedFiles = new List<string>();
        // An empty list returns at once without resolving the file service. ImageList itself must
        // be non-null, since Any is called on it.
        if (!input.ImageList.Any())
        {
            return uploadedFiles;
        }
        // Resolved per call through the provider captured in the constructor.
        var sysFileService = App.GetService<SysFileService>(_serviceProvider);
        foreach (var base64 in input.ImageList)
        {
            // Each image is uploaded separately. TargetPath carries {yyyy}/{MM}/{dd} placeholders
            // instead of a formatted date, and every file is tagged with the same FileType.
            var result = await sysFileService.UploadFileFromBase64(new UploadFileFromBase64Input
            {
                FileDataBase64 = base64,
                ContentType = null,
                FileName = null,
                FileType = "检验结果",
                TargetPath = "upload/inspectResult/{yyyy}/{MM}/{dd}"
            });

            // For the Local bucket the value is built as FilePath/Id+Suffix; for example, FilePath
            // upload/x, Id 42 and Suffix .png give upload/x/42.png. For any other bucket the
            // returned Url is used. The submit endpoints store up to three such strings from
            // ImagePaths as Picture1 to Picture3.
            uploadedFiles.Add(result.BucketName == "Local" ? $"{result.FilePath}/{result.Id}{result.Suffix}" : result.Url);
        }
        return uploadedFiles;
    }

    /// <summary>
    /// 获取尺寸不良可选择的不良原因和不良处理方式
    /// </summary>
    /// <param name="inspectItemEntryId"></param>
    /// <returns></returns>
    [HttpGet("getDefectReasonAndProcess")]
    public async Task<List<QmInspectDeskDefectReason>> GetDefectReasonAndProcess([FromQuery] long inspectItemEntryId)
    {
        // Reason rows attached to one template child item. Each row names a defect reason type
        // rather than a single reason.
        var inspectItemReasonList = await _inspectRep.Change<QmInspectItemReasonEntry>().GetListAsync(u => u.RelEntryId == inspectItemEntryId);
        // Loads every enabled handling option whose defect reason belongs to one of those types.
        // IncludeNavCol fills DefectReason so that its type can be filtered on and its fields
        // read. When the child item has no reason rows, no options match and the result is empty.
        var defectProcessList = await _inspectRep.Change<QmDefectProcess>().AsQueryable()
            .IncludeNavCol()
            .Where(u => !u.IsForbid && inspectItemReasonList.Select(p => p.DefectReasonTypeId).Contains(u.DefectReason.DefectTypeId))
            .ToListAsync();
        // Regroups the options under their reasons, with the option list for each reason selected
        // by DefectReasonId. Example: options A and B for reason 7 and option C for reason 8 give
        // reason 7 with [A, B] and reason 8 with [C]. Every option repeats its reason's id, number
        // and name, so a client can submit an option without carrying the parent.
        return defectProcessList.Select(u => u.DefectReason).Distinct().Select(defectReason => new QmInspectDeskDefectReason
        {
            DefectReasonId = defectReason.Id,
            DefectReasonNumber = defectReason.Number,
            DefectReasonName = defectReason.Name,
            DefectProcesses = defectProcessList.Where(u => u.DefectReasonId == defectReason.Id).Select(u =>
                new QmInspectDeskDefectProcess
                {
                    DefectReasonId = defectReason.Id,
                    DefectReasonNumber = defectReason.Number,
                    DefectReasonName = defectReason.Name,
                    DefectProcessId = u.Id,
                    DefectProcessNumber = u.Number,
                    DefectProcessName = u.Name
                }).ToList()
        }).ToList();
    }

    /// <summary>
    /// 获取检验项目
    /// </summary>
    /// <param name="inspectEntryResults"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    private async Task<QmInspectItem> GetInspectItem(List<QmInspectDeskSubmitInspectEntryResult> inspectEntryResults)
    {
        // Only the first entry's InspectItemId is read, so every entry of a submission is resolved
        // against that one template. An empty list is rejected before any query runs.
        if (inspectEntryResults.Count <= 0)
        {
            throw Oops.Bah(L.Text["没有检验项目"].Value);
        }

        var inspectItemId = inspectEntryResults.First().InspectItemId;
        // Loads the template together with its child items, which BuildQmInspectEntries needs in
        // order to copy each item's definition onto the inspection rows.
        var inspectItem = await _inspectRep.Change<QmInspectItem>().AsQueryable().IncludeNavCol(true)
            .Where(u => u.Id == inspectItemId).FirstAsync();
        if (inspectItem == null)
        {
            throw Oops.Bah(L.Text["检验项目Id: {0}不存在", inspectItemId].Value);
        }

        return inspectItem;
    }

    /// <summary>
    /// 构造检验单子表
    /// </summary>
    /// <param name="inspectEntryResults"></param>
    /// <param name="inspectItem"></param>
    /// <param name="inspectId"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    private static List<QmInspectEntry> BuildQmInspectEntries(List<QmInspectDeskSubmitInspectEntryResult> inspectEntryResults, QmInspectItem inspectItem, long inspectId)
    {
        // Builds one inspection row per submitted result, in submission order, with Seq starting
        // at 1. The definition of each row (child item, method, standard value, float value,
        // special flag) comes from the template; only the five measured values come from the
        // client.
        var res = inspectEntryResults.Select((entryResult, index) =>
        {
            // Finds the matching child item by EntryId. A result whose InspectItemEntryId is not
            // part of this template aborts the whole build.
            var inspectItemEntry = inspectItem.Entries.FirstOrDefault(u => u.EntryId == entryResult.InspectItemEntryId);
            if (inspectItemEntry == null)
            {
                throw Oops.Bah(L.Text["检验项目Id: {0}不存在", entryResult.InspectItemEntryId].Value);
            }

            // The row id is drawn before the row is built because the defect rows below point back
            // to it through RelEntryId.
            long entryId = YitIdHelper.NextId();
            // Id holds the header id, and every child and grandchild row carries it as well, which
            // is how they are tied to one inspection.
            return new QmInspectEntry
            {
                EntryId = entryId,
                Id = inspectId,
                Seq = index + 1,
                InspectChildItem = inspectItemEntry.InspectChildItem,
                InspectMethod = inspectItemEntry.InspectMethod,
                InspectStdValue = inspectItemEntry.InspectStdValue,
                Memo = null,
                InspectData1 = entryResult.InspectData1,
                InspectData2 = entryResult.InspectData2,
                InspectData3 = entryResult.InspectData3,
                InspectData4 = entryResult.InspectData4,
                InspectData5 = entryResult.InspectData5,
                InspectFloatValue = inspectItemEntry.InspectFloatValue,
                IsSpecial = inspectItemEntry.IsSpecial,
                DefectEntries = entryResult.DefectProcesses?.GroupBy(process => process.DefectReasonId).Select((reasonGroup, defectIndex) =>
                {
                    // The selected processes are grouped by reason: one defect row per distinct
                    // DefectReasonId, numbered from 1 in order of first appearance, each holding
                    // its processes numbered from 1 within the group. Example: (reason 7, P1),
                    // (reason 8, P2), (reason 7, P3) give row 1 for reason 7 with P1 and P3, and
                    // row 2 for reason 8 with P2. This id is captured so the process rows'
                    // RelEntryId names their defect row. A null DefectProcesses leaves
                    // DefectEntries null.
                    long defectEntryId = YitIdHelper.NextId();
                    return new QmInspectDefectEntry
                    {
                        EntryId = defectEntryId,
                        Id = inspectId,
                        Seq = defectIndex + 1,
                        RelEntryId = entryId,
                        DefectReasonId = reasonGroup.Key,
                        Memo = null,
                        DefectProcessEntries = reasonGroup.Select((p, processIndex) => new QmInspectDefectProcessEntry
                        {
                            EntryId = YitIdHelper.NextId(),
                            Id = inspectId,
                            Seq = processIndex + 1,
                            RelEntryId = defectEntryId,
                            DefectProcessId = p.DefectProcessId,
                            DefectProcessNumber = p.DefectProcessNumber,
                            DefectProcessName = p.DefectProcessName,
                            Memo = null
                        }).ToList()
                    };
                }).ToList()
            };
        }).ToList();
        // ToList runs the projection immediately. A missing template child therefore throws inside
        // this call, and the ids are generated only once.
        return res;
    }

    /// <summary>
    /// 构造检验单条码
    /// </summary>
    /// <param name="barcodes"></param>
    /// <param name="inspectId"></param>
    /// <returns></returns>
    private List<QmInspectBarcodeEntry> BuildQmInspectBarcode(List<QmInspectDeskSubmitBarcode> barcodes, long inspectId)
    {
        var list = new List<QmInspectBarcodeEntry>();
        // An empty barcode list gives an empty list. The list itself must be non-null, since Count
        // is read from it.
        if (barcodes.Count <= 0)
        {
            return list;
        }

        // One row per submitted barcode, with Seq from 1 in input order. Each row carries that
        // barcode's inspected and unqualified quantities and its chosen defect reason.
        list.AddRange(barcodes.Select((b, index) => new QmInspectBarcodeEntry
        {
            EntryId = YitIdHelper.NextId(),
            Id = inspectId,
            Seq = index + 1,
            BarcodeId = b.BarcodeId,
            InspectQty = b.InspectQty,
            UnqualifiedQty = b.UnqualifiedQty,
            DefectReasonId = b.DefectReasonId,
        }));
        return list;
    }

    /// <summary>
    /// 获取返工工序列表
    /// </summary>
    /// <param name="miId"></param>
    /// <param name="operNo"></param>
    /// <returns></returns>
    [HttpGet("getReworkOperList")]
    public async Task<List<QmInspectReworkOperInfo>> GetReworkOperList(long miId, int operNo)
    {
        // Passes miId and operNo through unchanged to the inspection service.
        return await _inspectService.GetReworkOperList(miId, operNo);
    }

    /// <summary>
    /// 终检首检 获取制令单列表
    /// </summary>
    /// <param name="scanCode"></param>
    /// <returns></returns>
    [HttpGet("firstArticleScanCode")]
    public async Task<List<QmInspectDeskScanInfo>> FirstArticleScanCode(string scanCode)
    {
        // Both stay null when the scan is not a barcode, and that switches the query below to
        // bill-number matching.
        long? billId = null;
        long? billEntryId = null;

        var barcodeInfoList = new List<QmInspectDeskBarcodeInfo>();
        // The scanned text is tried as a barcode first.
        var barcode = await _inspectRep.Change<BdBarcode>().GetFirstAsync(u => u.Barcode == scanCode);
        if (barcode != null)
        {
            // The bill id prefers the last executing bill over the source bill. The row prefers
            // the barcode's current order row, then the last executing row, then the source row.
            // Example: LastExecBillId null, SrcBillId 100 and CurMiEntryId 501 give bill 100, row
            // 501.
            billId = barcode.LastExecBillId ?? barcode.SrcBillId;
            billEntryId = barcode.CurMiEntryId ?? barcode.LastExecBillEntryId ?? barcode.SrcBillEntryId;
            // InspectQty starts equal to the barcode quantity, so the whole barcode is proposed
            // for inspection.
            barcodeInfoList.Add(new QmInspectDeskBarcodeInfo
            {
                BarcodeId = barcode.Id,
                Barcode = barcode.Barcode,
                Qty = barcode.Qty,
                InspectQty = barcode.Qty,
                DefectReason = null
            });
        }

        // The repair-desk flag is looked up only when a barcode was scanned, so a bill-number scan
        // always reports false.
        var isEnableBarcodeRepairDesk = barcodeInfoList.Count > 0 && _inspectService.GetIsEnableBarcodeRepairDesk(QmInspectBusinessType.FirstArticle, "PrdMi");
        // Returns one result per order row of approved orders. With a barcode, both the order id
        // and the row id must match. Otherwise the scan is matched against BillNo or EsBillNo, and
        // every row of each matching order comes back, with the operation name and sequence of
        // that row.
        var entries = await _inspectRep.Change<PrdMi>().AsQueryable()
         .LeftJoin<PrdMiEntry>((t1, t2) => t1.Id == t2.Id)
         .LeftJoin<BdMaterial>((t1, t2, t3) => t1.MaterialId == t3.Id)
         .LeftJoin<EngOper>((t1, t2, t3, t4) => t2.OperId == t4.Id)
         .Where((t1, t2, t3, t4) => t1.DocumentStatus == DocumentStatus.Approved)
         .WhereIF(billId == null, (t1, t2, t3, t4) => t1.BillNo == scanCode || t1.EsBillNo == scanCode)
         .WhereIF(billId != null, (t1, t2, t3, t4) => t1.Id == billId && t2.EntryId == billEntryId)
         .Select((t1, t2, t3, t4) => new QmInspectDeskScanInfo
         {
             BillKey = "PrdMi", // 实体类名
             BillId = t1.Id, // 单据Id
             BillEntryId = t2.EntryId, // 行Id
             BillNo = t1.BillNo, // 单据编号
             Qty = t1.Qty, // 单据数量
             MaterialId = t3.Id,// 物料Id
             MaterialNumber = t3.Number, // 物料编码
             MaterialName = t3.Name, // 物料名称
             MaterialSpecification = t3.Specification, // 规格型号
             OperId = t4.Id, //工序Id
             OperName = t4.Name, // 工序名称
             OperNo = t2.OperNo, // 工序序号
             IsEnableBarcodeRepairDesk = isEnableBarcodeRepairDesk
         }).ToListAsync();

        // Rejects the scan when nothing matched. That covers an unknown text, and also a barcode
        // whose order is not approved or whose row id is not on it.
        if (entries.Count == 0)
        {
            throw Oops.Bah(L.Text["{0} 不是条码或者制令单单据编号", scanCode].Value);
        }

        // Barcode details go only on the first result row.
        if (barcodeInfoList.Count > 0)
        {
            entries.First().BarcodeInfos = barcodeInfoList;
        }

        return entries;
    }

    /// <summary>
    /// 终检首检 提交
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    [HttpPost("firstArticleSubmit")]
    public async Task FirstArticleSubmit([FromBody] QmInspectDeskFirstArticleSubmitInput input)
    {
        // The template is resolved first, so an empty result list or an unknown template fails
        // before any bill is read.
        var inspectItem = await GetInspectItem(input.InspectEntryResults);
        // The order and its row are each loaded by their own id.
        var mi = await _inspectRep.Change<PrdMi>().AsQueryable().Where(u => u.Id == input.BillId).FirstAsync();
        var miEntry = await _inspectRep.Change<PrdMiEntry>().AsQueryable().Where(u => u.EntryId == input.BillEntryId).FirstAsync();
        if (mi == null)
        {
            throw Oops.Bah(L.Text["制令单Id: {0} 不存在", input.BillId].Value);
        }

        if (miEntry == null)
        {
            throw Oops.Bah(L.Text["制令单分录Id: {0} 不存在", input.BillEntryId].Value);
        }

        // The header starts as a draft. Material, unit, batch and order number come from the
        // order; operation, sequence and row id come from the order row; results, totals, people
        // and equipment come from the client. QualifiedQty is inspected minus unqualified, e.g. 50
        // inspected with 3 unqualified stores 47. Only the first three image paths are kept, and
        // missing ones become null.
        var inspect = new QmInspect
        {
            Id = YitIdHelper.NextId(),
            DocumentStatus = DocumentStatus.DRAFT,
            Memo = null,
            BusinessType = QmInspectBusinessType.FirstArticle,
            CustomerId = null,
            SupplierId = null,
            OperNo = miEntry.OperNo,
            OperId = miEntry.OperId,
            MaterialId = mi.MaterialId,
            UnitId = mi.UnitId,
            InspectQty = input.TotalInspectQty,
            BatchNo = mi.BatchNo,
            OrderBillNo = mi.OrderBillNo,
            SrcBillKey = "PrdMi",
            SrcBillNo = mi.BillNo,
            SrcBillEntrySeq = miEntry.Seq,
            SrcBillId = mi.Id,
            SrcBillEntryId = miEntry.EntryId,
            InspectType = inspectItem.InspectType,
            InspectResult = input.InspectResult,
            InspectHandle = input.InspectHandle,
            ReworkOperId = null,
            InspectTime = DateTime.Now,
            QualifiedQty = input.TotalInspectQty - input.TotalUnqualifiedQty,
            UnqualifiedQty = input.TotalUnqualifiedQty,
            InspectEmpId = input.InspectEmpId,
            OperEmpId = input.OperEmpId,
            EquipmentId = input.EquipmentId,
            OutSrcBillNo = null,
            InspectItemId = inspectItem.Id,
            Picture1 = input.ImagePaths.FirstOrDefault(),
            Picture2 = input.ImagePaths.ElementAtOrDefault(1),
            Picture3 = input.ImagePaths.ElementAtOrDefault(2),
            SamplingQty = input.TotalSamplingQty,
            LineId = input.LineId,
            Entries = [],
            BarcodeEntries = []
        };
        // The child rows need inspect.Id, so they are built after the header id is drawn. Both
        // builders run before the unit of work opens, so a bad child item fails without touching
        // the database.
        inspect.Entries.AddRange(BuildQmInspectEntries(input.InspectEntryResults, inspectItem, inspect.Id));
        inspect.BarcodeEntries.AddRange(BuildQmInspectBarcode(input.Barcodes, inspect.Id));
        // Passes IsNoTran() as the transaction flag, so a new transaction is opened only when the
        // context is not already inside one.
        var uow = _inspectRep.RootContext.CreateContext(_inspectRep.Context.Ado.IsNoTran());
        try
        {
            // Add and audit share the unit of work. When the audit fails, the throw skips Commit
            // and the finally disposes the uncommitted unit, so the draft is not kept.
            await _inspectService.AddAsync(inspect);
            // The audit is asked for this single id, so only its first result is examined.
            var execResults = await _inspectService.AuditAsync(new IdsInput { Ids = new List<long> { inspect.Id } });
            if (!execResults.First().IsSuccess)
            {
                throw Oops.Bah(execResults.First().Message);
            }
            uow.Commit();
        }
        finally
        {
            // Runs on success and on failure alike; after Commit it only releases the unit.
            uow?.Dispose();
        }
    }

    #region 工序巡检检验

    /// <summary>
    /// 工序巡检 获取制令单列表
    /// </summary>
    /// <param name="scanCode"></param>
    /// <returns></returns>
    [HttpGet("inProcessScanCode")]
    public async Task<List<QmInspectDeskScanInfo>> InProcessScanCode(string scanCode)
    {
        // Same barcode-then-bill-number lookup as the first-article scan. Only the business type
        // used for the repair-desk flag differs.
        long? billId = null;
        long? billEntryId = null;

        var barcodeInfoList = new List<QmInspectDeskBarcodeInfo>();
        var barcode = await _inspectRep.Change<BdBarcode>().GetFirstAsync(u => u.Barcode == scanCode);
        if (barcode != null)
        {
            // Same fallback order: last executing bill, else source bill; current order row, else
            // last executing row, else source row.
            billId = barcode.LastExecBillId ?? barcode.SrcBillId;
            billEntryId = barcode.CurMiEntryId ?? barcode.LastExecBillEntryId ?? barcode.SrcBillEntryId;
            barcodeInfoList.Add(new QmInspectDeskBarcodeInfo
            {
                BarcodeId = barcode.Id,
                Barcode = barcode.Barcode,
                Qty = barcode.Qty,
                InspectQty = barcode.Qty,
                DefectReason = null
            });
        }

        // Looked up only when a barcode was scanned, here under the in-process business type.
        var isEnableBarcodeRepairDesk = barcodeInfoList.Count > 0 && _inspectService.GetIsEnableBarcodeRepairDesk(QmInspectBusinessType.InProcess, "PrdMi");
        // One result per row of an approved order, restricted by order and row id for a barcode,
        // or by BillNo or EsBillNo otherwise.
        var entries = await _inspectRep.Change<PrdMi>().AsQueryable()
         .LeftJoin<PrdMiEntry>((t1, t2) => t1.Id == t2.Id)
         .LeftJoin<BdMaterial>((t1, t2, t3) => t1.MaterialId == t3.Id)
         .LeftJoin<EngOper>((t1, t2, t3, t4) => t2.OperId == t4.Id)
         .Where((t1, t2, t3, t4) => t1.DocumentStatus == DocumentStatus.Approved)
         .WhereIF(billId == null, (t1, t2, t3, t4) => t1.BillNo == scanCode || t1.EsBillNo == scanCode)
         .WhereIF(billId != null, (t1, t2, t3, t4) => t1.Id == billId && t2.EntryId == billEntryId)
         .Select((t1, t2, t3, t4) => new QmInspectDeskScanInfo
         {
             BillKey = "PrdMi", // 实体类名
             BillId = t1.Id, // 单据Id
             BillEntryId = t2.EntryId, // 行Id
             BillNo = t1.BillNo, // 单据编号
             Qty = t1.Qty, // 单据数量
             MaterialId = t3.Id,// 物料Id
             MaterialNumber = t3.Number, // 物料编码
             MaterialName = t3.Name, // 物料名称
             MaterialSpecification = t3.Specification, // 规格型号
             OperId = t4.Id, //工序Id
             OperName = t4.Name, // 工序名称
             OperNo = t2.OperNo, // 工序序号
             IsEnableBarcodeRepairDesk = isEnableBarcodeRepairDesk
         }).ToListAsync();

        // Rejects unknown text, and also a barcode that points at an unapproved order or a row
        // that is not on it.
        if (entries.Count == 0)
        {
            throw Oops.Bah(L.Text["{0} 不是条码或者制令单单据编号", scanCode].Value);
        }

        if (barcodeInfoList.Count > 0)
        {
            // Barcode details are attached only to the first returned row.
            entries.First().BarcodeInfos = barcodeInfoList;
        }

        return entries;
    }

    /// <summary>
    /// 工序巡检 提交
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    [HttpPost("inProcessSubmit")]
    public async Task InProcessSubmit([FromBody] QmInspectDeskInProcessSubmitInput input)
    {
        // Same flow as the first-article submit, except that the business type is InProcess and
        // the rework operation is taken from the client.
        var inspectItem = await GetInspectItem(input.InspectEntryResults);
        // The order and its row are loaded independently by their ids.
        var mi = await _inspectRep.Change<PrdMi>().AsQueryable().Where(u => u.Id == input.BillId).FirstAsync();
        var miEntry = await _inspectRep.Change<PrdMiEntry>().AsQueryable().Where(u => u.EntryId == input.BillEntryId).FirstAsync();
        if (mi == null)
        {
            throw Oops.Bah(L.Text["制令单Id: {0} 不存在", input.BillId].Value);
        }

        if (miEntry == null)
        {
            throw Oops.Bah(L.Text["制令单分录Id: {0} 不存在", input.BillEntryId].Value);
        }

        // Draft header filled from the order and its row. ReworkOperId is copied from the input
        // here, whereas the first-article submit stores null. Qualified quantity is again
        // inspected minus unqualified.
        var inspect = new QmInspect
        {
            Id = YitIdHelper.NextId(),
            DocumentStatus = DocumentStatus.DRAFT,
            Memo = null,
            BusinessType = QmInspectBusinessType.InProcess,
            CustomerId = null,
            SupplierId = null,
            OperNo = miEntry.OperNo,
            OperId = miEntry.OperId,
            MaterialId = mi.MaterialId,
            UnitId = mi.UnitId,
            InspectQty = input.TotalInspectQty,
            BatchNo = mi.BatchNo,
            OrderBillNo = mi.OrderBillNo,
            SrcBillKey = "PrdMi",
            SrcBillNo = mi.BillNo,
            SrcBillEntrySeq = miEntry.Seq,
            SrcBillId = mi.Id,
            SrcBillEntryId = miEntry.EntryId,
            InspectType = inspectItem.InspectType,
            InspectResult = input.InspectResult,
            InspectHandle = input.InspectHandle,
            ReworkOperId = input.ReworkOperId,
            InspectTime = DateTime.Now,
            QualifiedQty = input.TotalInspectQty - input.TotalUnqualifiedQty,
            UnqualifiedQty = input.TotalUnqualifiedQty,
            InspectEmpId = input.InspectEmpId,
            OperEmpId = input.OperEmpId,
            EquipmentId = input.EquipmentId,
            OutSrcBillNo = null,
            InspectItemId = inspectItem.Id,
            Picture1 = input.ImagePaths.FirstOrDefault(),
            Picture2 = input.ImagePaths.ElementAtOrDefault(1),
            Picture3 = input.ImagePaths.ElementAtOrDefault(2),
            SamplingQty = input.TotalSamplingQty,
            LineId = input.LineId,
            Entries = [],
            BarcodeEntries = []
        };
        // The children are built from the new header id before the unit of work opens.
        inspect.Entries.AddRange(BuildQmInspectEntries(input.InspectEntryResults, inspectItem, inspect.Id));
        inspect.BarcodeEntries.AddRange(BuildQmInspectBarcode(input.Barcodes, inspect.Id));
        // A transaction is opened only when none is already active on the context.
        var uow = _inspectRep.RootContext.CreateContext(_inspectRep.Context.Ado.IsNoTran());
        try
        {
            // Add and audit share the unit; a failed audit throws before Commit, so the draft is
            // not kept.
            await _inspectService.AddAsync(inspect);
            var execResults = await _inspectService.AuditAsync(new IdsInput { Ids = new List<long> { inspect.Id } });
            if (!execResults.First().IsSuccess)
            {
                throw Oops.Bah(execResults.First().Message);
            }
            uow.Commit();
        }
        finally
        {
            // Releases the unit whether or not Commit ran.
            uow?.Dispose();
        }
    }

    #endregion

    #region 库存抽检/盘点抽检检验

    /// <summary>
    /// 库存抽检/盘点抽检 按条码扫码
    /// </summary>
    /// <param name="scanCode"></param>
    /// <returns></returns>
    [HttpGet("inventoryScanCode")]
    public async Task<List<QmInspectDeskInventoryScanInfo>> InventoryScanCode(string scanCode)
    {
        // Only barcodes are accepted here; there is no bill-number fallback.
        var barcodeInfoList = new List<QmInspectDeskBarcodeInfo>();
        var barcode = await _inspectRep.Change<BdBarcode>().GetFirstAsync(u => u.Barcode == scanCode);
        // An unknown barcode is rejected before the stock query.
        if (barcode == null)
        {
            throw Oops.Bah(L.Text["{0} 找不到条码", scanCode].Value);

        }

        // As in the other scans, the whole barcode quantity is proposed as the inspected quantity.
        barcodeInfoList.Add(new QmInspectDeskBarcodeInfo
        {
            BarcodeId = barcode.Id,
            Barcode = barcode.Barcode,
            Qty = barcode.Qty,
            InspectQty = barcode.Qty,
            DefectReason = null
        });

        // Fetches every stock record of the barcode's material, with the names of its warehouse,
        // area, location, container, owner and auxiliary property. The left joins leave a name
        // null when its id has no match. The exact position match is applied in memory below.
        var invs = await _inspectRep.Change<StkInventory>().AsQueryable()
                .LeftJoin<BdMaterial>((i, m) => i.MaterialId == m.Id)
                .LeftJoin<BdWarehouse>((i, m, w) => i.WarehouseId == w.Id)
                .LeftJoin<BdWhArea>((i, m, w, wa) => i.WhAreaId == wa.Id)
                .LeftJoin<BdWhLoc>((i, m, w, wa, wl) => i.WhLocId == wl.Id)
                .LeftJoin<BdContainer>((i, m, w, wa, wl, c) => i.ContainerId == c.Id)
                .LeftJoin<BdOwner>((i, m, w, wa, wl, c, o) => i.OwnerId == o.Id)
                .LeftJoin<BdAuxPropValue>((i, m, w, wa, wl, c, o, a) => i.AuxPropValueId == a.Id)
                .Where((i, m, w, wa, wl, c, o, a) => barcode.MaterialId == i.MaterialId)
                .Select((i, m, w, wa, wl, c, o, a) => new QmInspectDeskInventoryScanInfo
                {
                    InvId = i.Id,
                    Qty = i.Qty,
                    MaterialId = i.MaterialId,
                    MaterialNumber = m.Number,
                    MaterialName = m.Name,
                    MaterialSpecification = m.Specification,
                    BatchNo = i.BatchNo,
                    ProduceDate = i.ProduceDate,
                    ExpiryDate = i.ExpiryDate,
                    WarehouseId = i.WarehouseId,
                    WarehouseName = w.Name,
                    WhAreaId = i.WhAreaId,
                    WhAreaName = wa.Name,
                    WhLocId = i.WhLocId,
                    WhLocName = wl.Name,
                    ContainerId = i.ContainerId,
                    ContainerNumber = c.Number,
                    OwnerId = i.OwnerId,
                    OwnerName = o.Name,
                    AuxPropValueId = i.AuxPropValueId,
                    AuxPropValueName = a.Name,
                    BarcodeInfos = null
                })
                .ToListAsync();

        // No stock at all for the material rejects the scan.
        if (invs.Count == 0)
        {
            throw Oops.Bah(L.Text["{0} 不是条码", scanCode].Value);
        }

        // Keeps only stock at the barcode's exact position: same batch, warehouse, area, location,
        // container, owner and auxiliary property. A null barcode batch is compared as an empty
        // string, e.g. a barcode BatchNo of null matches a stock BatchNo of ''. The nullable ids
        // must be equal, so null matches only null.
        invs = invs.Where(u =>
        {
            if (u.MaterialId == barcode.MaterialId)
            {
                if (u.BatchNo == (barcode.BatchNo ?? "") && u.WarehouseId == barcode.WarehouseId && u.WhAreaId == barcode.WhAreaId && u.WhLocId == barcode.WhLocId
                    && u.ContainerId == barcode.ContainerId && u.OwnerId == barcode.OwnerId && u.AuxPropValueId == barcode.AuxPropValueId)
                {
                    return true;
                }
            }
            return false;
        }).ToList();

        // No stock at the barcode's position rejects the scan as well.
        if (invs.Count == 0)
        {
            throw Oops.Bah(L.Text["{0} 不是条码", scanCode].Value);
        }

        // The scanned barcode's details are attached to the first remaining stock record.
        if (barcodeInfoList.Count > 0)
        {
            invs.First().BarcodeInfos = barcodeInfoList;
        }

        return invs;
    }

    /// <summary>
    /// 库存抽检/盘点抽检 提交
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    [HttpPost("inventorySubmit")]
    public async Task InventorySubmit([FromBody] QmInspectDeskInventorySubmitInput input)
    {
        // Stock-based flow: the header is built from the chosen stock record rather than from a
        // bill.
        var inspectItem = await GetInspectItem(input.InspectEntryResults);
        // The stock record is looked up by the id returned by the inventory scan.
        var inv = await _inspectRep.Change<StkInventory>().AsQueryable().Where(u => u.Id == input.InvId).FirstAsync();
        if (inv == null)
        {
            throw Oops.Bah(L.Text["库存Id: {0} 不存在", input.InvId].Value);
        }
        // No source bill, operation, line or equipment is set. Material, unit, batch, production
        // and expiry dates and the full storage position are copied from the stock record.
        // QualifiedQty is inspected minus unqualified, and only the first three image paths are
        // kept.
        var inspect = new QmInspect
        {
            Id = YitIdHelper.NextId(),
            DocumentStatus = DocumentStatus.DRAFT,
            Memo = null,
            BusinessType = QmInspectBusinessType.Inventory,
            CustomerId = null,
            SupplierId = null,
            OperNo = null,
            OperId = null,
            MaterialId = inv.MaterialId,
            UnitId = inv.UnitId,
            InspectQty = input.TotalInspectQty,
            BatchNo = inv.BatchNo,
            OrderBillNo = null,
            SrcBillKey = null,
            SrcBillNo = null,
            SrcBillEntrySeq = null,
            SrcBillId = null,
            SrcBillEntryId = null,
            InspectType = inspectItem.InspectType,
            InspectResult = input.InspectResult,
            InspectHandle = input.InspectHandle,
            ReworkOperId = null,
            InspectTime = DateTime.Now,
            QualifiedQty = input.TotalInspectQty - input.TotalUnqualifiedQty,
            UnqualifiedQty = input.TotalUnqualifiedQty,
            InspectEmpId = input.InspectEmpId,
            OperEmpId = null,
            EquipmentId = null,
            OutSrcBillNo = null,
            InspectItemId = inspectItem.Id,
            Picture1 = input.ImagePaths.FirstOrDefault(),
            Picture2 = input.ImagePaths.ElementAtOrDefault(1),
            Picture3 = input.ImagePaths.ElementAtOrDefault(2),
            SamplingQty = input.TotalSamplingQty,
            LineId = null,
            WarehouseId = inv.WarehouseId,
            ProduceDate = inv.ProduceDate,
            ExpiryDate = inv.ExpiryDate,
            WhAreaId = inv.WhAreaId,
            WhLocId = inv.WhLocId,
            ContainerId = inv.ContainerId,
            OwnerId = inv.OwnerId,
            AuxPropValueId = inv.AuxPropValueId,
            Entries = [],
            BarcodeEntries = []
        };
        // The inspection rows and barcode rows take the header id, which is already drawn.
        inspect.Entries.AddRange(BuildQmInspectEntries(input.InspectEntryResults, inspectItem, inspect.Id));
        inspect.BarcodeEntries.AddRange(BuildQmInspectBarcode(input.Barcodes, inspect.Id));
        // A transaction is opened only when the context has none active.
        var uow = _inspectRep.RootContext.CreateContext(_inspectRep.Context.Ado.IsNoTran());
        try
        {
            // Add and audit share the unit; a failed audit throws before Commit, so nothing is
            // kept.
            await _inspectService.AddAsync(inspect);
            var execResults = await _inspectService.AuditAsync(new IdsInput { Ids = new List<long> { inspect.Id } });
            if (!execResults.First().IsSuccess)
            {
                throw Oops.Bah(execResults.First().Message);
            }
            uow.Commit();
        }
        finally
        {
            // Releases the unit on both paths.
            uow?.Dispose();
        }
    }
    #endregion

    #region 成品检验

    /// <summary>
    /// 成品检验 获取制令单列表
    /// </summary>
    /// <param name="scanCode"></param>
    /// <returns></returns>
    [HttpGet("productScanCode")]
    public async Task<List<QmInspectDeskScanInfo>> ProductScanCode(string scanCode)
    {
        // Both stay null for a bill-number scan, which switches each query below to BillNo or
        // EsBillNo matching.
        long? billId = null;
        long? billEntryId = null;

        var barcodeInfoList = new List<QmInspectDeskBarcodeInfo>();
        var barcode = await _inspectRep.Change<BdBarcode>().GetFirstAsync(u => u.Barcode == scanCode);
        if (barcode != null)
        {
            // The finished-product, outsourced-receipt and shipment scans require a barcode that
            // is waiting for inspection. Any other status is rejected before any bill lookup.
            if (barcode.Status != BdBarcodeStatus.WillBeChecked)
            {
                throw Oops.Bah(L.Text["条码：{0} 非待检状态", barcode.Barcode].Value);
            }

            // Unlike the order-row scans there is no current-order-row step: the row is the last
            // executing row, else the source row.
            billId = barcode.LastExecBillId ?? barcode.SrcBillId;
            billEntryId = barcode.LastExecBillEntryId ?? barcode.SrcBillEntryId;
            barcodeInfoList.Add(new QmInspectDeskBarcodeInfo
            {
                BarcodeId = barcode.Id,
                Barcode = barcode.Barcode,
                Qty = barcode.Qty,
                InspectQty = barcode.Qty,
                DefectReason = null
            });
        }

        // Flag for the production-order branch, looked up only when a barcode was scanned.
        var isEnableMiBarcodeRepairDesk = barcodeInfoList.Count > 0 && _inspectService.GetIsEnableBarcodeRepairDesk(QmInspectBusinessType.ProductInspect, "PrdMi");
        // Tries production orders at header level first. There is no row join, so BillEntryId
        // stays unset and one result per matching approved order comes back with the order
        // quantity. A barcode restricts the search by order id only.
        var entries = await _inspectRep.Change<PrdMi>().AsQueryable()
            .LeftJoin<BdMaterial>((t1, t2) => t1.MaterialId == t2.Id)
            .Where((t1, t2) => t1.DocumentStatus == DocumentStatus.Approved)
            .WhereIF(billId == null, (t1, t2) => t1.BillNo == scanCode || t1.EsBillNo == scanCode)
            .WhereIF(billId != null, (t1, t2) => t1.Id == billId)
            .Select((t1, t2) => new QmInspectDeskScanInfo
            {
                BillKey = "PrdMi", // 实体类名
                BillId = t1.Id, // 单据Id
                BillNo = t1.BillNo, // 单据编号
                Qty = t1.Qty, // 单据数量
                MaterialId = t2.Id,// 物料Id
                MaterialNumber = t2.Number, // 物料编码
                MaterialName = t2.Name, // 物料名称
                MaterialSpecification = t2.Specification, // 规格型号
                IsEnableBarcodeRepairDesk = isEnableMiBarcodeRepairDesk
            }).ToListAsync();

        // Only when no order matched is the same scan retried against approved inbound notices, at
        // row level and with its own repair-desk flag. Quantity then comes from the notice row.
        // Example: a barcode whose bill id is a notice finds no order and is matched here by
        // notice id and row id.
        if (entries.Count == 0)
        {
            var isEnableInNoticeBarcodeRepairDesk = barcodeInfoList.Count > 0 && _inspectService.GetIsEnableBarcodeRepairDesk(QmInspectBusinessType.ProductInspect, "StkInNotice");
            entries = await _inspectRep.Change<StkInNotice>().AsQueryable()
             .LeftJoin<StkInNoticeEntry>((t1, t2) => t1.Id == t2.Id)
             .LeftJoin<BdMaterial>((t1, t2, t3) => t2.MaterialId == t3.Id)
             .Where((t1, t2, t3) => t1.DocumentStatus == DocumentStatus.Approved)
             .WhereIF(billId == null, (t1, t2, t3) => t1.BillNo == scanCode || t1.EsBillNo == scanCode)
             .WhereIF(billId != null, (t1, t2, t3) => t1.Id == billId && t2.EntryId == billEntryId)
             .Select((t1, t2, t3) => new QmInspectDeskScanInfo
             {
                 BillKey = "StkInNotice", // 实体类名
                 BillId = t1.Id, // 单据Id
                 BillEntryId = t2.EntryId, // 行Id
                 BillNo = t1.BillNo, // 单据编号
                 Qty = t2.Qty, // 单据数量
                 MaterialId = t3.Id,// 物料Id
                 MaterialNumber = t3.Number, // 物料编码
                 MaterialName = t3.Name, // 物料名称
                 MaterialSpecification = t3.Specification, // 规格型号
                 IsEnableBarcodeRepairDesk = isEnableInNoticeBarcodeRepairDesk
             })
             .ToListAsync();
        }

        // Neither bill type matched the scan.
        if (entries.Count == 0)
        {
            throw Oops.Bah(L.Text["{0} 不是条码或者制令单、入库通知单单据编号", scanCode].Value);
        }

        if (barcodeInfoList.Count > 0)
        {
            // Barcode details go on the first row of whichever branch produced the results.
            entries.First().BarcodeInfos = barcodeInfoList;
        }

        return entries;
    }

    /// <summary>
    /// 成品检验 提交
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    [HttpPost("productSubmit")]
    public async Task ProductSubmit([FromBody] QmInspectDeskProductSubmitInput input)
    {
        // The template is resolved before the source bill.
        var inspectItem = await GetInspectItem(input.InspectEntryResults);

        // BillKey chooses the source: exactly PrdMi reads the order header, and any other value is
        // read as an inbound notice row. Both branches project to the same anonymous shape so one
        // variable can hold either; the order branch fills the row id, sequence and warehouse with
        // null.
        var bill = input.BillKey == "PrdMi"
            // 制令单
            ? await _inspectRep.Change<PrdMi>().AsQueryable()
                .Where(u => u.Id == input.BillId)
                .Select(u => new
                {
                    BillKey = "PrdMi",
                    Id = u.Id,
                    BillNo = u.BillNo,
                    OrderBillNo = u.OrderBillNo,
                    EntryId = (long?)null,
                    Seq = (int?)null,
                    MaterialId = u.MaterialId,
                    UnitId = u.UnitId,
                    BatchNo = u.BatchNo,
                    WarehouseId = (long?)null
                }).FirstAsync()
            // 入库通知单
            : await _inspectRep.Change<StkInNotice>().AsQueryable()
                .LeftJoin<StkInNoticeEntry>((t1, t2) => t1.Id == t2.Id)
                .Where((t1, t2) => t1.Id == input.BillId && t2.EntryId == input.BillEntryId)
                .Select((t1, t2) => new
                {
                    BillKey = "StkInNotice",
                    Id = t1.Id,
                    BillNo = t1.BillNo,
                    OrderBillNo = t1.OrderBillNo,
                    EntryId = (long?)t2.EntryId,
                    Seq = (int?)t2.Seq,
                    MaterialId = t2.MaterialId,
                    UnitId = t2.UnitId,
                    BatchNo = t2.BatchNo,
                    WarehouseId = (long?)t1.WarehouseId
                }).FirstAsync();

        // Covers a missing order, and also a notice id and row id pair that does not match.
        if (bill == null)
        {
            throw Oops.Bah(L.Text["单据Id: {0} 不存在", input.BillId].Value);
        }
        // Source fields come from the unified bill, so the row id, sequence and warehouse are set
        // only for inbound notices. The rework operation and line come from the client, and
        // QualifiedQty is inspected minus unqualified.
        var inspect = new QmInspect
        {
            Id = YitIdHelper.NextId(),
            DocumentStatus = DocumentStatus.DRAFT,
            Memo = null,
            BusinessType = QmInspectBusinessType.ProductInspect,
            CustomerId = null,
            SupplierId = null,
            OperNo = null,
            OperId = null,
            MaterialId = bill.MaterialId,
            UnitId = bill.UnitId,
            InspectQty = input.TotalInspectQty,
            BatchNo = bill.BatchNo,
            OrderBillNo = bill.OrderBillNo,
            SrcBillKey = bill.BillKey,
            SrcBillNo = bill.BillNo,
            SrcBillEntrySeq = bill.Seq,
            SrcBillId = bill.Id,
            SrcBillEntryId = bill.EntryId,
            InspectType = inspectItem.InspectType,
            InspectResult = input.InspectResult,
            InspectHandle = input.InspectHandle,
            ReworkOperId = input.ReworkOperId,
            InspectTime = DateTime.Now,
            QualifiedQty = input.TotalInspectQty - input.TotalUnqualifiedQty,
            UnqualifiedQty = input.TotalUnqualifiedQty,
            InspectEmpId = input.InspectEmpId,
            OperEmpId = null,
            EquipmentId = null,
            OutSrcBillNo = null,
            InspectItemId = inspectItem.Id,
            Picture1 = input.ImagePaths.FirstOrDefault(),
            Picture2 = input.ImagePaths.ElementAtOrDefault(1),
            Picture3 = input.ImagePaths.ElementAtOrDefault(2),
            SamplingQty = input.TotalSamplingQty,
            LineId = input.LineId,
            WarehouseId = bill.WarehouseId,
            Entries = [],
            BarcodeEntries = []
        };
        // The children are built from the header id before any database write.
        inspect.Entries.AddRange(BuildQmInspectEntries(input.InspectEntryResults, inspectItem, inspect.Id));
        inspect.BarcodeEntries.AddRange(BuildQmInspectBarcode(input.Barcodes, inspect.Id));
        // A transaction is opened only when the context has none active.
        var uow = _inspectRep.RootContext.CreateContext(_inspectRep.Context.Ado.IsNoTran());
        try
        {
            // Add and audit share the unit, so a failed audit leaves no draft committed.
            await _inspectService.AddAsync(inspect);
            var execResults = await _inspectService.AuditAsync(new IdsInput { Ids = new List<long> { inspect.Id } });
            if (!execResults.First().IsSuccess)
            {
                throw Oops.Bah(execResults.First().Message);
            }
            uow.Commit();
        }
        finally
        {
            // Runs after both success and failure.
            uow?.Dispose();
        }
    }
    #endregion

    #region 委外收货检验

    /// <summary>
    /// 委外收货检验 扫码
    /// </summary>
    /// <param name="scanCode"></param>
    /// <returns></returns>
    [HttpGet("receiveScanCode")]
    public async Task<List<QmInspectDeskScanInfo>> ReceiveScanCode(string scanCode)
    {
        // Both stay null for a bill-number scan.
        long? billId = null;
        long? billEntryId = null;

        var barcodeInfoList = new List<QmInspectDeskBarcodeInfo>();
        var barcode = await _inspectRep.Change<BdBarcode>().GetFirstAsync(u => u.Barcode == scanCode);
        if (barcode != null)
        {
            // The barcode must be waiting for inspection.
            if (barcode.Status != BdBarcodeStatus.WillBeChecked)
            {
                throw Oops.Bah(L.Text["条码：{0} 非待检状态", barcode.Barcode].Value);
            }
            // The bill prefers the last executing bill, else the source bill; the row prefers the
            // last executing row, else the source row.
            billId = barcode.LastExecBillId ?? barcode.SrcBillId;
            billEntryId = barcode.LastExecBillEntryId ?? barcode.SrcBillEntryId;
            barcodeInfoList.Add(new QmInspectDeskBarcodeInfo
            {
                BarcodeId = barcode.Id,
                Barcode = barcode.Barcode,
                Qty = barcode.Qty,
                InspectQty = barcode.Qty,
                DefectReason = null
            });
        }

        // Flag for receipts, looked up only when a barcode was scanned.
        var isEnableBarcodeRepairDesk = barcodeInfoList.Count > 0 && _inspectService.GetIsEnableBarcodeRepairDesk(QmInspectBusinessType.OsReceiveInspect, "StkReceive");
        // One result per row of approved receipts, with the quantity taken from the row. A barcode
        // restricts by receipt id and row id; otherwise BillNo or EsBillNo is matched.
        var entries = await _inspectRep.Change<StkReceive>().AsQueryable()
            .LeftJoin<StkReceiveEntry>((t1, t2) => t1.Id == t2.Id)
            .LeftJoin<BdMaterial>((t1, t2, t3) => t2.MaterialId == t3.Id)
            .Where((t1, t2, t3) => t1.DocumentStatus == DocumentStatus.Approved)
            .WhereIF(billId == null, (t1, t2, t3) => t1.BillNo == scanCode || t1.EsBillNo == scanCode)
            .WhereIF(billId != null, (t1, t2, t3) => t1.Id == billId && t2.EntryId == billEntryId)
            .Select((t1, t2, t3) => new QmInspectDeskScanInfo
            {
                BillKey = "StkReceive", // 实体类名
                BillId = t1.Id, // 单据Id
                BillEntryId = t2.EntryId, // 行Id
                BillNo = t1.BillNo, // 单据编号
                Qty = t2.Qty, // 单据数量
                MaterialId = t3.Id,// 物料Id
                MaterialNumber = t3.Number, // 物料编码
                MaterialName = t3.Name, // 物料名称
                MaterialSpecification = t3.Specification, // 规格型号
                IsEnableBarcodeRepairDesk = isEnableBarcodeRepairDesk
            }).ToListAsync();

        // Rejects unknown text, and also a barcode whose receipt is unapproved or whose row id is
        // not on it.
        if (entries.Count == 0)
        {
            throw Oops.Bah(L.Text["{0} 不是条码或者收货单单据编号", scanCode].Value);
        }

        if (barcodeInfoList.Count > 0)
        {
            // Barcode details are attached only to the first row.
            entries.First().BarcodeInfos = barcodeInfoList;
        }

        return entries;
    }

    /// <summary>
    /// 委外收货检验 提交
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    [HttpPost("receiveSubmit")]
    public async Task ReceiveSubmit([FromBody] QmInspectDeskReceiveSubmitInput input)
    {
        // The template is resolved before the receipt is read.
        var inspectItem = await GetInspectItem(input.InspectEntryResults);
        // The receipt and its row are loaded independently by their ids.
        var receive = await _inspectRep.Change<StkReceive>().AsQueryable().Where(u => u.Id == input.BillId).FirstAsync();
        var receiveEntry = await _inspectRep.Change<StkReceiveEntry>().AsQueryable().Where(u => u.EntryId == input.BillEntryId).FirstAsync();
        if (receive == null)
        {
            throw Oops.Bah(L.Text["收货单Id: {0} 不存在", input.BillId].Value);
        }

        if (receiveEntry == null)
        {
            throw Oops.Bah(L.Text["收货单分录Id: {0} 不存在", input.BillEntryId].Value);
        }

        // Customer, supplier, bill number and warehouse come from the receipt header. Material,
        // unit, batch and sequence come from the receipt row. No operation, order number or line
        // is set, and QualifiedQty is inspected minus unqualified.
        var inspect = new QmInspect
        {
            Id = YitIdHelper.NextId(),
            DocumentStatus = DocumentStatus.DRAFT,
            Memo = null,
            BusinessType = QmInspectBusinessType.OsReceiveInspect,
            CustomerId = receive.CustomerId,
            SupplierId = receive.SupplierId,
            OperNo = null,
            OperId = null,
            MaterialId = receiveEntry.MaterialId,
            UnitId = receiveEntry.UnitId,
            InspectQty = input.TotalInspectQty,
            BatchNo = receiveEntry.BatchNo,
            OrderBillNo = null,
            SrcBillKey = "StkReceive",
            SrcBillNo = receive.BillNo,
            SrcBillEntrySeq = receiveEntry.Seq,
            SrcBillId = receive.Id,
            SrcBillEntryId = receiveEntry.EntryId,
            InspectType = inspectItem.InspectType,
            InspectResult = input.InspectResult,
            InspectHandle = input.InspectHandle,
            ReworkOperId = null,
            InspectTime = DateTime.Now,
            QualifiedQty = input.TotalInspectQty - input.TotalUnqualifiedQty,
            UnqualifiedQty = input.TotalUnqualifiedQty,
            InspectEmpId = input.InspectEmpId,
            OperEmpId = null,
            EquipmentId = null,
            OutSrcBillNo = null,
            InspectItemId = inspectItem.Id,
            Picture1 = input.ImagePaths.FirstOrDefault(),
            Picture2 = input.ImagePaths.ElementAtOrDefault(1),
            Picture3 = input.ImagePaths.ElementAtOrDefault(2),
            SamplingQty = input.TotalSamplingQty,
            LineId = null,
            WarehouseId = receive.WarehouseId,
            Entries = [],
            BarcodeEntries = []
        };
        // The children take the header id before the unit of work opens.
        inspect.Entries.AddRange(BuildQmInspectEntries(input.InspectEntryResults, inspectItem, inspect.Id));
        inspect.BarcodeEntries.AddRange(BuildQmInspectBarcode(input.Barcodes, inspect.Id));
        // A transaction is opened only when the context has none active.
        var uow = _inspectRep.RootContext.CreateContext(_inspectRep.Context.Ado.IsNoTran());
        try
        {
            // Add and audit share the unit; a failed audit throws before Commit.
            await _inspectService.AddAsync(inspect);
            var execResults = await _inspectService.AuditAsync(new IdsInput { Ids = new List<long> { inspect.Id } });
            if (!execResults.First().IsSuccess)
            {
                throw Oops.Bah(execResults.First().Message);
            }
            uow.Commit();
        }
        finally
        {
            // Releases the unit on both paths.
            uow?.Dispose();
        }
    }
    #endregion

    #region 出货检验

    /// <summary>
    /// 出货检验 获取制令单列表
    /// </summary>
    /// <param name="scanCode"></param>
    /// <returns></returns>
    [HttpGet("shipmentScanCode")]
    public async Task<List<QmInspectDeskScanInfo>> ShipmentScanCode(string scanCode)
    {
        // Both stay null for a bill-number scan.
        long? billId = null;
        long? billEntryId = null;

        var barcodeInfoList = new List<QmInspectDeskBarcodeInfo>();
        var barcode = await _inspectRep.Change<BdBarcode>().GetFirstAsync(u => u.Barcode == scanCode);
        if (barcode != null)
        {
            // The barcode must be waiting for inspection.
            if (barcode.Status != BdBarcodeStatus.WillBeChecked)
            {
                throw Oops.Bah(L.Text["条码：{0} 非待检状态", barcode.Barcode].Value);
            }
            // Bill and row both prefer the last executing bill, else the source bill. Example:
            // SrcBillId 300, LastExecBillId 400 and LastExecBillEntryId 901 give bill 400, row 901.
            billId = barcode.LastExecBillId ?? barcode.SrcBillId;
            billEntryId = barcode.LastExecBillEntryId ?? barcode.SrcBillEntryId;
            barcodeInfoList.Add(new QmInspectDeskBarcodeInfo
            {
                BarcodeId = barcode.Id,
                Barcode = barcode.Barcode,
                Qty = barcode.Qty,
                InspectQty = barcode.Qty,
                DefectReason = null
            });
        }

        // Flag for outbound notices, looked up only when a barcode was scanned.
        var isEnableBarcodeRepairDesk = barcodeInfoList.Count > 0 && _inspectService.GetIsEnableBarcodeRepairDesk(QmInspectBusinessType.Shipment, "StkOutNotice");
        // One result per row of approved outbound notices, with the quantity taken from the row. A
        // barcode restricts by notice id and row id; otherwise BillNo or EsBillNo is matched.
        var entries = await _inspectRep.Change<StkOutNotice>().AsQueryable()
         .LeftJoin<StkOutNoticeEntry>((t1, t2) => t1.Id == t2.Id)
         .LeftJoin<BdMaterial>((t1, t2, t3) => t2.MaterialId == t3.Id)
         .Where((t1, t2, t3) => t1.DocumentStatus == DocumentStatus.Approved)
         .WhereIF(billId == null, (t1, t2, t3) => t1.BillNo == scanCode || t1.EsBillNo == scanCode)
         .WhereIF(billId != null, (t1, t2, t3) => t1.Id == billId && t2.EntryId == billEntryId)
         .Select((t1, t2, t3) => new QmInspectDeskScanInfo
         {
             BillKey = "StkOutNotice", // 实体类名
             BillId = t1.Id, // 单据Id
             BillEntryId = t2.EntryId, // 行Id
             BillNo = t1.BillNo, // 单据编号
             Qty = t2.Qty, // 单据数量
             MaterialId = t3.Id,// 物料Id
             MaterialNumber = t3.Number, // 物料编码
             MaterialName = t3.Name, // 物料名称
             MaterialSpecification = t3.Specification, // 规格型号
             IsEnableBarcodeRepairDesk = isEnableBarcodeRepairDesk
         }).ToListAsync();

        // Rejects unknown text, an unapproved notice, or a row id that is not on the notice.
        if (entries.Count == 0)
        {
            throw Oops.Bah(L.Text["{0} 不是条码或者出库通知单单据编号", scanCode].Value);
        }

        if (barcodeInfoList.Count > 0)
        {
            // Barcode details are attached only to the first row.
            entries.First().BarcodeInfos = barcodeInfoList;
        }

        return entries;
    }

    /// <summary>
    /// 出货检验 提交
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    [HttpPost("shipmentSubmit")]
    public async Task ShipmentSubmit([FromBody] QmInspectDeskShipmentSubmitInput input)
    {
        // The template is resolved before the notice is read.
        var inspectItem = await GetInspectItem(input.InspectEntryResults);
        // The notice and its row are loaded independently by their ids.
        var outNotice = await _inspectRep.Change<StkOutNotice>().AsQueryable().Where(u => u.Id == input.BillId).FirstAsync();
        var outNoticeEntry = await _inspectRep.Change<StkOutNoticeEntry>().AsQueryable().Where(u => u.EntryId == input.BillEntryId).FirstAsync();
        if (outNotice == null)
        {
            throw Oops.Bah(L.Text["出库通知单Id: {0} 不存在", input.BillId].Value);
        }

        if (outNoticeEntry == null)
        {
            throw Oops.Bah(L.Text["出库通知单分录Id: {0} 不存在", input.BillEntryId].Value);
        }

        // Customer, supplier, order number, bill number and warehouse come from the notice header.
        // Material, unit, batch and sequence come from the notice row. QualifiedQty is inspected
        // minus unqualified, and only the first three image paths are kept.
        var inspect = new QmInspect
        {
            Id = YitIdHelper.NextId(),
            DocumentStatus = DocumentStatus.DRAFT,
            Memo = null,
            BusinessType = QmInspectBusinessType.Shipment,
            CustomerId = outNotice.CustomerId,
            SupplierId = outNotice.SupplierId,
            OperNo = null,
            OperId = null,
            MaterialId = outNoticeEntry.MaterialId,
            UnitId = outNoticeEntry.UnitId,
            InspectQty = input.TotalInspectQty,
            BatchNo = outNoticeEntry.BatchNo,
            OrderBillNo = outNotice.OrderBillNo,
            SrcBillKey = "StkOutNotice",
            SrcBillNo = outNotice.BillNo,
            SrcBillEntrySeq = outNoticeEntry.Seq,
            SrcBillId = outNotice.Id,
            SrcBillEntryId = outNoticeEntry.EntryId,
            InspectType = inspectItem.InspectType,
            InspectResult = input.InspectResult,
            InspectHandle = input.InspectHandle,
            ReworkOperId = null,
            InspectTime = DateTime.Now,
            QualifiedQty = input.TotalInspectQty - input.TotalUnqualifiedQty,
            UnqualifiedQty = input.TotalUnqualifiedQty,
            InspectEmpId = input.InspectEmpId,
            OperEmpId = null,
            EquipmentId = null,
            OutSrcBillNo = null,
            InspectItemId = inspectItem.Id,
            Picture1 = input.ImagePaths.FirstOrDefault(),
            Picture2 = input.ImagePaths.ElementAtOrDefault(1),
            Picture3 = input.ImagePaths.ElementAtOrDefault(2),
            SamplingQty = input.TotalSamplingQty,
            LineId = null,
            WarehouseId = outNotice.WarehouseId,
            Entries = [],
            BarcodeEntries = []
        };
        // The children take the header id before any database write.
        inspect.Entries.AddRange(BuildQmInspectEntries(input.InspectEntryResults, inspectItem, inspect.Id));
        inspect.BarcodeEntries.AddRange(BuildQmInspectBarcode(input.Barcodes, inspect.Id));
        // A transaction is opened only when the context has none active.
        var uow = _inspectRep.RootContext.CreateContext(_inspectRep.Context.Ado.IsNoTran());
        try
        {
            // Add and audit share the unit, so a failed audit leaves no draft committed.
            await _inspectService.AddAsync(inspect);
            var execResults = await _inspectService.AuditAsync(new IdsInput { Ids = new List<long> { inspect.Id } });
            if (!execResults.First().IsSuccess)
            {
                throw Oops.Bah(execResults.First().Message);
            }
            uow.Commit();
        }
        finally
        {
            // Releases the unit whether or not Commit ran.
            uow?.Dispose();
        }
    }
    #endregion
}
