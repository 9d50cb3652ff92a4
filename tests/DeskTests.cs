/*
 * Drives the inspection-desk HTTP endpoints against an in-process App seeded with materials,
 * operations, an approved order, three approved stock bills, stock rows, inspection templates and
 * barcodes. Each test builds its own App from Seed and disposes it, so no state crosses tests. Get
 * and GetFail wrap a GET that returns either the JSON body or the failure text. The tests cover
 * template choice by binding precedence, image upload, defect reason lookup, rework operation
 * lists, scans for each business kind, and submits that save and approve a slip, including a
 * failed submit that leaves no slip rows behind.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Lanvirex.Core.Entity;
using Lanvirex.Core.Enum;

namespace Lanvirex.Tests;

public class DeskTests
{
    /// <summary>
    /// Prefix joined to every route name; actions and query strings are appended straight after it,
    /// so it keeps its trailing slash.
    /// </summary>
    private const string Api = "/api/qmInspectDesk/";

    /// <summary>Materials 11 (group 12) and 13 (group 12), operations 21 and 22, an order with both, three stock bills, stock at two areas, templates and barcodes.</summary>
    private static App Seed()
    {
        // Every call returns a new App holding exactly this data, and each test wraps it in using.
        var app = new App();
        // Both materials share group 12, so material 13, which no template binds directly, can
        // still reach the group-bound template 45.
        app.Rep<BdMaterial>().InsertRange(new List<BdMaterial> { new() { Id = 11, Name = "物料1", MaterialGroupId = 12 }, new() { Id = 13, Name = "物料2", MaterialGroupId = 12 } });
        app.Rep<EngOper>().InsertRange(new List<EngOper> { new() { Id = 21, Number = "OP1", Name = "装配" }, new() { Id = 22, Number = "OP2", Name = "焊接" } });
        // Order 31 builds material 11. Its two rows carry operations 21 and 22 with operation
        // numbers 10 and 20, which the rework-list test filters on.
        app.Rep<PrdMi>().Insert(new PrdMi { Id = 31, BillNo = "MI001", DocumentStatus = DocumentStatus.Approved, MaterialId = 11, Qty = 10 });
        app.Rep<PrdMiEntry>().InsertRange(new List<PrdMiEntry> { new() { EntryId = 32, Id = 31, Seq = 1, OperId = 21, OperNo = 10 }, new() { EntryId = 33, Id = 31, Seq = 2, OperId = 22, OperNo = 20 } });
        app.Rep<StkReceive>().Insert(new StkReceive { Id = 71, BillNo = "RC001", DocumentStatus = DocumentStatus.Approved });
        app.Rep<StkReceiveEntry>().Insert(new StkReceiveEntry { EntryId = 711, Id = 71, MaterialId = 11, Qty = 6 });
        app.Rep<StkInNotice>().Insert(new StkInNotice { Id = 72, BillNo = "IN001", DocumentStatus = DocumentStatus.Approved });
        app.Rep<StkInNoticeEntry>().Insert(new StkInNoticeEntry { EntryId = 721, Id = 72, MaterialId = 11, Qty = 5 });
        app.Rep<StkOutNotice>().Insert(new StkOutNotice { Id = 73, BillNo = "OUT001", DocumentStatus = DocumentStatus.Approved });
        app.Rep<StkOutNoticeEntry>().Insert(new StkOutNoticeEntry { EntryId = 731, Id = 73, MaterialId = 11, Qty = 7 });
        // Two stock rows of material 11 in the same batch B1 and warehouse 1 differ only by area,
        // 2 and 3. Barcode INV1 sits at area 2, so the inventory scan should return row 81 alone.
        app.Rep<StkInventory>().InsertRange(new List<StkInventory> { new() { Id = 81, MaterialId = 11, Qty = 20, BatchNo = "B1", WarehouseId = 1, WhAreaId = 2 }, new() { Id = 82, MaterialId = 11, Qty = 30, BatchNo = "B1", WarehouseId = 1, WhAreaId = 3 } });
        // Each tuple gives a template's business type, what it binds to, and the bound material,
        // group or operation. No template covers operation 22 or business type 7, and the failure
        // cases rely on that.
        var items = new (long id, QmInspectBusinessType type, QmInspectBindType bind, long? material, long? group, long? oper)[]
        {
            (41, QmInspectBusinessType.FirstArticle, QmInspectBindType.Oper, null, null, 21), (43, QmInspectBusinessType.FirstArticle, QmInspectBindType.Material_Oper, 11, null, 21),
            (44, QmInspectBusinessType.ProductInspect, QmInspectBindType.Material, 11, null, null), (45, QmInspectBusinessType.ProductInspect, QmInspectBindType.MaterialGroup, null, 12, null),
        };
        foreach (var (id, type, bind, material, group, oper) in items)
        {
            app.Rep<QmInspectItem>().Insert(new QmInspectItem { Id = id, Name = $"模板{id}", BusinessType = type, BindType = bind, MaterialId = material, MaterialGroupId = group, OperId = oper });
            // Each template gets one child row whose EntryId is ten times its Id. Template 45
            // gives entry 450, which the group case asserts, and template 41 gives 410, which the
            // defect test uses.
            app.Rep<QmInspectItemEntry>().Insert(new QmInspectItemEntry { EntryId = id * 10, Id = id, Seq = 1, InspectChildItem = "外观" });
        }
        // A barcode with a source key points at a bill and a bill row. INV1 has no source and
        // carries an area instead. DONE1 is already Qualified, so scans that expect pending
        // barcodes reject it.
        var barcodes = new (long id, string text, BdBarcodeStatus status, string? key, long? bill, long? entry, long? area)[]
        {
            (51, "BC001", BdBarcodeStatus.WillBeChecked, "PrdMi", 31, 32, null), (53, "INV1", BdBarcodeStatus.WillBeChecked, null, null, null, 2),
            (54, "RCV1", BdBarcodeStatus.WillBeChecked, "StkReceive", 71, 711, null), (55, "OUT1", BdBarcodeStatus.WillBeChecked, "StkOutNotice", 73, 731, null),
            (56, "INN1", BdBarcodeStatus.WillBeChecked, "StkInNotice", 72, 721, null), (57, "DONE1", BdBarcodeStatus.Qualified, "StkReceive", 71, 711, null),
        };
        foreach (var (id, text, status, key, bill, entry, area) in barcodes)
            app.Rep<BdBarcode>().Insert(new BdBarcode { Id = id, Barcode = text, MaterialId = 11, Qty = 1, Status = status, BatchNo = "B1", WarehouseId = area.HasValue ? 1 : null, WhAreaId = area, SrcBillKey = key, SrcBillId = bill, SrcBillEntryId = entry });
        return app;
    }

    /// <summary>
    /// GetFromJsonAsync throws on a non-success status, so this helper is used only where the
    /// request should succeed.
    /// </summary>
    private static async Task<JsonElement> Get(App app, string route) => await app.CreateClient().GetFromJsonAsync<JsonElement>(Api + route);

    /// <summary>
    /// Sends the GET without throwing and passes the response to FailAsync, whose returned text the
    /// assertions compare.
    /// </summary>
    private static async Task<string> GetFail(App app, string route) => await app.FailAsync(await app.CreateClient().GetAsync(Api + route));

    [Fact]
    public async Task GetInspectItem_Chooses_Template_By_Precedence_Or_Names_What_Has_None()
    {
        using var app = Seed();
        async Task<long> Item(object input) => (await app.PostAsync<JsonElement>(Api + "getInspectItem", input)).GetProperty("inspectItemId").GetInt64();
        // Material 11 with operation 21 matches both the operation-only template 41 and the
        // material-and-operation template 43. Expecting 43 shows that the combined binding wins.
        Assert.Equal(43, await Item(new { businessType = 1, materialId = 11, operId = 21 }));
        // Material 13 has no combined template, so the lookup falls back to the operation-bound
        // 41, and it does the same when no material is sent.
        Assert.Equal(41, await Item(new { businessType = 1, materialId = 13, operId = 21 }));
        Assert.Equal(41, await Item(new { businessType = 1, operId = 21 }));
        // For type 5, material 11 gets its material-bound template 44 rather than group template
        // 45. Material 13 reaches 45 only through group 12, and the response lists child row 450.
        Assert.Equal(44, await Item(new { businessType = 5, materialId = 11 }));
        var group = await app.PostAsync<JsonElement>(Api + "getInspectItem", new { businessType = 5, materialId = 13 });
        Assert.Equal((45, 450), (group.GetProperty("inspectItemId").GetInt64(), group.GetProperty("inspectChildItemInfos")[0].GetProperty("inspectItemEntryId").GetInt64()));

        async Task<string> Fail(object input) => await app.FailAsync(await app.CreateClient().PostAsJsonAsync(Api + "getInspectItem", input));
        // Operation 22 has no type-1 template, and the message names the operation by its Name.
        // Type 7 has no template at all, and that message names material 13 by its Name.
        Assert.Equal("未查询到工序[焊接]所对应的检验项目", await Fail(new { businessType = 1, materialId = 11, operId = 22 }));
        Assert.Equal("未查询到物料[物料2]所对应的检验项目", await Fail(new { businessType = 7, materialId = 13 }));
        // With neither a material nor an operation, the request is refused before any template
        // search.
        Assert.Contains("物料Id或工序Id不能同时为空", await Fail(new { businessType = 1 }));
    }

    [Fact]
    public async Task UploadImage_Stores_Each_Image_Under_Dated_Folder()
    {
        using var app = Seed();
        // Six bytes that begin with the PNG signature. The stored path ends in .png, and the
        // written file keeps all six bytes.
        var png = Convert.ToBase64String(new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2 });
        var paths = await app.PostAsync<List<string>>(Api + "uploadImage", new { imageList = new[] { png } });
        // The path is relative: upload/inspectResult, then today's year, month and day as folders,
        // then a numeric file name.
        Assert.Matches($@"^upload/inspectResult/{DateTime.Now.ToString("yyyy'/'MM'/'dd")}/\d+\.png$", paths[0]);
        // The file is read back from the lanvirex-files folder under the system temp path, joined
        // with the returned relative path.
        Assert.Equal(6, File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "lanvirex-files", paths[0])).Length);
        // An empty image list returns an empty path list.
        Assert.Empty(await app.PostAsync<List<string>>(Api + "uploadImage", new { imageList = Array.Empty<string>() }));
    }

    [Fact]
    public async Task DefectReasons_Follow_Item_Reason_Types_With_Enabled_Processes()
    {
        using var app = Seed();
        // Links child row 410 of template 41 to defect reason type 60.
        app.Rep<QmInspectItemReasonEntry>().Insert(new QmInspectItemReasonEntry { EntryId = 421, Id = 41, RelEntryId = 410, DefectReasonTypeId = 60 });
        // Only reason 61 has type 60. Reason 63 belongs to type 99 and must not appear.
        app.Rep<QmDefectReason>().InsertRange(new List<QmDefectReason> { new() { Id = 61, Name = "划伤", DefectTypeId = 60 }, new() { Id = 63, Name = "其他", DefectTypeId = 99 } });
        // Process 65 of reason 61 is forbidden, so only 62 and 64 should come back. Process 66
        // belongs to the excluded reason 63.
        app.Rep<QmDefectProcess>().InsertRange(new List<QmDefectProcess>
        {
            new() { Id = 62, Name = "报废", DefectReasonId = 61 }, new() { Id = 64, Name = "打磨", DefectReasonId = 61 },
            new() { Id = 65, Name = "停用", DefectReasonId = 61, IsForbid = true }, new() { Id = 66, Name = "别类", DefectReasonId = 63 },
        });
        var reasons = await Get(app, "getDefectReasonAndProcess?inspectItemEntryId=410");
        Assert.Equal(61, reasons.EnumerateArray().Single().GetProperty("defectReasonId").GetInt64());
        // The ids are sorted before comparison, so the assertion does not depend on the order the
        // endpoint returns.
        Assert.Equal(new long[] { 62, 64 }, reasons[0].GetProperty("defectProcesses").EnumerateArray().Select(u => u.GetProperty("defectProcessId").GetInt64()).Order());
    }

    [Fact]
    public async Task ReworkOperList_Lists_Operations_Up_To_The_Number()
    {
        using var app = Seed();
        // Operation number 10 yields only OP1, while 20 yields both rows, so rows numbered up to
        // and including the given number are listed.
        var opers = await Get(app, "getReworkOperList?miId=31&operNo=10");
        Assert.Equal("OP1", opers.EnumerateArray().Single().GetProperty("operNumber").GetString());
        Assert.Equal(2, (await Get(app, "getReworkOperList?miId=31&operNo=20")).GetArrayLength());
    }

    [Fact]
    public async Task Scans_Find_Bill_Rows_By_Barcode_Or_Bill_Number()
    {
        using var app = Seed();
        // For each scan kind: a pending barcode, its bill number, the bill key and row the scan
        // should find, and the tail of the not-found message.
        var cases = new (string kind, string barcode, string billNo, string key, long entryId, string error)[]
        {
            ("inProcess", "BC001", "MI001", "PrdMi", 32, "不是条码或者制令单单据编号"),
            ("receive", "RCV1", "RC001", "StkReceive", 711, "不是条码或者收货单单据编号"),
            ("shipment", "OUT1", "OUT001", "StkOutNotice", 731, "不是条码或者出库通知单单据编号"),
            ("product", "INN1", "IN001", "StkInNotice", 721, "不是条码或者制令单、入库通知单单据编号"),
        };
        foreach (var (kind, barcode, billNo, key, entryId, error) in cases)
        {
            // Scanning a barcode returns its source bill row together with that barcode in
            // barcodeInfos.
            var byBarcode = await Get(app, $"{kind}ScanCode?scanCode={barcode}");
            Assert.Equal((key, entryId), (byBarcode[0].GetProperty("billKey").GetString(), byBarcode[0].GetProperty("billEntryId").GetInt64()));
            Assert.Equal(barcode, byBarcode[0].GetProperty("barcodeInfos")[0].GetProperty("barcode").GetString());
            var byNumber = await Get(app, $"{kind}ScanCode?scanCode={billNo}");
            // Scanning the bill number returns the same row with barcodeInfos null.
            Assert.Equal(JsonValueKind.Null, byNumber[0].GetProperty("barcodeInfos").ValueKind);
            // Unknown text comes back as the scanned text, a space, and the kind-specific message.
            Assert.Equal("XX " + error, await GetFail(app, $"{kind}ScanCode?scanCode=XX"));
        }
        // The first-article scan of MI001 returns two rows, matching the two operation rows of
        // order 31.
        Assert.Equal(2, (await Get(app, "firstArticleScanCode?scanCode=MI001")).GetArrayLength());
        // The product scan also accepts an order number and answers with bill key PrdMi.
        Assert.Equal("PrdMi", (await Get(app, "productScanCode?scanCode=MI001"))[0].GetProperty("billKey").GetString());
        // DONE1 is Qualified rather than WillBeChecked, so each of these three kinds rejects it
        // with the same message.
        foreach (var kind in new[] { "product", "receive", "shipment" })
            Assert.Equal("条码：DONE1 非待检状态", await GetFail(app, $"{kind}ScanCode?scanCode=DONE1"));
        // OUT2's source bill 300 was never seeded, but its last executed bill and row point at
        // notice 73, row 731. The shipment scan resolves to 731.
        app.Rep<BdBarcode>().Insert(new BdBarcode { Id = 58, Barcode = "OUT2", MaterialId = 11, Qty = 1, SrcBillKey = "StkOutNotice", SrcBillId = 300, SrcBillEntryId = 3001, LastExecBillId = 73, LastExecBillEntryId = 731 });
        Assert.Equal(731, (await Get(app, "shipmentScanCode?scanCode=OUT2"))[0].GetProperty("billEntryId").GetInt64());
    }

    [Fact]
    public async Task InventoryScan_Keeps_Stock_At_The_Barcodes_Position()
    {
        using var app = Seed();
        // INV1 is in warehouse 1, area 2, batch B1, and only stock row 81 has that position.
        var stock = await Get(app, "inventoryScanCode?scanCode=INV1");
        Assert.Equal(81, stock.EnumerateArray().Single().GetProperty("invId").GetInt64());
        Assert.Equal("XX 找不到条码", await GetFail(app, "inventoryScanCode?scanCode=XX"));
        // INV2 differs from INV1 only by batch, B9 instead of B1, and the scan refuses it with a
        // message different from the one for the unknown text XX.
        app.Rep<BdBarcode>().Insert(new BdBarcode { Id = 59, Barcode = "INV2", MaterialId = 11, Qty = 1, BatchNo = "B9", WarehouseId = 1, WhAreaId = 2 });
        Assert.Equal("INV2 不是条码", await GetFail(app, "inventoryScanCode?scanCode=INV2"));
    }

    /// <summary>
    /// Builds a submit body with quantities of one, one barcode row, and one result for template
    /// 44, row 440, with defect reason 61 and process 62. It then merges in the bill-specific
    /// properties.
    /// </summary>
    private static object Submit(object bill, long barcodeId, QmInspectResult result, QmInspectHandle handle)
    {
        // A qualified result carries zero unqualified units; any other result sends one.
        var unqualified = result == QmInspectResult.Qualified ? 0 : 1;
        var body = JsonSerializer.SerializeToNode(new
        {
            totalInspectQty = 1, totalSamplingQty = 1, totalUnqualifiedQty = unqualified, inspectEmpId = 1, inspectResult = (int)result, inspectHandle = (int)handle,
            imagePaths = new[] { "upload/a.png" }, reworkOperId = 21,
            barcodes = new[] { new { barcodeId, inspectQty = 1, unqualifiedQty = unqualified } },
            inspectEntryResults = new[] { new { inspectItemId = 44, inspectItemEntryId = 440, inspectData1 = "NG", defectProcesses = new[] { new { defectReasonId = 61, defectProcessId = 62 } } } },
        })!.AsObject();
        // Copies each property of the anonymous bill object onto the body, overwriting any key
        // with the same name. DeepClone is needed because a JsonNode can belong to only one
        // parent.
        foreach (var (name, value) in JsonSerializer.SerializeToNode(bill)!.AsObject().ToList()) body[name] = value?.DeepClone();
        return body;
    }

    [Fact]
    public async Task Each_Submit_Approves_Its_Slip_And_Sets_Barcode_Status()
    {
        using var app = Seed();
        // Each case pairs a bill reference, a pending barcode, a result and a handling with the
        // barcode status expected afterwards and the source key expected on the slip. The
        // inventory slip has no source key.
        var cases = new (string kind, object bill, long barcodeId, QmInspectResult result, QmInspectHandle handle, BdBarcodeStatus status, string? key)[]
        {
            ("inProcess", new { billId = 31, billEntryId = 32 }, 51, QmInspectResult.Unqualified, QmInspectHandle.Rework, BdBarcodeStatus.Unqualified, "PrdMi"),
            ("inventory", new { invId = 81 }, 53, QmInspectResult.Unqualified, QmInspectHandle.Scrap, BdBarcodeStatus.Scrap, null),
            ("product", new { billKey = "StkInNotice", billId = 72, billEntryId = 721 }, 56, QmInspectResult.Unqualified, QmInspectHandle.Concession, BdBarcodeStatus.Unqualified, "StkInNotice"),
            ("receive", new { billId = 71, billEntryId = 711 }, 54, QmInspectResult.Unqualified, QmInspectHandle.ReturnSupplier, BdBarcodeStatus.Unqualified, "StkReceive"),
            ("shipment", new { billId = 73, billEntryId = 731 }, 55, QmInspectResult.Qualified, QmInspectHandle.Accept, BdBarcodeStatus.Qualified, "StkOutNotice"),
        };
        foreach (var (kind, bill, barcodeId, result, handle, status, key) in cases)
        {
            await app.PostAsync<string>($"{Api}{kind}Submit", Submit(bill, barcodeId, result, handle));
            // The slip id is read from the barcode row that the submit wrote for this barcode.
            var inspectId = app.Rep<QmInspectBarcodeEntry>().GetFirst(u => u.BarcodeId == barcodeId).Id;
            var inspect = app.Rep<QmInspect>().GetFirst(u => u.Id == inspectId);
            // After the submit the slip is already Approved, keeps its source key, and stores the
            // first image path as Picture1.
            Assert.Equal((DocumentStatus.Approved, key, "upload/a.png"), (inspect.DocumentStatus, inspect.SrcBillKey, inspect.Picture1));
            Assert.Equal(status, app.Rep<BdBarcode>().GetFirst(u => u.Id == barcodeId).Status);
            // The single defect process in the body becomes exactly one process row on each slip.
            Assert.Equal(1, app.Rep<QmInspectDefectProcessEntry>().Count(u => u.Id == inspectId));
        }
        // The receive bill's inspected quantity equals the one unit submitted against it.
        Assert.Equal(1, app.Rep<StkReceive>().GetFirst(u => u.Id == 71).InspectQty);
    }

    [Fact]
    public async Task Submit_Keeps_Nothing_When_The_Audit_Fails()
    {
        using var app = Seed();
        // Barcode 999 was never seeded, so the request fails. Afterwards neither a slip header nor
        // an entry row is left.
        var response = await app.CreateClient().PostAsJsonAsync(Api + "receiveSubmit", Submit(new { billId = 71, billEntryId = 711 }, 999, QmInspectResult.Qualified, QmInspectHandle.Accept));
        Assert.False(response.IsSuccessStatusCode);
        Assert.False(app.Rep<QmInspect>().IsAny(u => u.Id > 0));
        Assert.False(app.Rep<QmInspectEntry>().IsAny(u => u.Id > 0));
    }
}
