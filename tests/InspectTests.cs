/*
 * Tests the inspection-slip API: creating, reading and updating slips with nested rows, validation
 * when a slip is saved, audit and unaudit with their effects on barcodes, the production order and
 * stock bills, and the list restricted by warehouse. Seed builds a fresh App for each test. It
 * holds approved order 31 with one operation row and a made quantity of 4, barcodes 51 and 52 of
 * two units each on that row, and three approved stock bills. An optional flag turns on the
 * repair-desk setting. Slip builds a request body, Run posts one id to a batch action and returns
 * its result, and Status reads a barcode's status.
 */
using System.Net.Http.Json;
using Admin.NET.Core;
using System.Text.Json;
using Lanvirex.Core.Entity;
using Lanvirex.Core.Enum;

namespace Lanvirex.Tests;

public class InspectTests
{
    /// <summary>
    /// Route prefix for the slip actions; action names are appended directly.
    /// </summary>
    private const string Api = "/api/qmInspect/";

    /// <summary>An approved order with one operation row, made 4, two barcodes of 2 and the three stock bills.</summary>
    private static App Seed(bool repairDesk = false)
    {
        var app = new App();
        // Only when asked does this switch on the repair-desk setting; every other test leaves it
        // unset.
        if (repairDesk) app.Settings["SysConfig:qm_enable_barcode_repair_desk"] = "true";
        // MadeQty 4 is the baseline that a scrap audit lowers and unaudit restores.
        app.Rep<PrdMi>().Insert(new PrdMi { Id = 31, BillNo = "MI001", DocumentStatus = DocumentStatus.Approved, MaterialId = 11, Qty = 10, MadeQty = 4 });
        app.Rep<PrdMiEntry>().Insert(new PrdMiEntry { EntryId = 32, Id = 31, Seq = 1, OperId = 21, OperNo = 10 });
        foreach (var (id, text) in new[] { (51L, "BC001"), (52L, "BC002") })
            app.Rep<BdBarcode>().Insert(new BdBarcode { Id = id, Barcode = text, MaterialId = 11, Qty = 2, SrcBillKey = "PrdMi", SrcBillId = 31, SrcBillEntryId = 32 });
        app.Rep<StkReceive>().Insert(new StkReceive { Id = 71, BillNo = "RC001", DocumentStatus = DocumentStatus.Approved });
        app.Rep<StkInNotice>().Insert(new StkInNotice { Id = 72, BillNo = "IN001", DocumentStatus = DocumentStatus.Approved });
        app.Rep<StkOutNotice>().Insert(new StkOutNotice { Id = 73, BillNo = "OUT001", DocumentStatus = DocumentStatus.Approved });
        return app;
    }

    /// <summary>A slip on the order row with one unqualified unit on each given barcode.</summary>
    private static object Slip(QmInspectBusinessType type, QmInspectResult result, QmInspectHandle handle, params long[] barcodeIds) => new
    {
        businessType = (int)type, srcBillKey = "PrdMi", srcBillId = 31, srcBillEntryId = 32, inspectQty = 2 * barcodeIds.Length,
        inspectResult = (int)result, inspectHandle = (int)handle, reworkOperId = 21,
        barcodeEntries = barcodeIds.Select(u => new { barcodeId = u, inspectQty = 2, unqualifiedQty = result == QmInspectResult.Qualified ? 0 : 1, defectReasonId = 61 }),
    };

    /// <summary>
    /// Batch actions take a list of ids and answer with one result per id. This helper sends a
    /// single id and returns its result, which carries isSuccess and message.
    /// </summary>
    private static async Task<JsonElement> Run(App app, string action, long id)
    {
        var results = await app.PostAsync<JsonElement>(Api + action, new { ids = new[] { id } });
        return results[0];
    }

    private static BdBarcodeStatus Status(App app, long id) => app.Rep<BdBarcode>().GetFirst(u => u.Id == id).Status;

    [Fact]
    public async Task Add_Get_Update_Slip_With_Nested_Rows_And_Derived_Totals()
    {
        using var app = Seed();
        // The posted unqualifiedQty of 9 is not kept. The stored value comes from the barcode
        // rows, 1 plus 1 gives 2, and the qualified quantity is 4 minus 2, which is 2.
        var id = await app.PostAsync<long>(Api + "add", new
        {
            businessType = 1, srcBillKey = "PrdMi", srcBillId = 31, srcBillEntryId = 32, inspectQty = 4, inspectResult = 1, inspectHandle = 2, unqualifiedQty = 9,
            entries = new[] { new { inspectChildItem = "划痕", defectEntries = new[] { new { defectReasonId = 61, defectProcessEntries = new[] { new { defectProcessId = 62 } } } } } },
            barcodeEntries = new[] { new { barcodeId = 51, inspectQty = 2, unqualifiedQty = 1 }, new { barcodeId = 52, inspectQty = 2, unqualifiedQty = 1 } },
        });
        var slip = await app.CreateClient().GetFromJsonAsync<JsonElement>($"{Api}get?id={id}");
        Assert.Equal(2, slip.GetProperty("unqualifiedQty").GetDecimal());
        Assert.Equal(2, slip.GetProperty("qualifiedQty").GetDecimal());
        // Entries, their defect rows and the process rows all come back through get.
        Assert.Equal(62, slip.GetProperty("entries")[0].GetProperty("defectEntries")[0].GetProperty("defectProcessEntries")[0].GetProperty("defectProcessId").GetInt64());
        // Barcode rows come back with the barcode record embedded, in the order they were sent.
        Assert.Equal("BC002", slip.GetProperty("barcodeEntries")[1].GetProperty("barcode").GetProperty("barcode").GetString());

        // Replaces only the first "unqualifiedQty":1 in the fetched JSON with 0. The header holds
        // 2, so the first match is a barcode row, which leaves one unqualified unit and a
        // qualified quantity of 4 minus 1, which is 3.
        var json = new System.Text.RegularExpressions.Regex("\"unqualifiedQty\":1").Replace(slip.GetRawText(), "\"unqualifiedQty\":0", 1);
        // The whole fetched slip, nested rows included, is posted back as the update body.
        var response = await app.CreateClient().PostAsync(Api + "update", new StringContent(json, System.Text.Encoding.UTF8, "application/json"));
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        Assert.Equal(3, app.Rep<QmInspect>().GetFirst(u => u.Id == id).QualifiedQty);
        // After the update there is still exactly one defect process row.
        Assert.Single(app.Rep<QmInspectDefectProcessEntry>().GetList());
    }

    [Fact]
    public async Task Save_Rejects_Each_Invalid_Pairing()
    {
        using var app = Seed();
        // Each body breaks one pairing rule: qualified with an unqualified unit, qualified without
        // Accept, unqualified with none, unqualified with Accept, handling 6 without the repair
        // desk, and rework without a rework operation.
        var cases = new (object slip, string message)[]
        {
            (new { inspectQty = 2, inspectResult = 0, inspectHandle = 0, barcodeEntries = new[] { new { barcodeId = 51, unqualifiedQty = 1 } } }, "检验结果为合格时，不合格数需要为0"),
            (new { inspectQty = 2, inspectResult = 0, inspectHandle = 2 }, "检验结果为合格时，检验处理方法需要为接收"),
            (new { inspectQty = 2, inspectResult = 1, inspectHandle = 2 }, "检验结果为不合格时，不合格数需要大于0"),
            (new { inspectQty = 2, inspectResult = 1, inspectHandle = 0, unqualifiedQty = 1 }, "检验结果为不合格时，检验处理方法不能为接收"),
            (new { inspectQty = 2, inspectResult = 1, inspectHandle = 6, unqualifiedQty = 1 }, "没有启用条码维修工站"),
            (new { inspectQty = 2, inspectResult = 1, inspectHandle = 3, unqualifiedQty = 1 }, "检验处理方法为返修时，返修工序不能为空"),
        };
        foreach (var (slip, message) in cases)
            Assert.Contains(message, await app.FailAsync(await app.CreateClient().PostAsJsonAsync(Api + "add", slip)));
        // None of the rejected bodies left a slip behind.
        Assert.False(app.Rep<QmInspect>().IsAny(u => u.Id > 0));
    }

    [Fact]
    public async Task Repair_Desk_Setting_Requires_Defect_Reason_And_WorkStation_For_Process_Slips()
    {
        using var app = Seed(repairDesk: true);
        // With the repair desk on, a patrol slip with an unqualified barcode and no defect reason
        // is rejected, and the message names barcode BC002.
        var noReason = new { businessType = 2, srcBillKey = "PrdMi", srcBillId = 31, inspectQty = 2, inspectResult = 1, inspectHandle = 6, barcodeEntries = new[] { new { barcodeId = 52, unqualifiedQty = 1 } } };
        Assert.Contains("条码: BC002 不合格数大于0，不良描述不能为空", await app.FailAsync(await app.CreateClient().PostAsJsonAsync(Api + "add", noReason)));
        // A patrol slip that chooses Scrap is refused with a message asking for the repair-station
        // handling instead.
        Assert.Contains("需要为进入维修工站", await app.FailAsync(await app.CreateClient().PostAsJsonAsync(Api + "add", Slip(QmInspectBusinessType.PrdMiPatrol, QmInspectResult.Unqualified, QmInspectHandle.Scrap, 52))));

        // A first-article slip is outside the desk: scrap is allowed there.
        await app.PostAsync<long>(Api + "add", Slip(QmInspectBusinessType.FirstArticle, QmInspectResult.Unqualified, QmInspectHandle.Scrap, 52));
        // An in-process slip with WorkStation handling audits successfully and moves barcode 52 to
        // RepairStation.
        var id = await app.PostAsync<long>(Api + "add", Slip(QmInspectBusinessType.InProcess, QmInspectResult.Unqualified, QmInspectHandle.WorkStation, 52));
        Assert.True((await Run(app, "audit", id)).GetProperty("isSuccess").GetBoolean());
        Assert.Equal(BdBarcodeStatus.RepairStation, Status(app, 52));
    }

    [Fact]
    public async Task Audit_Scrap_Then_UnAudit_Restores_Barcodes_MadeQty_And_Order()
    {
        using var app = Seed();
        // Scrapping barcode 51 lowers the order's MadeQty from 4 to 2, the two units of that
        // barcode. The order also records inspect quantity 2 and the Unqualified result.
        var id = await app.PostAsync<long>(Api + "add", Slip(QmInspectBusinessType.InProcess, QmInspectResult.Unqualified, QmInspectHandle.Scrap, 51));
        Assert.True((await Run(app, "audit", id)).GetProperty("isSuccess").GetBoolean());
        Assert.Equal(BdBarcodeStatus.Scrap, Status(app, 51));
        var mi = app.Rep<PrdMi>().GetFirst(u => u.Id == 31);
        Assert.Equal((2m, 2m, (QmInspectResult?)QmInspectResult.Unqualified), (mi.MadeQty, mi.InspectQty, mi.InspectResult));

        // Unaudit returns the barcode to WillBeChecked, MadeQty to 4 and the order's inspect
        // fields to 0 and null, and puts the slip back to DRAFT.
        Assert.True((await Run(app, "unAudit", id)).GetProperty("isSuccess").GetBoolean());
        Assert.Equal(BdBarcodeStatus.WillBeChecked, Status(app, 51));
        mi = app.Rep<PrdMi>().GetFirst(u => u.Id == 31);
        Assert.Equal((4m, 0m, (QmInspectResult?)null), (mi.MadeQty, mi.InspectQty, mi.InspectResult));
        Assert.Equal(DocumentStatus.DRAFT, app.Rep<QmInspect>().GetFirst(u => u.Id == id).DocumentStatus);
    }

    [Fact]
    public async Task Audit_Maps_Each_Handle_To_Barcode_Status()
    {
        using var app = Seed();
        // Use ends in Qualified despite an unqualified result, while Rework, ReturnSupplier and
        // Concession leave the barcode Unqualified.
        var cases = new[]
        {
            (QmInspectResult.Qualified, QmInspectHandle.Accept, BdBarcodeStatus.Qualified), (QmInspectResult.Unqualified, QmInspectHandle.Use, BdBarcodeStatus.Qualified),
            (QmInspectResult.Unqualified, QmInspectHandle.Rework, BdBarcodeStatus.Unqualified), (QmInspectResult.Unqualified, QmInspectHandle.ReturnSupplier, BdBarcodeStatus.Unqualified),
            (QmInspectResult.Unqualified, QmInspectHandle.Concession, BdBarcodeStatus.Unqualified),
        };
        foreach (var (result, handle, status) in cases)
        {
            var id = await app.PostAsync<long>(Api + "add", Slip(QmInspectBusinessType.InProcess, result, handle, 51));
            await Run(app, "audit", id);
            Assert.Equal(status, Status(app, 51));
            // Unauditing between cases frees barcode 51 for the next slip.
            await Run(app, "unAudit", id);
        }
    }

    [Fact]
    public async Task Audit_Checks_Result_And_Quantities_Per_Slip()
    {
        using var app = Seed();
        // Saved without any inspectResult.
        var noResult = await app.PostAsync<long>(Api + "add", new { inspectQty = 2, inspectHandle = 2, unqualifiedQty = 1 });
        var changed = await app.PostAsync<long>(Api + "add", new { inspectQty = 2, inspectResult = 1, inspectHandle = 2, unqualifiedQty = 1 });
        // Sets InspectQty to 5 directly in the database, bypassing save, so it no longer equals
        // qualified 1 plus unqualified 1.
        app.Rep<QmInspect>().Context.Updateable<QmInspect>().SetColumns(u => u.InspectQty == 5).Where(u => u.Id == changed).ExecuteCommand();
        var results = await app.PostAsync<JsonElement>(Api + "audit", new { ids = new[] { noResult, changed } });
        // One result comes back per slip, in the order the ids were sent, each with its own
        // message.
        Assert.Equal("检验单[]检验结果不能为空", results[0].GetProperty("message").GetString());
        Assert.Equal("检验单[]检验数量不等于合格数与不合格数之和", results[1].GetProperty("message").GetString());
        // Neither slip was approved.
        Assert.False(app.Rep<QmInspect>().IsAny(u => u.DocumentStatus == DocumentStatus.Approved));
    }

    [Fact]
    public async Task First_Article_Result_Follows_The_Latest_Approved_Slip()
    {
        using var app = Seed();
        var first = await app.PostAsync<long>(Api + "add", Slip(QmInspectBusinessType.PrdMiFirst, QmInspectResult.Qualified, QmInspectHandle.Accept, 51));
        await Run(app, "audit", first);
        // The short pause puts the second slip after the first in time.
        await Task.Delay(20);
        var second = await app.PostAsync<long>(Api + "add", Slip(QmInspectBusinessType.FirstArticle, QmInspectResult.Unqualified, QmInspectHandle.Rework, 52));
        await Run(app, "audit", second);
        // Auditing the later first-article slip overwrites row 32's result with Unqualified, and
        // unauditing it brings back the first slip's Qualified.
        Assert.Equal(QmInspectResult.Unqualified, app.Rep<PrdMiEntry>().GetFirst(u => u.EntryId == 32).FirstInspectResult);
        await Run(app, "unAudit", second);
        Assert.Equal(QmInspectResult.Qualified, app.Rep<PrdMiEntry>().GetFirst(u => u.EntryId == 32).FirstInspectResult);
    }

    [Fact]
    public async Task Audit_And_UnAudit_Refresh_Each_Stock_Source()
    {
        using var app = Seed();
        // Each stock source has a reader that reloads the bill, so the assertions see values the
        // server wrote.
        var bills = new (string key, long billId, Func<InspectedBillBase> read)[]
        {
            ("StkReceive", 71, () => app.Rep<StkReceive>().GetFirst(u => u.Id == 71)),
            ("StkInNotice", 72, () => app.Rep<StkInNotice>().GetFirst(u => u.Id == 72)),
            ("StkOutNotice", 73, () => app.Rep<StkOutNotice>().GetFirst(u => u.Id == 73)),
        };
        foreach (var (key, billId, read) in bills)
        {
            // A type-5 slip against the bill with 3 inspected, 1 unqualified, an Unqualified
            // result and handling 4.
            var id = await app.PostAsync<long>(Api + "add", new { businessType = 5, srcBillKey = key, srcBillId = billId, inspectQty = 3, inspectResult = 1, inspectHandle = 4, unqualifiedQty = 1 });
            await Run(app, "audit", id);
            // Audit copies the inspect quantity and result onto the bill, and unaudit resets them
            // to 0 and null.
            Assert.Equal((3m, (QmInspectResult?)QmInspectResult.Unqualified), (read().InspectQty, read().InspectResult));
            await Run(app, "unAudit", id);
            Assert.Equal((0m, (QmInspectResult?)null), (read().InspectQty, read().InspectResult));
        }
    }

    [Fact]
    public async Task List_Limits_Rows_To_The_Users_Warehouses_Unless_Admin()
    {
        using var app = Seed();
        // Slips with no warehouse, warehouse 81 and warehouse 82 get ids 100, 181 and 182.
        foreach (var warehouseId in new long?[] { null, 81, 82 })
            app.Rep<QmInspect>().Insert(new QmInspect { Id = 100 + (warehouseId ?? 0), WarehouseId = warehouseId, InspectQty = 1 });
        // User 5 holds role 92, which is linked to warehouse 81 only.
        app.Rep<SysUserRole>().Insert(new SysUserRole { Id = 91, UserId = 5, RoleId = 92 });
        app.Rep<StkRoleWhArea>().Insert(new StkRoleWhArea { Id = 93, RoleId = 92, WarehouseId = 81 });

        var config = await app.CreateClient("5").GetFromJsonAsync<JsonElement>(Api + "customQueryConfig");
        // The search configuration lists BillNo as its first column.
        Assert.Equal("BillNo", config.GetProperty("searchColumns")[0].GetProperty("fieldName").GetString());
        var page = new { page = 1, pageSize = 20, fieldNames = new[] { "WarehouseId" } };
        var user = await (await app.CreateClient("5").PostAsJsonAsync(Api + "customQueryPage", page)).Content.ReadFromJsonAsync<JsonElement>();
        // User 5 sees two of the three slips: the one in warehouse 81 and the one with no
        // warehouse. The slip in 82 is excluded.
        Assert.Equal(2, user.GetProperty("total").GetInt32());
        // The client built with the extra argument counts all three slips.
        var admin = await (await app.CreateClient("5", "999").PostAsJsonAsync(Api + "customQueryPage", page)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(3, admin.GetProperty("total").GetInt32());
    }
}
