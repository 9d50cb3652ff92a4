/*
 * Covers the sysCodeRule endpoints: managing rules with their entries, validating entries,
 * copying, lookup, preview and list configuration. It also checks the codes that rules produce
 * when qmInspect, qmBarcodeRepair and barBarcode records are saved. Entry and Rule build request
 * bodies, with seed 1, increment 1 and codeElement on by default, and each test posts them to a
 * fresh App. Generated codes are read back from the saved rows, and SysCodeRuleSerial rows show
 * which counters advanced, per tenant and per value of the element marked codeOnlyBy.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Lanvirex.Core.Entity;
using Lanvirex.Core.Enum;

namespace Lanvirex.Tests;

public class CodeRuleTests
{
    /// <summary>
    /// Optional fields left out are sent as null, so each case sets only the settings its element
    /// type needs.
    /// </summary>
    private static object Entry(int seq, ElementType type, string? constValue = null, string? elementName = null, string? format = null, int length = 0,
        string? addChar = null, bool addStyle = false, bool cutStyle = false, string? reChar = null, int seed = 1, int increment = 1, bool codeOnlyBy = false, string? elementProperty = null)
        => new { seq, elementType = (int)type, constValue, elementName, elementProperty, format, length, addChar, addStyle, cutStyle, reChar, seed, increment, codeOnlyBy, codeElement = true };

    private static object Rule(string number, string entityName, params object[] entries) => new { number, name = number + "名", entityName, entries };

    private static Task<long> AddRule(App app, object rule) => app.PostAsync<long>("/api/sysCodeRule/add", rule);

    [Fact]
    public async Task Manage_Add_Get_Update_Delete_With_Entries()
    {
        using var app = new App();
        var client = app.CreateClient();
        // A constant QI followed by a three-digit serial padded with 0.
        var id = await AddRule(app, Rule("R1", "QmInspect", Entry(1, ElementType.Const, "QI"), Entry(2, ElementType.SerialNumber, length: 3, addChar: "0")));
        var rule = await client.GetFromJsonAsync<JsonElement>($"/api/sysCodeRule/get?id={id}");
        Assert.Equal(2, rule.GetProperty("entries").GetArrayLength());

        // Update replaces the entry list, so the two entries give way to the single constant QX.
        await app.PostAsync<string>("/api/sysCodeRule/update", new { id, number = "R1", name = "改名", entityName = "QmInspect", entries = new[] { Entry(1, ElementType.Const, "QX") } });
        var updated = app.Rep<SysCodeRule>().AsQueryable().Includes(u => u.Entries).First(u => u.Id == id);
        Assert.Equal("改名", updated.Name);
        Assert.Equal("QX", Assert.Single(updated.Entries).ConstValue);

        await AddRule(app, Rule("R2", "QmInspect", Entry(1, ElementType.Const, "QI")));
        // Renaming R1 to the number of R2 fails, and adding a second R1 fails as well.
        var clash = await client.PostAsJsonAsync("/api/sysCodeRule/update", new { id, number = "R2", name = "x", entityName = "QmInspect", entries = Array.Empty<object>() });
        Assert.Equal("编码[R2]已存在，不能修改", await app.FailAsync(clash));
        Assert.Equal("编码[R1]已存在，不能新增", await app.FailAsync(await client.PostAsJsonAsync("/api/sysCodeRule/add", Rule("R1", "QmInspect"))));

        // Delete answers one result per id. Afterwards the rule is gone and get answers 204.
        var results = await app.PostAsync<JsonElement>("/api/sysCodeRule/delete", new { ids = new[] { id } });
        Assert.True(results[0].GetProperty("isSuccess").GetBoolean());
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync($"/api/sysCodeRule/get?id={id}")).StatusCode);
        Assert.False(app.Rep<SysCodeRuleEntry>().IsAny(u => u.Id == id));
    }

    [Fact]
    public async Task Add_Rejects_Each_Invalid_Entry_With_Its_Message()
    {
        using var app = new App();
        // Each case is a rule with one bad entry, and the message starts with that entry's seq as
        // its row number.
        var cases = new (object entry, string message)[]
        {
            (Entry(1, ElementType.Const), "第1行：常量不能为空"),
            (Entry(2, ElementType.Const, "A", codeOnlyBy: true), "第2行：常量不能作为流水号依据"),
            (Entry(3, ElementType.Name), "第3行：文本必须指定取值字段"),
            (Entry(4, ElementType.BaseDataProperty, elementName: "Barcode"), "第4行：基础资料属性必须指定取值字段和属性"),
            (Entry(5, ElementType.SerialNumber, codeOnlyBy: true), "第5行：流水号不能作为流水号依据"),
            (Entry(6, ElementType.SerialNumber, increment: 0), "第6行：流水号步长必须大于0"),
        };
        foreach (var (entry, message) in cases)
        {
            var response = await app.CreateClient().PostAsJsonAsync("/api/sysCodeRule/add", Rule("R1", "QmInspect", entry));
            Assert.Equal(message, await app.FailAsync(response));
        }
        // Two serial entries are refused together even though each is valid alone.
        var twoSerials = await app.CreateClient().PostAsJsonAsync("/api/sysCodeRule/add", Rule("R1", "QmInspect", Entry(1, ElementType.SerialNumber), Entry(2, ElementType.SerialNumber)));
        Assert.Equal("编码规则只能有一个流水号", await app.FailAsync(twoSerials));
        // None of the refused rules was stored.
        Assert.False(app.Rep<SysCodeRule>().IsAny(u => u.Id > 0));
    }

    [Fact]
    public async Task CopyForEdit_Clears_Ids_And_Number_But_Keeps_Element_Settings()
    {
        using var app = new App();
        var id = await AddRule(app, Rule("R1", "QmInspect", Entry(1, ElementType.Name, elementName: "InspectType")));
        // The copy has id 0, no number and entry ids of 0, ready to be saved as a new rule, yet it
        // keeps the name and element settings. The stored rule keeps R1.
        var copy = await app.CreateClient().GetFromJsonAsync<JsonElement>($"/api/sysCodeRule/copyForEdit?id={id}");
        Assert.Equal(0, copy.GetProperty("id").GetInt64());
        Assert.Equal(JsonValueKind.Null, copy.GetProperty("number").ValueKind);
        Assert.Equal("R1名", copy.GetProperty("name").GetString());
        var entry = copy.GetProperty("entries")[0];
        Assert.Equal(0, entry.GetProperty("entryId").GetInt64());
        Assert.Equal("InspectType", entry.GetProperty("elementName").GetString());
        Assert.Equal("R1", app.Rep<SysCodeRule>().GetById(id).Number);
    }

    [Fact]
    public async Task Lookup_Lists_Enabled_Rules_By_Barcode_Entity_And_Keyword()
    {
        using var app = new App();
        await AddRule(app, Rule("B1", "BarBarcode"));
        await AddRule(app, Rule("Q1", "QmInspect"));
        await AddRule(app, Rule("Q2", "QmInspect"));
        await AddRule(app, Rule("P1", "QmBarcodeRepair"));
        // Q2 is forbidden directly in the table, so no lookup lists it.
        app.Rep<SysCodeRule>().AsUpdateable().SetColumns(u => u.IsForbid == true).Where(u => u.Number == "Q2").ExecuteCommand();

        async Task<string[]> Lookup(object input) => (await app.PostAsync<JsonElement>("/api/sysCodeRule/lookupQuery", input))
            .GetProperty("items").EnumerateArray().Select(u => u.GetProperty("number").GetString()!).OrderBy(u => u).ToArray();
        // isBarcodeCodeRule lists only BarBarcode rules. Without it, the BarBarcode rule B1 is
        // left out.
        Assert.Equal(new[] { "B1" }, await Lookup(new { isBarcodeCodeRule = true }));
        Assert.Equal(new[] { "P1", "Q1" }, await Lookup(new { }));
        Assert.Equal(new[] { "Q1" }, await Lookup(new { entityName = "QmInspect" }));
        // Keyword P matches only P1, and name Q1 matches the rule named Q1名.
        Assert.Equal(new[] { "P1" }, await Lookup(new { keyword = "P" }));
        Assert.Equal(new[] { "Q1" }, await Lookup(new { name = "Q1" }));
    }

    [Fact]
    public async Task Preview_Formats_Pads_And_Cuts_Without_Counter()
    {
        using var app = new App();
        // Entries 1 and 2 read the same field, upper-cased and lower-cased, and the second is cut
        // to two characters. Entry 4 gives today's day of the year, and entry 5 pads its output
        // with * after it to a length of 3.
        var rule = Rule("R1", "QmInspect",
            Entry(1, ElementType.Name, elementName: "InspectType", format: "U"),
            Entry(2, ElementType.Name, elementName: "InspectType", format: "L", length: 2, cutStyle: true),
            Entry(3, ElementType.OrganizationId, elementName: "SupplierId", format: "{0:Z}"),
            Entry(4, ElementType.Time, elementName: "CreateTime", format: "DOY"),
            Entry(5, ElementType.SerialNumber, seed: 35, format: "z", length: 3, addChar: "*", addStyle: true));
        var code = await app.PostAsync<string>("/api/sysCodeRule/generateNoExample", rule);
        Assert.Equal("文BEN值" + "文b" + "II" + DateTime.Now.DayOfYear + "z**", code);
        // No SysCodeRuleSerial row exists, so the preview leaves every counter as it was.
        Assert.False(app.Rep<SysCodeRuleSerial>().IsAny(u => u.Id > 0));
    }

    /// <summary>
    /// A valid qmInspect body, qualified and accepted, in which only inspectType and memo vary.
    /// </summary>
    private static object Inspect(string inspectType, string? memo = null) => new
    {
        businessType = (int)QmInspectBusinessType.PrdMiFirst, inspectType, memo, materialId = 1, inspectQty = 1,
        inspectResult = (int)QmInspectResult.Qualified, inspectHandle = (int)QmInspectHandle.Accept,
    };

    /// <summary>
    /// Posts as user 5 of the given tenant. It returns the saved bill number, or the error text
    /// when the call fails, so one helper checks both outcomes.
    /// </summary>
    private static async Task<string> AddBill(App app, object bill, string tenant)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/qmInspect/add") { Content = JsonContent.Create(bill) };
        request.Headers.Add("X-User-Id", "5");
        request.Headers.Add("X-Tenant-Id", tenant);
        var response = await app.CreateClient().SendAsync(request);
        if (!response.IsSuccessStatusCode) return await response.Content.ReadAsStringAsync();
        var id = await response.Content.ReadFromJsonAsync<long>();
        return app.Rep<QmInspect>().GetById(id).BillNo;
    }

    [Fact]
    public async Task Generation_Counts_Per_CodeOnlyBy_Value_And_Tenant()
    {
        using var app = new App();
        // The serial is counted per InspectType value, starts at 10, steps by 5 and is padded to
        // three digits. The Memo entry gives - when no memo is sent.
        var id = await AddRule(app, Rule("R1", "QmInspect",
            Entry(1, ElementType.Date, elementName: "BusinessType"),
            Entry(2, ElementType.Name, elementName: "InspectType", codeOnlyBy: true),
            Entry(3, ElementType.Name, elementName: "Memo", reChar: "-"),
            Entry(4, ElementType.SerialNumber, seed: 10, increment: 5, length: 3, addChar: "0")));

        // For tenant 7, type A gets 010 then 015, and type B starts its own counter at 010. Tenant
        // 8 starts again at 010 for A.
        Assert.Equal("首件检验A-010", await AddBill(app, Inspect("A"), "7"));
        Assert.Equal("首件检验A-015", await AddBill(app, Inspect("A"), "7"));
        Assert.Equal("首件检验Bm010", await AddBill(app, Inspect("B", "m"), "7"));
        Assert.Equal("首件检验A-010", await AddBill(app, Inspect("A"), "8"));
        // A bill that fails validation returns its message and must not advance tenant 7's counter
        // for A.
        var rejected = await AddBill(app, new { businessType = 1, inspectType = "A", materialId = 1, inspectQty = 1, inspectResult = (int)QmInspectResult.Unqualified }, "7");
        Assert.Equal("检验结果为不合格时，不合格数需要大于0", rejected);

        var serials = await app.PostAsync<List<SysCodeRuleSerial>>("/api/sysCodeRule/getCodeRuleSerial", new { id });
        // Each counter row holds the tenant, the value and the last number issued, so 7A stays at
        // 15 after the rejected bill.
        Assert.Equal(new[] { "7A15", "7B10", "8A10" }, serials.Select(u => $"{u.TenantId}{u.ByValue}{u.CurNumber}").OrderBy(u => u));
    }

    [Fact]
    public async Task Generation_Reads_Master_Row_Through_Navigation()
    {
        using var app = new App();
        // Master row 51, whose Barcode is BC001. The repair bill refers to it by barcodeId.
        app.Rep<BdBarcode>().Insert(new BdBarcode { Id = 51, Barcode = "BC001", MaterialId = 11, Qty = 2 });
        await AddRule(app, Rule("R1", "QmBarcodeRepair", Entry(1, ElementType.BaseDataProperty, elementName: "Barcode", elementProperty: "Barcode"), Entry(2, ElementType.SerialNumber, length: 2, addChar: "0")));
        var id = await app.PostAsync<long>("/api/qmBarcodeRepair/add", new
        {
            barcodeId = 51, inspectId = 1, miId = 31, applyQty = 2, repairResult = (int)QmBarcodeRepairResult.Concession,
            inspectChildItem = "划痕", defectReasonId = 61, defectProcessId = 71, inspectItemId = 41, inspectItemEntryId = 42,
        });
        // BC001 is read through the navigation, followed by the two-digit serial 01.
        Assert.Equal("BC00101", app.Rep<QmBarcodeRepair>().GetById(id).BillNo);
    }

    [Fact]
    public async Task Batch_Numbers_Each_Group_Like_Single_Calls()
    {
        using var app = new App();
        // The serial is counted per MaterialNumber, runs from 1 in steps of 2, and is padded to
        // two digits after the material number.
        var ruleId = await AddRule(app, Rule("B1", "BarBarcode",
            Entry(1, ElementType.Name, elementName: "MaterialNumber", codeOnlyBy: true), Entry(2, ElementType.SerialNumber, seed: 1, increment: 2, length: 2, addChar: "0")));
        object Barcode(string material) => new { barcode = "codeRuleId_" + ruleId, qty = 1, materialNumber = material, funcKey = "PrdMiService", sourceBillKey = "PrdMi", sourceBillId = "9" };
        // One batch has M1 twice and M2 once, then a second call adds M1. Across the calls M1 gets
        // 01, 03 and 05, and M2 gets 01.
        await app.PostAsync<long>("/api/barBarcode/build", new { barcodes = new[] { Barcode("M1"), Barcode("M2"), Barcode("M1") } });
        await app.PostAsync<long>("/api/barBarcode/build", new { barcodes = new[] { Barcode("M1") } });
        var codes = app.Rep<BarBarcode>().GetList().Select(u => u.Barcode).OrderBy(u => u);
        Assert.Equal(new[] { "M101", "M103", "M105", "M201" }, codes);
    }

    [Fact]
    public async Task List_Config_Offers_Entities_And_Page_Query_Filters()
    {
        using var app = new App();
        await AddRule(app, Rule("R1", "QmInspect"));
        await AddRule(app, Rule("X1", "QmInspect"));
        var config = await app.CreateClient().GetFromJsonAsync<JsonElement>("/api/sysCodeRule/customQueryConfig");
        // The EntityName column offers entity choices titled [entity]description, such as the one
        // for SysCodeRule.
        var entityName = config.GetProperty("listColumns").EnumerateArray().First(u => u.GetProperty("fieldName").GetString() == "EntityName");
        Assert.Contains(entityName.GetProperty("options").EnumerateArray(), u => u.GetProperty("title").GetString() == "[SysCodeRule]编码规则");
        // Number comes first among the search columns, and seven fields are listed.
        Assert.Equal("Number", config.GetProperty("searchColumns")[0].GetProperty("fieldName").GetString());
        Assert.Equal(7, config.GetProperty("fieldNames").GetArrayLength());

        // A Number condition with op 1 and value X keeps only X1, with a total of 1.
        var page = await app.PostAsync<JsonElement>("/api/sysCodeRule/customQueryPage", new { conditions = new[] { new { fieldName = "Number", op = 1, value = "X" } } });
        Assert.Equal("X1", page.GetProperty("items")[0].GetProperty("Number").GetString());
        Assert.Equal(1, page.GetProperty("total").GetInt32());
    }
}
