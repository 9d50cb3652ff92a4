/*
 * Drives the barBarcode endpoints end to end: building barcodes (numbered from code rules or taken
 * as given), disusing them, looking them up, counting prints and filtering pages by organisation.
 * Each test starts its own App, sends JSON over HTTP, and then reads the BarBarcode,
 * BarBarcodeMade and SysCodeRuleSerial rows straight from the repositories to check what was
 * stored. Barcode gives a valid default item that tests change key by key, and Build returns the
 * transaction id stamped on every row of one build.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Admin.NET.Core;
using Lanvirex.Core.Entity;
using Lanvirex.Core.Enum;

namespace Lanvirex.Tests;

public class BarcodeTests
{
    /// <summary>
    /// Makes a BarBarcode rule of the constant prefix followed by a four-digit serial padded with
    /// 0, starting at 1 and stepping by 1, so its first two codes are prefix0001 and prefix0002.
    /// The returned value is the rule id.
    /// </summary>
    private static Task<long> AddSerialRule(App app, string number, string prefix) => app.PostAsync<long>("/api/sysCodeRule/add", new
    {
        number, name = number, entityName = "BarBarcode",
        entries = new object[]
        {
            new { seq = 1, elementType = (int)ElementType.Const, constValue = prefix, codeElement = true },
            new { seq = 2, elementType = (int)ElementType.SerialNumber, seed = 1, increment = 1, length = 4, addChar = "0", codeElement = true },
        }
    });

    /// <summary>
    /// The default item is qty 5 of material M1 from source bill 9, entry 32. The made quantity
    /// checked below is kept per source entry, and a barcode value of codeRuleId_ plus a rule id
    /// asks the build to number the item from that rule.
    /// </summary>
    private static Dictionary<string, object?> Barcode(string barcode, decimal qty = 5, string entryId = "32") => new()
    {
        ["barcode"] = barcode, ["qty"] = qty, ["materialNumber"] = "M1", ["funcKey"] = "PrdMiService", ["sourceBillKey"] = "PrdMi", ["sourceBillId"] = "9", ["sourceBillEntryId"] = entryId,
    };

    private static Task<long> Build(App app, params object[] barcodes) => app.PostAsync<long>("/api/barBarcode/build", new { barcodes });

    [Fact]
    public async Task Build_Numbers_From_Rule_Then_Disuse_Once()
    {
        using var app = new App();
        var ruleId = await AddSerialRule(app, "B1", "PO");
        // Two numbered items of qty 5 go on entry 32 and one fixed item of qty 1 goes on entry 33,
        // so the made quantities become 10 and 1.
        var tranId = await Build(app, Barcode("codeRuleId_" + ruleId), Barcode("codeRuleId_" + ruleId), Barcode("FIXED", 1, "33"));
        var rows = app.Rep<BarBarcode>().GetList().OrderBy(u => u.Barcode).ToList();
        Assert.Equal(new[] { "FIXED", "PO0001", "PO0002" }, rows.Select(u => u.Barcode));
        Assert.All(rows, u => Assert.Equal(tranId, u.BuildTranId));
        // The sorted rows are FIXED, PO0001 and PO0002. Only the numbered rows record the rule
        // used, as a JSON list holding one Barcode key with the rule id.
        Assert.Null(rows[0].UsedCodeRule);
        Assert.Equal($"[{{\"Key\":\"Barcode\",\"Value\":{ruleId}}}]", rows[1].UsedCodeRule);
        Assert.Equal(10, app.Rep<BarBarcodeMade>().GetFirst(u => u.SourceBillEntryId == "32").MadeQty);
        Assert.Equal(1, app.Rep<BarBarcodeMade>().GetFirst(u => u.SourceBillEntryId == "33").MadeQty);

        // A later build adds to the same counter: 10 + 2 = 12.
        await Build(app, Barcode("codeRuleId_" + ruleId, 2));
        Assert.Equal(12, app.Rep<BarBarcodeMade>().GetFirst(u => u.SourceBillEntryId == "32").MadeQty);

        var first = rows[1];
        await app.PostAsync<string>("/api/barBarcode/disuse", new { barcodeIds = new[] { first.Id } });
        // Disusing the same barcode twice subtracts its qty only once: 12 - 5 = 7.
        await app.PostAsync<string>("/api/barBarcode/disuse", new { barcodeIds = new[] { first.Id } });
        Assert.Equal(7, app.Rep<BarBarcodeMade>().GetFirst(u => u.SourceBillEntryId == "32").MadeQty);
        Assert.Equal(BarcodeStatus.停用, app.Rep<BarBarcode>().GetById(first.Id).Status);

        var client = app.CreateClient();
        // A disused barcode is not found and answers 204, while the one still in use returns its
        // row.
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/api/barBarcode/getBarcode?barcode=PO0001")).StatusCode);
        var found = await client.GetFromJsonAsync<JsonElement>("/api/barBarcode/getBarcode?barcode=PO0002");
        Assert.Equal(rows[2].Id, found.GetProperty("id").GetInt64());
    }

    [Fact]
    public async Task Build_Rejects_Each_Invalid_Barcode_And_Keeps_Nothing()
    {
        using var app = new App();
        // Each case breaks only the second item, with a valid X0 before it, and the whole build
        // must fail with that message.
        var cases = new (Dictionary<string, object?> change, string message)[]
        {
            (new() { ["barcode"] = "" }, "条码不能为空"),
            (new() { ["isBatchManage"] = true }, "物料[M1]启用批号管理，批号不能为空"),
            (new() { ["batchNo"] = "L1" }, "物料[M1]未启用批号管理，不能录入批号"),
            (new() { ["produceDate"] = "2026-01-01" }, "物料[M1]未启用保质期管理，不能录入生产日期或到期日期"),
            (new() { ["isKfPeriod"] = true }, "物料[M1]启用保质期管理，生产日期和到期日期不能同时为空"),
        };
        foreach (var (change, message) in cases)
        {
            var barcode = Barcode("X1");
            foreach (var (key, value) in change) barcode[key] = value;
            var response = await app.CreateClient().PostAsJsonAsync("/api/barBarcode/build", new { barcodes = new[] { Barcode("X0"), barcode } });
            Assert.Equal(message, await app.FailAsync(response));
        }
        // An empty list also fails, with the message about the Barcodes parameter.
        Assert.Equal("参数 Barcodes 不能为空", await app.FailAsync(await app.CreateClient().PostAsJsonAsync("/api/barBarcode/build", new { barcodes = Array.Empty<object>() })));
        // No row survives any of the failed builds, not even the valid X0 items.
        Assert.False(app.Rep<BarBarcode>().IsAny(u => u.Id > 0));
    }

    [Fact]
    public async Task Build_Derives_Shelf_Life_Dates_And_Batch_Numbers()
    {
        using var app = new App();
        var lotRule = await AddSerialRule(app, "L1", "LOT");
        // Produced on 2026-01-31 at 10:30 with one month of shelf life, so the stored produce date
        // drops the time and the expiry lands on 2026-02-28, the last day of February.
        var byProduce = Barcode("A");
        // The material is batch managed, so the lot rule gives LOT0001.
        byProduce["isBatchManage"] = true; byProduce["batchNo"] = "codeRuleId_" + lotRule;
        byProduce["isKfPeriod"] = true; byProduce["expUnit"] = (int)ExpUnit.Month; byProduce["expPeriod"] = 1; byProduce["produceDate"] = "2026-01-31T10:30:00";
        var byExpiry = Barcode("B");
        // This material is not batch managed. Unlike the plain batch number rejected in the
        // earlier test, a rule batch number here leaves BatchNo empty.
        byExpiry["batchNo"] = "codeRuleId_" + lotRule;
        // An expiry of 2026-03-10 with 10 days of shelf life gives a produce date 10 days earlier,
        // 2026-02-28.
        byExpiry["isKfPeriod"] = true; byExpiry["expUnit"] = (int)ExpUnit.Day; byExpiry["expPeriod"] = 10; byExpiry["expiryDate"] = "2026-03-10";
        var byYear = Barcode("C");
        // Two years from the leap day 2024-02-29 gives 2026-02-28.
        byYear["isKfPeriod"] = true; byYear["expUnit"] = (int)ExpUnit.Year; byYear["expPeriod"] = 2; byYear["produceDate"] = "2024-02-29";
        await Build(app, byProduce, byExpiry, byYear);

        var rows = app.Rep<BarBarcode>().GetList().ToDictionary(u => u.Barcode!);
        Assert.Equal(("LOT0001", new DateTime(2026, 1, 31), new DateTime(2026, 2, 28)), (rows["A"].BatchNo, rows["A"].ProduceDate, rows["A"].ExpiryDate));
        Assert.Equal(("", new DateTime(2026, 2, 28)), (rows["B"].BatchNo, rows["B"].ProduceDate));
        Assert.Equal(new DateTime(2026, 2, 28), rows["C"].ExpiryDate);
    }

    [Fact]
    public async Task Failing_Build_Keeps_No_Rows_And_No_Counter()
    {
        using var app = new App();
        var ruleId = await AddSerialRule(app, "B1", "PO");
        // This rule reads a property that BarBarcode lacks, so the batch number fails while the
        // barcode number comes from the good rule.
        var badRule = await app.PostAsync<long>("/api/sysCodeRule/add", new
        {
            number = "BAD", name = "BAD", entityName = "BarBarcode",
            entries = new[] { new { seq = 1, elementType = (int)ElementType.Name, elementName = "NoSuchField", codeElement = true } }
        });
        var barcode = Barcode("codeRuleId_" + ruleId);
        barcode["isBatchManage"] = true; barcode["batchNo"] = "codeRuleId_" + badRule;
        var response = await app.CreateClient().PostAsJsonAsync("/api/barBarcode/build", new { barcodes = new[] { barcode } });
        Assert.Equal("编码规则[BAD]：[BarBarcode]不存在属性[NoSuchField]", await app.FailAsync(response));
        // Nothing is kept: no barcode, no made quantity and no serial counter for the good rule,
        // so the whole build is rolled back together.
        Assert.False(app.Rep<BarBarcode>().IsAny(u => u.Id > 0));
        Assert.False(app.Rep<BarBarcodeMade>().IsAny(u => u.Id > 0));
        Assert.False(app.Rep<SysCodeRuleSerial>().IsAny(u => u.Id > 0));
    }

    [Fact]
    public async Task UpdatePrintedQty_Counts_Prints_Of_Barcodes_In_Use()
    {
        using var app = new App();
        await Build(app, Barcode("A"), Barcode("B"));
        // The ids are sorted by barcode, so ids[0] is A and ids[1] is B, which is then disused.
        var ids = app.Rep<BarBarcode>().GetList().OrderBy(u => u.Barcode).Select(u => u.Id).ToArray();
        await app.PostAsync<string>("/api/barBarcode/disuse", new { barcodeIds = new[] { ids[1] } });
        // User 5 with the real name Li, both taken from the headers, is stored as the last
        // printer.
        var client = app.CreateClient("5");
        client.DefaultRequestHeaders.Add("X-Real-Name", "Li");
        // Two calls go out on both ids. A, still in use, counts 2 prints, while the disused B
        // stays at 0.
        for (var i = 0; i < 2; i++)
            Assert.True((await client.PostAsJsonAsync("/api/barBarcode/updatePrintedQty", new { barcodeIds = ids })).IsSuccessStatusCode);
        var a = app.Rep<BarBarcode>().GetById(ids[0]);
        Assert.Equal((2, 5L, "Li"), (a.PrintedQty, a.LastPrintUserId!.Value, a.LastPrintUserName));
        Assert.NotNull(a.LastPrintTime);
        Assert.Equal(0, app.Rep<BarBarcode>().GetById(ids[1]).PrintedQty);
    }

    [Fact]
    public async Task FuncKeys_Are_The_Business_Services()
    {
        using var app = new App();
        var keys = await app.CreateClient().GetFromJsonAsync<JsonElement>("/api/barBarcode/getFuncKeyEnum");
        // The code=value pairs are sorted so that the comparison ignores the order in which the
        // endpoint returns them.
        var pairs = keys.EnumerateArray().Select(u => u.GetProperty("code").GetString() + "=" + u.GetProperty("value").GetString()).OrderBy(u => u);
        Assert.Equal(new[] { "QmBarcodeRepairService=QmBarcodeRepair", "QmInspectService=QmInspect", "SysCodeRuleService=SysCodeRule" }, pairs);
    }

    [Fact]
    public async Task Page_Query_Filters_By_Users_Organisations_When_Enabled()
    {
        using var app = new App();
        // Set before the first request, so the host is built with the organisation filter on.
        app.Settings["SysConfig:bar_enable_cloud_org_filter"] = "true";
        var org1 = Barcode("A"); org1["orgNumber"] = "ORG1";
        var org2 = Barcode("B"); org2["orgNumber"] = "ORG2";
        await Build(app, org1, org2);
        // User 5 holds role 100, which grants warehouse 200 of organisation ORG1. User 6 holds no
        // role.
        app.Rep<SysUserRole>().Insert(new SysUserRole { Id = 1, UserId = 5, RoleId = 100 });
        app.Rep<StkRoleWhArea>().Insert(new StkRoleWhArea { Id = 1, RoleId = 100, WarehouseId = 200 });
        app.Rep<BdWarehouse>().Insert(new BdWarehouse { Id = 200, Name = "一号仓", EsId = "E1", EsNumber = "ORG1" });

        // Items come back keyed by the requested field name, Barcode.
        async Task<string[]> Page(HttpClient client, object input) => (await (await client.PostAsJsonAsync("/api/barBarcode/customQueryPage", input)).Content.ReadFromJsonAsync<JsonElement>())
            .GetProperty("items").EnumerateArray().Select(u => u.GetProperty("Barcode").GetString()!).OrderBy(u => u).ToArray();
        var all = new { fieldNames = new[] { "Barcode" } };
        // User 5 sees only ORG1's barcode A and user 6 sees none, while account types 999 and 888
        // see both.
        Assert.Equal(new[] { "A" }, await Page(app.CreateClient("5"), all));
        Assert.Empty(await Page(app.CreateClient("6"), all));
        Assert.Equal(new[] { "A", "B" }, await Page(app.CreateClient("6", "999"), all));
        Assert.Equal(new[] { "A", "B" }, await Page(app.CreateClient("6", "888"), all));
        // Condition op 2 with a list of values keeps only B, as Z matches no barcode.
        var inList = new { conditions = new[] { new { fieldName = "Barcode", op = 2, value = new[] { "B", "Z" } } } };
        Assert.Equal(new[] { "B" }, await Page(app.CreateClient("6", "999"), inList));
    }
}
