/*
 * Tests the barcode repair bill API against one seeded order whose first barcode was sent to the
 * repair station by an approved in-process inspection. Bill builds a request as a dictionary, so a
 * test can null out any single field. Run posts one id to an action and returns that id's
 * isSuccess flag. Status and RowResult read back the barcode status and the repair result on
 * inspection barcode entry 82, which audit sets and unAudit clears.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Lanvirex.Core.Entity;
using Lanvirex.Core.Enum;

namespace Lanvirex.Tests;

public class RepairTests
{
    private const string Api = "/api/qmBarcodeRepair/";

    /// <summary>An order made 4 from two barcodes of 2, the first sent to the repair station by an approved process slip.</summary>
    private static App Seed()
    {
        var app = new App();
        // MadeQty 4 matches the two barcodes of 2 below. The scrap test expects it to fall to 2 on
        // audit and return to 4 on unAudit.
        app.Rep<PrdMi>().Insert(new PrdMi { Id = 31, BillNo = "MI001", DocumentStatus = DocumentStatus.Approved, MaterialId = 11, Qty = 10, MadeQty = 4 });
        app.Rep<BdBarcode>().Insert(new BdBarcode { Id = 51, Barcode = "BC001", Qty = 2, Status = BdBarcodeStatus.RepairStation, SrcBillKey = "PrdMi", SrcBillId = 31 });
        app.Rep<BdBarcode>().Insert(new BdBarcode { Id = 52, Barcode = "BC002", Qty = 2, Status = BdBarcodeStatus.Qualified, SrcBillKey = "PrdMi", SrcBillId = 31 });
        // The inspection is approved and names barcode 51 in entry 82, the row whose RepairResult
        // the tests read.
        app.Rep<QmInspect>().Insert(new QmInspect { Id = 81, BillNo = "QI001", BusinessType = QmInspectBusinessType.InProcess, DocumentStatus = DocumentStatus.Approved, SrcBillKey = "PrdMi", SrcBillId = 31, InspectQty = 2, UnqualifiedQty = 1 });
        app.Rep<QmInspectBarcodeEntry>().Insert(new QmInspectBarcodeEntry { EntryId = 82, Id = 81, BarcodeId = 51, InspectQty = 2, UnqualifiedQty = 1 });
        return app;
    }

    /// <summary>
    /// Every key is set, so a test that clears one key with null isolates the single validation
    /// rule that key covers.
    /// </summary>
    private static Dictionary<string, object?> Bill(QmBarcodeRepairResult result, decimal unqualifiedQty) => new()
    {
        ["barcodeId"] = 51, ["barcodeBarcode"] = "BC001", ["inspectId"] = 81, ["inspectBillNo"] = "QI001", ["miId"] = 31, ["miBillNo"] = "MI001",
        ["applyQty"] = 2, ["unqualifiedQty"] = unqualifiedQty, ["repairResult"] = (int)result, ["inspectChildItem"] = "划痕",
        ["defectReasonId"] = 61, ["defectProcessId"] = 62, ["inspectItemId"] = 41, ["inspectItemEntryId"] = 42, ["reworkOperId"] = 21,
    };

    /// <summary>
    /// Only the first result is read, which fits because exactly one id is posted.
    /// </summary>
    private static async Task<bool> Run(App app, string action, long id)
        => (await app.PostAsync<JsonElement>(Api + action, new { ids = new[] { id } }))[0].GetProperty("isSuccess").GetBoolean();

    private static BdBarcodeStatus Status(App app) => app.Rep<BdBarcode>().GetFirst(u => u.Id == 51).Status;

    private static QmBarcodeRepairResult? RowResult(App app) => app.Rep<QmInspectBarcodeEntry>().GetFirst(u => u.EntryId == 82).RepairResult;

    [Fact]
    public async Task Scrap_Audit_Then_UnAudit_Round_Trip()
    {
        using var app = Seed();
        // add returns the new bill's id, which the get, audit and unAudit calls then use.
        var id = await app.PostAsync<long>(Api + "add", Bill(QmBarcodeRepairResult.Scrap, 1));
        var bill = await app.CreateClient().GetFromJsonAsync<JsonElement>($"{Api}get?id={id}");
        Assert.Equal("BC001", bill.GetProperty("barcode").GetProperty("barcode").GetString());

        Assert.True(await Run(app, "audit", id));
        Assert.Equal(BdBarcodeStatus.Used, Status(app));
        Assert.Equal(QmBarcodeRepairResult.Scrap, RowResult(app));
        // Scrapping barcode 51 takes its quantity of 2 off MadeQty, so 4 becomes 2.
        Assert.Equal(2, app.Rep<PrdMi>().GetFirst(u => u.Id == 31).MadeQty);

        Assert.True(await Run(app, "unAudit", id));
        Assert.Equal(BdBarcodeStatus.RepairStation, Status(app));
        Assert.Null(RowResult(app));
        var mi = app.Rep<PrdMi>().GetFirst(u => u.Id == 31);
        // After unAudit the test expects MadeQty back at 4 and InspectQty at 2.
        Assert.Equal((4m, 2m), (mi.MadeQty, mi.InspectQty));
    }

    [Fact]
    public async Task Save_Rejects_Each_Missing_Repair_Detail()
    {
        using var app = Seed();
        // The first two cases pair each result with a wrong unqualified quantity. In the rest the
        // quantity is valid and one required field is cleared. The last case uses Rework because
        // only that result requires reworkOperId.
        var cases = new (QmBarcodeRepairResult result, decimal qty, string? cleared, string message)[]
        {
            (QmBarcodeRepairResult.Concession, 1, null, "维修结果为合格或让步接收时，不合格数需要为0"),
            (QmBarcodeRepairResult.Scrap, 0, null, "维修结果为返修或报废时，不合格数需要大于0"),
            (QmBarcodeRepairResult.Scrap, 1, "inspectChildItem", "维修项目不能为空"),
            (QmBarcodeRepairResult.Scrap, 1, "defectReasonId", "维修不良原因不能为空"),
            (QmBarcodeRepairResult.Scrap, 1, "defectProcessId", "维修方法不能为空"),
            (QmBarcodeRepairResult.Scrap, 1, "inspectItemId", "维修项目Id不能为空"),
            (QmBarcodeRepairResult.Scrap, 1, "inspectItemEntryId", "维修项目明细Id不能为空"),
            (QmBarcodeRepairResult.Rework, 1, "reworkOperId", "维修结果为返修时，返修工序不能为空"),
        };
        foreach (var (result, qty, cleared, message) in cases)
        {
            var bill = Bill(result, qty);
            // Setting the key to null keeps it in the JSON as null rather than removing it.
            if (cleared != null) bill[cleared] = null;
            Assert.Contains(message, await app.FailAsync(await app.CreateClient().PostAsJsonAsync(Api + "add", bill)));
        }
        // None of the eight rejected saves may leave a bill behind.
        Assert.False(app.Rep<QmBarcodeRepair>().IsAny(u => u.Id > 0));
    }

    [Fact]
    public async Task Updated_Result_Sets_Its_Barcode_Status_On_Audit()
    {
        using var app = Seed();
        var id = await app.PostAsync<long>(Api + "add", Bill(QmBarcodeRepairResult.Rework, 1));
        // Each pair is a repair result and the barcode status the audit is expected to set for it.
        var cases = new[] { (QmBarcodeRepairResult.Qualified, BdBarcodeStatus.QualityInspect), (QmBarcodeRepairResult.Concession, BdBarcodeStatus.QualityInspect), (QmBarcodeRepairResult.Rework, BdBarcodeStatus.Rework) };
        foreach (var (result, status) in cases)
        {
            // Qualified and Concession need an unqualified quantity of 0, while Rework needs more
            // than 0, matching the save rules checked above.
            var bill = Bill(result, result == QmBarcodeRepairResult.Rework ? 1 : 0);
            bill["id"] = id;
            await app.PostAsync<string>(Api + "update", bill);
            Assert.True(await Run(app, "audit", id));
            Assert.Equal((status, (QmBarcodeRepairResult?)result), (Status(app), RowResult(app)));
            // Each pass unaudits, so the next update and audit start from an unaudited bill.
            Assert.True(await Run(app, "unAudit", id));
        }
        // Unlike the scrap case, none of these results is expected to change MadeQty.
        Assert.Equal(4, app.Rep<PrdMi>().GetFirst(u => u.Id == 31).MadeQty);
    }

    [Fact]
    public async Task List_Searches_By_Barcode_With_Default_Fields()
    {
        using var app = Seed();
        await app.PostAsync<long>(Api + "add", Bill(QmBarcodeRepairResult.Scrap, 1));
        var config = await app.CreateClient().GetFromJsonAsync<JsonElement>(Api + "customQueryConfig");
        Assert.Equal("BarcodeBarcode", config.GetProperty("searchColumns")[0].GetProperty("fieldName").GetString());
        // The value BC0 is only part of BC001, yet the page is expected to return the one saved
        // bill.
        var page = await app.PostAsync<JsonElement>(Api + "customQueryPage", new { page = 1, pageSize = 10, conditions = new[] { new { fieldName = "BarcodeBarcode", op = 1, value = "BC0" } } });
        Assert.Equal(1, page.GetProperty("total").GetInt32());
        // This page names its item fields in PascalCase, as InspectBillNo, not the camelCase used
        // by the other responses.
        Assert.Equal("QI001", page.GetProperty("items")[0].GetProperty("InspectBillNo").GetString());
    }
}
