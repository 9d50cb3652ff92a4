/*
 * Tests the quality inspection desk end to end through HTTP: a seeded approved order is scanned by
 * barcode, an inspection is submitted, and the stored rows are then read back through the App's
 * repositories. SeedOrder links every record by fixed ids. Submit builds the request body with
 * those same ids. Each test then checks what the submit and the follow-up audit actions change on
 * the order, its operation row, the barcode and the inspection.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Lanvirex.Core.Entity;
using Lanvirex.Core.Enum;

namespace Lanvirex.Tests;

public class JobTests
{
    /// <summary>An approved order with one operation row, a material, a template and a barcode.</summary>
    private static (PrdMi mi, PrdMiEntry entry, QmInspectItem item, BdBarcode barcode) SeedOrder(App app, QmInspectBusinessType businessType)
    {
        // Barcode 51 and the order both point at material 11, so these ids must stay in step with
        // the records below.
        var material = new BdMaterial { Id = 11, Number = "M1", Name = "物料1" };
        app.Rep<BdMaterial>().Insert(material);
        app.Rep<EngOper>().Insert(new EngOper { Id = 21, Number = "OP1", Name = "装配" });
        // Qty 10 is the order size. The tests later expect InspectQty to become 2, which is the
        // barcode quantity, not this value.
        var mi = new PrdMi { Id = 31, BillNo = "MI001", DocumentStatus = DocumentStatus.Approved, MaterialId = 11, Qty = 10 };
        app.Rep<PrdMi>().Insert(mi);
        var entry = new PrdMiEntry { EntryId = 32, Id = 31, Seq = 1, OperId = 21, OperNo = 10 };
        app.Rep<PrdMiEntry>().Insert(entry);
        // The item is bound to operation 21, the same operation as entry 32, which is how the desk
        // can match it to the scanned row. The business type decides which desk flow (first
        // article or in-process) picks it up.
        var item = new QmInspectItem { Id = 41, Number = "I1", Name = "外观", BusinessType = businessType, BindType = QmInspectBindType.Oper, OperId = 21 };
        app.Rep<QmInspectItem>().Insert(item);
        app.Rep<QmInspectItemEntry>().Insert(new QmInspectItemEntry { EntryId = 42, Id = 41, Seq = 1, InspectChildItem = "划痕" });
        // SrcBillKey, SrcBillId and SrcBillEntryId tie this barcode to order 31, entry 32, which
        // is why scanning BC001 returns billEntryId 32.
        var barcode = new BdBarcode { Id = 51, Barcode = "BC001", MaterialId = 11, Qty = 2, SrcBillKey = "PrdMi", SrcBillId = 31, SrcBillEntryId = 32 };
        app.Rep<BdBarcode>().Insert(barcode);
        return (mi, entry, item, barcode);
    }

    /// <summary>
    /// The unqualified argument feeds both the header total and the single barcode row, so they
    /// always agree. defectReasonId is typed long? so it serializes as an explicit null that the
    /// repair test can rewrite.
    /// </summary>
    private static object Submit(long billId, long billEntryId, QmInspectResult result, QmInspectHandle handle, decimal unqualified) => new
    {
        billId, billEntryId, totalInspectQty = 2, totalSamplingQty = 2, totalUnqualifiedQty = unqualified, inspectEmpId = 1,
        inspectResult = (int)result, inspectHandle = (int)handle, imagePaths = Array.Empty<string>(), reworkOperId = 21,
        barcodes = new[] { new { barcodeId = 51, inspectQty = 2, unqualifiedQty = unqualified, defectReasonId = (long?)null } },
        inspectEntryResults = new[] { new { inspectItemId = 41, inspectItemEntryId = 42, inspectData1 = "OK" } },
    };

    [Fact]
    public async Task Desk_FirstArticle_Scan_And_Submit_Approves_Inspection()
    {
        using var app = new App();
        SeedOrder(app, QmInspectBusinessType.FirstArticle);
        // The scan response is an array of rows, each carrying a barcodeInfos list.
        var scan = await app.CreateClient().GetFromJsonAsync<JsonElement>("/api/qmInspectDesk/firstArticleScanCode?scanCode=BC001");
        Assert.Equal(32, scan[0].GetProperty("billEntryId").GetInt64());
        Assert.Equal("BC001", scan[0].GetProperty("barcodeInfos")[0].GetProperty("barcode").GetString());

        await app.PostAsync<string>("/api/qmInspectDesk/firstArticleSubmit", Submit(31, 32, QmInspectResult.Qualified, QmInspectHandle.Accept, 0));
        var inspect = app.Rep<QmInspect>().GetFirst(u => u.SrcBillId == 31);
        Assert.Equal(DocumentStatus.Approved, inspect.DocumentStatus);
        Assert.Equal(QmInspectResult.Qualified, app.Rep<PrdMiEntry>().GetFirst(u => u.EntryId == 32).FirstInspectResult);
        Assert.Equal(BdBarcodeStatus.Qualified, app.Rep<BdBarcode>().GetFirst(u => u.Id == 51).Status);
        // The expected 2 comes from totalInspectQty and the barcode's inspectQty in Submit, not
        // from the order's Qty of 10.
        Assert.Equal(2, app.Rep<PrdMi>().GetFirst(u => u.Id == 31).InspectQty);

        // unAudit takes a list of ids and returns one result per id, each with an isSuccess flag.
        // It is expected to clear FirstInspectResult and return the barcode to WillBeChecked.
        var results = await app.PostAsync<JsonElement>("/api/qmInspect/unAudit", new { ids = new[] { inspect.Id } });
        Assert.True(results[0].GetProperty("isSuccess").GetBoolean());
        Assert.Null(app.Rep<PrdMiEntry>().GetFirst(u => u.EntryId == 32).FirstInspectResult);
        Assert.Equal(BdBarcodeStatus.WillBeChecked, app.Rep<BdBarcode>().GetFirst(u => u.Id == 51).Status);
    }

    [Fact]
    public async Task Desk_Submit_Rejects_Qualified_With_Unqualified_Qty_And_Keeps_Nothing()
    {
        using var app = new App();
        SeedOrder(app, QmInspectBusinessType.FirstArticle);
        // The raw client is used here because a failure is expected, and FailAsync reads the error
        // text from the response.
        var response = await app.CreateClient().PostAsJsonAsync("/api/qmInspectDesk/firstArticleSubmit", Submit(31, 32, QmInspectResult.Qualified, QmInspectHandle.Accept, 1));
        Assert.Contains("不合格数需要为0", await app.FailAsync(response));
        // Checks that the rejected submit wrote no inspection header at all.
        Assert.False(app.Rep<QmInspect>().IsAny(u => u.Id > 0));
    }

    [Fact]
    public async Task Repair_Bill_Audit_Sets_Barcode_And_Inspection_Row()
    {
        using var app = new App();
        // With this setting on, the in-process scan reports isEnableBarcodeRepairDesk as true.
        app.Settings["SysConfig:qm_enable_barcode_repair_desk"] = "true";
        SeedOrder(app, QmInspectBusinessType.InProcess);
        var scan = await app.CreateClient().GetFromJsonAsync<JsonElement>("/api/qmInspectDesk/inProcessScanCode?scanCode=BC001");
        Assert.True(scan[0].GetProperty("isEnableBarcodeRepairDesk").GetBoolean());
        var submit = Submit(31, 32, QmInspectResult.Unqualified, QmInspectHandle.WorkStation, 1);
        // The anonymous type fixes defectReasonId to null, so the JSON text is patched to 61. This
        // relies on the serializer's compact output matching the searched text exactly.
        var json = JsonSerializer.Serialize(submit).Replace("\"defectReasonId\":null", "\"defectReasonId\":61");
        var response = await app.CreateClient().PostAsync("/api/qmInspectDesk/inProcessSubmit", new StringContent(json, System.Text.Encoding.UTF8, "application/json"));
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        var inspect = app.Rep<QmInspect>().GetFirst(u => u.SrcBillId == 31);
        Assert.Equal(BdBarcodeStatus.RepairStation, app.Rep<BdBarcode>().GetFirst(u => u.Id == 51).Status);

        // The repair bill reuses the inspection's id together with item 41 and entry 42 from
        // SeedOrder.
        var repairId = await app.PostAsync<long>("/api/qmBarcodeRepair/add", new
        {
            barcodeId = 51, inspectId = inspect.Id, miId = 31, applyQty = 2, unqualifiedQty = 1, repairResult = (int)QmBarcodeRepairResult.Rework,
            inspectChildItem = "划痕", defectReasonId = 61, defectProcessId = 71, inspectItemId = 41, inspectItemEntryId = 42, reworkOperId = 21,
        });
        var results = await app.PostAsync<JsonElement>("/api/qmBarcodeRepair/audit", new { ids = new[] { repairId } });
        Assert.True(results[0].GetProperty("isSuccess").GetBoolean(), results.ToString());
        Assert.Equal(BdBarcodeStatus.Rework, app.Rep<BdBarcode>().GetFirst(u => u.Id == 51).Status);
        // This lookup matches the barcode entry by Id, which holds the inspection header id.
        Assert.Equal(QmBarcodeRepairResult.Rework, app.Rep<QmInspectBarcodeEntry>().GetFirst(u => u.Id == inspect.Id).RepairResult);
    }
}
