/*
 * Tests BaseController's Excel import and export in a running program with a signed-in user. The
 * model classes name their columns by DisplayName and carry key, value-conversion, length and
 * custom validation rules. ExcelImportTestController provides the actions an import redirects to,
 * which echo GetImportData and GetErrorData back as JSON, plus two export actions over fixed rows.
 * The test class builds workbooks in memory with Aspose.Cells, uploads them as multipart forms,
 * follows the redirect, and compares the returned rows and per-key errors. Import settings and
 * templates are written into the shared cache under the keys the program reads, and each is
 * removed in a finally block.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using Aspose.Cells;
using FluentFTP;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.BaseClass.Controller;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Quantum.FrameWorkCore.WebUI.GridBtnAuthorization;
using ScmSignIn;
using Xunit;

namespace Quantum.Framework.Tests.Excel;

/// <summary>
/// The class DisplayName is the sheet the import looks for and the base of the template file name,
/// "测试订单导入模板.xls".
/// </summary>
[DisplayName("测试订单")]
public class ExcelOrder
{
    /// <summary>
    /// The key names a row: cell errors are kept under its value, and an empty key cell stops the
    /// whole import.
    /// </summary>
    [PrimaryKey, Required, DisplayName("单号")]
    public string OrderNo { get; set; }

    [DisplayName("数量")]
    public int Qty { get; set; }

    /// <summary>
    /// Cell text is matched against OrderStatusValues' display texts and replaced by their keys,
    /// e.g. "完成" becomes "C" and "新建,完成" becomes "N,C".
    /// </summary>
    [DisplayName("状态"), ConvertValue(typeof(OrderStatusValues))]
    public string Status { get; set; }

    /// <summary>
    /// Both rules apply: "abc" fails only the even-length rule, and "abcdef" fails only the
    /// four-character limit.
    /// </summary>
    [DisplayName("编码"), EvenLength, StringLength(4)]
    public string Code { get; set; }

    [DisplayName("下单时间")]
    public DateTime OrderTime { get; set; }

    /// <summary>
    /// NotImport keeps the column out of the import template's header, yet the export still writes
    /// it as the last column.
    /// </summary>
    [DisplayName("备注"), NotImport]
    public string Remark { get; set; }
}

/// <summary>
/// Master of a master-detail import: Lines gets the detail-sheet rows whose BillNo matches the
/// bill's.
/// </summary>
[DisplayName("测试单据")]
public class ExcelBill
{
    [PrimaryKey, DisplayName("单号")]
    public string BillNo { get; set; }

    /// <summary>
    /// A nullable int with no DisplayName; the template-import test expects it not to be taken for
    /// a detail list.
    /// </summary>
    public int? Qty { get; set; }

    public List<ExcelBillLine> Lines { get; set; }
}

public class ExcelBillLine
{
    [PrimaryKey, DisplayName("单号")]
    public string BillNo { get; set; }

    /// <summary>
    /// The three-character limit makes "m345" an error, kept under the master key D2.
    /// </summary>
    [DisplayName("物料"), StringLength(3)]
    public string Sku { get; set; }
}

/// <summary>
/// The conversion table is keyed by language, here only "zh-cn", and maps stored keys to display
/// texts; the parameter is not used.
/// </summary>
public class OrderStatusValues : IConvertValue
{
    public Dictionary<string, Dictionary<string, string>> GetConvertDictionary(string parameter) =>
        new() { ["zh-cn"] = new Dictionary<string, string> { ["N"] = "新建", ["C"] = "完成" } };
}

/// <summary>
/// A Flag of false marks the value invalid, and the Message is appended after the column's prefix
/// in the row's error. An empty cell has length 0, which is even, so it passes, as row A3 shows.
/// </summary>
public class EvenLengthAttribute : ValidateAttribute
{
    public override ValidateResult Validate(object model, PropertyInfo property, string value) =>
        new ValidateResult { Flag = value.Length % 2 == 0, Message = "长度须为偶数" };
}

/// <summary>
/// A subsystem controller as the import and export are used from: the import's business action
/// reads what the import kept, and an export action hands rows to the base controller.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
public class ExcelImportTestController : BaseController
{
    /// <summary>
    /// The action the import redirects to: it returns what the import kept as rows and errors.
    /// OrderTime is formatted to a fixed pattern so the test compares text that does not depend on
    /// culture.
    /// </summary>
    public ActionResult Imported()
    {
        var rows = GetImportData<ExcelOrder>().Select(o => new { o.OrderNo, o.Qty, o.Status, o.Code, OrderTime = o.OrderTime.ToString("yyyy-MM-dd HH:mm:ss") });
        return Json(new { rows, errors = GetErrorData() });
    }

    /// <summary>
    /// Each bill becomes "BillNo:sku,sku"; a bill with no lines gives "BillNo:".
    /// </summary>
    public ActionResult ImportedBills() =>
        Json(new { rows = GetImportData<ExcelBill>().Select(b => b.BillNo + ":" + string.Join(",", (b.Lines ?? new()).Select(l => l.Sku))), errors = GetErrorData() });

    /// <summary>
    /// Fixed rows shared by both export actions; E1's status C is expected to come out as its
    /// display text "完成".
    /// </summary>
    private static readonly List<ExcelOrder> Orders = new()
    {
        new ExcelOrder { OrderNo = "E1", Qty = 5, Status = "C", Code = "ab", OrderTime = new DateTime(2015, 1, 2, 10, 0, 0) },
        new ExcelOrder { OrderNo = "E2", Qty = 7, Status = "N", Code = "cd", OrderTime = new DateTime(2015, 1, 3) }
    };

    /// <summary>
    /// The overload taking a map from type to rows; the type decides the exported columns.
    /// </summary>
    public ActionResult Export() => ExportExcelWithAspose(new Dictionary<Type, List<object>> { [typeof(ExcelOrder)] = Orders.Cast<object>().ToList() }, "订单.xlsx");

    public ActionResult ExportList() => ExportExcelWithAspose(Orders, "订单.xlsx");
}

/// <summary>
/// Excel import and export of BaseController, run in the started program with a signed-in user,
/// against the shared cache (Redis) and the FTP server of AppSetting:FtpHost (127.0.0.1:2121 here).
/// </summary>
public class ExcelImportExportTests
{
    /// <summary>
    /// Sent as the typeName form field or query value to name the model type.
    /// </summary>
    private static readonly string TypeName = typeof(ExcelOrder).AssemblyQualifiedName;
    /// <summary>
    /// ExcelOrder's import header in declaration order, without the NotImport column.
    /// </summary>
    private static readonly string[] Header = { "单号", "数量", "状态", "编码", "下单时间" };

    /// <summary>
    /// The signed-in user: TTID, WHID and DomainName make up the cache keys below, and Asia/Tokyo
    /// is the zone that imported times are read in.
    /// </summary>
    private static readonly DTO_LOGIN_USER_INFO User = new()
    {
        TTID = "T1", UserID = "excel-user", DomainName = "d1", WHID = "W1", SHOW_TIME_ZONE = "Asia/Tokyo"
    };

    /// <summary>The cache key of the signed-in user's import settings.</summary>
    private static readonly string SettingKey = User.TTID + User.WHID + "QtImportSetting";

    /// <summary>
    /// Starts the program with FTP settings, signs User in, and returns a client that sends the
    /// SSID cookie. Redirects are not followed, so tests can inspect an import's Location header.
    /// The caller owns the host and disposes it.
    /// </summary>
    private static async Task<(TestHost Host, HttpClient Client)> StartSignedIn()
    {
        var host = await TestHost.StartAsync(environment: new[]
        {
            ("AppSetting__FtpHost", "127.0.0.1"), ("AppSetting__FtpPort", "2121"), ("AppSetting__FtpUserName", "anonymous"), ("AppSetting__FtpRootPath", "/upload")
        });
        var baseAddress = host.Client.BaseAddress;
        var cookies = new CookieContainer();
        cookies.Add(baseAddress, new Cookie("SSID", ScmSignInStandIn.SignIn(User)));
        var client = new HttpClient(new HttpClientHandler { CookieContainer = cookies, AllowAutoRedirect = false }) { BaseAddress = baseAddress };
        client.DefaultRequestHeaders.Add("X-Requested-With", "XMLHttpRequest");
        return (host, client);
    }

    /// <summary>
    /// Shortcut for a workbook with a single sheet.
    /// </summary>
    private static byte[] Book(SaveFormat format, string sheetName, params string[][] rows) => Book(format, (sheetName, rows));

    /// <summary>
    /// Writes each sheet's rows from cell A1 as text and returns the workbook saved in the given
    /// format. Clearing the default sheets first means only the named sheets exist, which the
    /// missing-sheet case relies on.
    /// </summary>
    private static byte[] Book(SaveFormat format, params (string Name, string[][] Rows)[] sheets)
    {
        using var workbook = new Workbook();
        workbook.Worksheets.Clear();
        foreach (var (sheetName, rows) in sheets)
        {
            var sheet = workbook.Worksheets.Add(sheetName);
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    sheet.Cells[r, c].PutValue(rows[r][c]);
        }
        using var ms = new MemoryStream();
        workbook.Save(ms, format);
        return ms.ToArray();
    }

    /// <summary>
    /// CSV has no signature to detect, so its load format is given explicitly.
    /// </summary>
    private static Workbook Read(byte[] bytes, bool csv = false) =>
        csv ? new Workbook(new MemoryStream(bytes), new LoadOptions(LoadFormat.CSV)) : new Workbook(new MemoryStream(bytes));

    /// <summary>
    /// Reads a row as text across every column used in the sheet, so a shorter row ends in empty
    /// strings.
    /// </summary>
    private static string[] Row(Worksheet sheet, int row) =>
        Enumerable.Range(0, sheet.Cells.MaxDataColumn + 1).Select(c => sheet.Cells[row, c].StringValue).ToArray();

    /// <summary>
    /// Posts the file with the form fields the import reads; guid is "g-" plus the file name, and
    /// it returns as ProgressGuid in the redirect.
    /// </summary>
    private static Task<HttpResponseMessage> Upload(HttpClient client, string action, byte[] file, string fileName, string typeName = null, string businessAction = "ExcelImportTest/Imported") =>
        client.PostAsync(action, new MultipartFormDataContent
        {
            { new ByteArrayContent(file), "files", fileName },
            { new StringContent("g-" + fileName), "guid" },
            { new StringContent(businessAction), "businessAction" },
            { new StringContent(typeName ?? TypeName), "typeName" }
        });

    /// <summary>
    /// A non-200 answer fails with its status and body, so the cause shows in the test output.
    /// </summary>
    private static async Task<JObject> Json(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, response.StatusCode + " " + text);
        return JObject.Parse(text);
    }

    /// <summary>
    /// Follows the import's redirect to the business action and returns what it read.
    /// </summary>
    private static async Task<JObject> Imported(HttpClient client, HttpResponseMessage response)
    {
        Assert.True(response.StatusCode == HttpStatusCode.Redirect, response.StatusCode + " " + await response.Content.ReadAsStringAsync());
        return await Json(await client.GetAsync(response.Headers.Location));
    }

    /// <summary>
    /// A member of a JSON answer, whatever the casing the serializer gives it.
    /// </summary>
    private static JToken V(JToken token, string name) => ((JObject)token).GetValue(name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Asserts an answer whose Flag is false and returns its Msg, the fault text.
    /// </summary>
    private static async Task<string> Fault(HttpResponseMessage response)
    {
        var body = await Json(response);
        Assert.False((bool)V(body, "Flag"), body.ToString());
        return (string)V(body, "Msg");
    }

    /// <summary>
    /// Converts hour:00 on 2015-01-01 from the user's Tokyo time to the machine's local time, in
    /// the same format the business action uses for OrderTime; on a UTC machine, Local(9) is
    /// "2015-01-01 00:00:00".
    /// </summary>
    private static string Local(int hour) =>
        TimeZoneInfo.ConvertTime(new DateTime(2015, 1, 1, hour, 0, 0), TimeZoneInfo.FindSystemTimeZoneById("Asia/Tokyo"), TimeZoneInfo.Local).ToString("yyyy-MM-dd HH:mm:ss");

    [Fact]
    public async Task Import_template_is_an_xls_whose_header_names_the_importable_columns()
    {
        var (host, client) = await StartSignedIn();
        await using var _ = host;
        // The assembly-qualified name contains commas, spaces and equals signs, so it is escaped
        // for the query string.
        var response = await client.GetAsync("Base/DownloadImportTemplateFromResource?typeName=" + Uri.EscapeDataString(TypeName));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True(response.Content.Headers.ContentDisposition != null, await response.Content.ReadAsStringAsync());
        // FileNameStar is the RFC 5987 form of the name, which can carry the non-ASCII file name.
        Assert.Equal("测试订单导入模板.xls", response.Content.Headers.ContentDisposition.FileNameStar);
        var sheet = Read(await response.Content.ReadAsByteArrayAsync()).Worksheets["测试订单"];
        Assert.Equal(Header, Row(sheet, 0));
        // MaxDataRow 0 means the template holds only the header row.
        Assert.Equal(0, sheet.Cells.MaxDataRow);
    }

    [Theory]
    [InlineData("orders.xlsx")]
    [InlineData("orders.csv")]
    public async Task Imported_rows_reach_the_business_action_with_the_progress_guid(string fileName)
    {
        var (host, client) = await StartSignedIn();
        await using var _ = host;
        // The same rows are sent in both formats, so xlsx and CSV must import alike.
        var csv = fileName.EndsWith(".csv");
        var file = Book(csv ? SaveFormat.CSV : SaveFormat.Xlsx, "测试订单", Header,
            new[] { "A1", "3", "新建", "ab", "2015-01-01 09:00:00" },
            new[] { "A2", "4", "完成", "abcd", "2015-01-01 10:00:00" },
            new[] { "A3", "5", "新建,完成", "", "2015-01-01 11:00:00" });

        var response = await Upload(client, "Base/SaveImportData", file, fileName);
        // The redirect leads to the business action, with the upload's guid, under the /scm path
        // base.
        Assert.Equal("/scm/ExcelImportTest/Imported?ProgressGuid=g-" + fileName, response.Headers.Location.OriginalString);
        var body = await Imported(client, response);

        Assert.Empty((JObject)V(body, "errors"));
        var rows = ((JArray)V(body, "rows")).Select(r => $"{V(r, "OrderNo")}|{V(r, "Qty")}|{V(r, "Status")}|{V(r, "Code")}|{V(r, "OrderTime")}").ToArray();
        // names become their keys, and times move from the user's zone to the server's
        Assert.Equal(new[] { $"A1|3|N|ab|{Local(9)}", $"A2|4|C|abcd|{Local(10)}", $"A3|5|N,C||{Local(11)}" }, rows);
    }

    [Fact]
    public async Task Cell_faults_are_kept_by_row_key_and_sheet_faults_stop_the_import()
    {
        var (host, client) = await StartSignedIn();
        await using var _ = host;

        // cell faults: the rows still import, each row's messages are kept under its key
        var body = await Imported(client, await Upload(client, "Base/SaveImportData", Book(SaveFormat.Xlsx, "测试订单", Header,
            new[] { "B1", "x", "新建", "abc", "2015-01-01" },
            new[] { "B2", "1", "作废", "ab", "2015-13-45" },
            new[] { "B3", "1", "新建", "abcdef", "2015-01-01" }), "faults.xlsx"));
        // Errors is an object from each row key to that row's messages, joined with no separator.
        var errors = (JObject)V(body, "errors");
        Assert.Equal("工作薄测试订单的编码列值字符长度不能超过4个", (string)errors["B3"]);
        Assert.Equal("工作薄测试订单的数量列值类型必须为数字或带有小数点数字工作薄测试订单的编码列长度须为偶数", (string)errors["B1"]);
        Assert.Equal("工作薄测试订单的状态列值作废不合法,只能填写新建,完成。如果允许输入多个值,请使用英文逗号分隔工作薄测试订单的下单时间列值类型必须为日期格式，如：2015-01-01. ", (string)errors["B2"]);
        // All three rows still come back despite their cell faults.
        Assert.Equal(3, ((JArray)V(body, "rows")).Count);

        // an empty key cell, an unknown column, a missing sheet, a sheet with no rows
        Assert.Contains("工作簿中存在主键为空的行，请检查", await Fault(await Upload(client, "Base/SaveImportData",
            Book(SaveFormat.Xlsx, "测试订单", Header, new[] { "", "1", "新建", "ab", "2015-01-01" }), "nokey.xlsx")));
        Assert.Contains("列名[颜色]不存在", await Fault(await Upload(client, "Base/SaveImportData",
            Book(SaveFormat.Xlsx, "测试订单", new[] { "单号", "颜色" }, new[] { "C1", "红" }), "unknown.xlsx")));
        Assert.Contains("不存在测试订单工作簿", await Fault(await Upload(client, "Base/SaveImportData",
            Book(SaveFormat.Xlsx, "Sheet1", Header, new[] { "C1", "1", "新建", "ab", "2015-01-01" }), "nosheet.xlsx")));
        Assert.Contains("工作薄中没有数据", await Fault(await Upload(client, "Base/SaveImportData",
            Book(SaveFormat.Xlsx, "测试订单", Header), "empty.xlsx")));
    }

    /// <summary>
    /// Builds one setting row that maps a column named name, at position seq, to property id. A
    /// subType equal to type marks the master sheet, and primary "Y" marks the key column.
    /// </summary>
    private static QtImportSetting Field(string id, string name, int seq, string primary = "N", string template = "TPL1", string type = nameof(ExcelOrder), string subType = null, string sheet = null) => new()
    {
        ImportType = type, ImportSubType = subType ?? type, ImportSheetName = sheet, ImportOperation = "Import", ImportTemplateID = template,
        ImportFieldID = id, ImportFieldName = name, ImportSeqNo = seq, IsImport = "Y", IsImportPrimaryField = primary, IsImportMust = "N"
    };

    [Fact]
    public async Task Import_by_setting_maps_columns_by_the_setting_and_keeps_one_row_per_key()
    {
        var (host, client) = await StartSignedIn();
        await using var _ = host;
        // Settings are read from the signed-in user's cache key; the finally block removes them so
        // other tests see none.
        CacheManager.GetCache().Set(SettingKey, new List<QtImportSetting> { Field("OrderNo", "订单号", 1, "Y"), Field("Qty", "件数", 2) });
        try
        {
            var file = Book(SaveFormat.Xlsx, "测试订单", new[] { "订单号", "件数", "无关列" },
                new[] { "S1", "2", "x" }, new[] { "S2", "3", "y" }, new[] { "S1", "9", "z" });
            var body = await Imported(client, await Upload(client, "Base/SaveImportDataBySetting", file, "setting.xlsx"));
            // a column the setting does not name is skipped; a repeated key keeps its first row
            Assert.Equal(new[] { "S1|2", "S2|3" }, ((JArray)V(body, "rows")).Select(r => $"{V(r, "OrderNo")}|{V(r, "Qty")}").ToArray());

            // Two settings naming the same column 件数 make the import fail before any rows are
            // read.
            CacheManager.GetCache().Set(SettingKey, new List<QtImportSetting> { Field("OrderNo", "订单号", 1, "Y"), Field("Qty", "件数", 2), Field("Code", "件数", 3) });
            Assert.Contains("列名[件数]重复", await Fault(await Upload(client, "Base/SaveImportDataBySetting", file, "dup.xlsx")));

            // two templates that both match a single sheet, neither naming it: the first one reads it, and checks the text length
            CacheManager.GetCache().Set(SettingKey, new[] { "TPL1", "TPL2" }.SelectMany(t => new[] { Field("OrderNo", "订单号", 1, "Y", t), Field("Code", "编码", 2, template: t) }).ToList());
            body = await Imported(client, await Upload(client, "Base/SaveImportDataBySetting",
                Book(SaveFormat.Xlsx, "测试订单", new[] { "订单号", "编码" }, new[] { "T1", "abcdef" }), "two.xlsx"));
            Assert.Equal("工作薄测试订单的编码列值字符长度不能超过4个", (string)((JObject)V(body, "errors"))["T1"]);
        }
        finally
        {
            // Setting null deletes the key, as the cache tests show.
            CacheManager.GetCache().Set<string>(SettingKey, null);
        }
    }

    [Fact]
    public async Task Import_by_setting_joins_the_detail_sheet_to_its_master_by_the_key_it_names()
    {
        var (host, client) = await StartSignedIn();
        await using var _ = host;
        // Master settings name sheet 单据; detail settings use ExcelBillLine as subtype on sheet 明细.
        // BillNo is the key of both and joins them.
        CacheManager.GetCache().Set(SettingKey, new List<QtImportSetting>
        {
            Field("BillNo", "单号", 1, "Y", type: nameof(ExcelBill), sheet: "单据"),
            Field("BillNo", "单号", 1, "Y", type: nameof(ExcelBill), subType: nameof(ExcelBillLine), sheet: "明细"),
            Field("Sku", "物料", 2, type: nameof(ExcelBill), subType: nameof(ExcelBillLine), sheet: "明细")
        });
        try
        {
            var file = Book(SaveFormat.Xlsx, ("单据", new[] { new[] { "单号" }, new[] { "D1" }, new[] { "D2" } }),
                ("明细", new[] { new[] { "单号", "物料" }, new[] { "D1", "m1" }, new[] { "D1", "m2" }, new[] { "D2", "m345" } }));
            var body = await Imported(client, await Upload(client, "Base/SaveImportDataBySetting", file, "bill.xlsx",
                typeof(ExcelBill).AssemblyQualifiedName, "ExcelImportTest/ImportedBills"));
            Assert.Equal(new[] { "D1:m1,m2", "D2:m345" }, ((JArray)V(body, "rows")).Select(r => (string)r).ToArray());
            // A detail-sheet error is kept under the key of its master bill.
            Assert.Equal("工作薄明细的物料列值字符长度不能超过3个", (string)((JObject)V(body, "errors"))["D2"]);
        }
        finally
        {
            CacheManager.GetCache().Set<string>(SettingKey, null);
        }
    }

    [Fact]
    public async Task Import_by_template_joins_the_detail_sheet_to_its_master_by_the_key_field()
    {
        var (host, client) = await StartSignedIn();
        await using var _ = host;
        string bill = typeof(ExcelBill).AssemblyQualifiedName, line = typeof(ExcelBillLine).AssemblyQualifiedName;
        // The template's cache key for the user's domain, the master type and the import
        // operation; the template uses field names as column headers, so the sheets use BillNo and
        // Sku.
        var key = $"ImportAndExport_SCM_{User.DomainName}_{bill}_{OperationType.IMPORT}";
        // BillNo is the master's key field; detail rows are matched to the master by it.
        CacheManager.GetCache().Set(key, new TemplateSet
        {
            SYS_MODULE_VALUE = bill, IS_ACTIVE = "Y", TemplateSetDetailList = new()
            {
                new() { SYS_MODULE_VALUE = bill, FIELD_NAME = "BillNo", IS_KEY_FIELD = "Y", IMPORT_SHEET_NAME = "单据" },
                new() { SYS_MODULE_VALUE = line, FIELD_NAME = "BillNo", IMPORT_SHEET_NAME = "明细" },
                new() { SYS_MODULE_VALUE = line, FIELD_NAME = "Sku", IMPORT_SHEET_NAME = "明细" }
            }
        });
        try
        {
            // the master's nullable Qty is no detail list
            var file = Book(SaveFormat.Xlsx, ("单据", new[] { new[] { "BillNo" }, new[] { "D1" } }),
                ("明细", new[] { new[] { "BillNo", "Sku" }, new[] { "D1", "m1" }, new[] { "D1", "m2" } }));
            var body = await Imported(client, await Upload(client, "Base/SaveImportData", file, "template.xlsx", bill, "ExcelImportTest/ImportedBills"));
            Assert.Equal(new[] { "D1:m1,m2" }, ((JArray)V(body, "rows")).Select(r => (string)r).ToArray());
        }
        finally
        {
            CacheManager.GetCache().Set<string>(key, null);
        }
    }

    [Fact]
    public async Task Import_progress_reports_the_counts_of_the_task()
    {
        var (host, client) = await StartSignedIn();
        await using var _ = host;
        var items = Enumerable.Range(1, 3).Select(i => new QtGridImportParameter { TypeName = "row" + i }).ToList();

        // Runs the function for each item under the guid "p-ok"; returning null means the item
        // succeeded.
        await TaskEx<QtGridImportParameter>.Run("p-ok", items, item => null);
        var body = await Json(await client.GetAsync("Base/GetImportProgress?guid=p-ok"));
        Assert.True((bool)V(body, "Flag"));
        // Three items that all succeed report the counts 3, 0 and 3.
        Assert.Equal(new[] { 3, 0, 3 }, V(body, "Msg").ToObject<int[]>());

        await TaskEx<QtGridImportParameter>.Run("p-bad", items, item => item.TypeName == "row2" ? "第2行失败" : null);
        // A failing item turns the answer into a fault that starts with that item's message.
        Assert.Equal("第2行失败;*2", await Fault(await client.GetAsync("Base/GetImportProgress?guid=p-bad")));

        // A guid with no recorded task gives the expired-data fault.
        Assert.Equal("导入进度获取失败数据已经过期", await Fault(await client.GetAsync("Base/GetImportProgress?guid=p-none")));
    }

    [Theory]
    [InlineData("2003", ".xls", "application/vnd.ms-excel")]
    [InlineData("2007", ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")]
    [InlineData("csv", ".csv", "text/csv; charset=utf-8")]
    public async Task Export_uses_the_stored_format(string format, string suffix, string contentType)
    {
        var (host, client) = await StartSignedIn();
        await using var _ = host;
        // Stores the chosen excelFormat for the user; the export actions below are expected to use
        // it.
        var stored = await Json(await client.PostAsync($"Base/BaseExportData?typeName=x&actionName=y&excelFormat={format}",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["searchParameters.PageInfo.PageSize"] = "10" })));
        Assert.True((bool)V(stored, "success"));

        // the overload of a type-to-rows map, and the one of a list
        foreach (var action in new[] { "ExcelImportTest/Export", "ExcelImportTest/ExportList" })
        {
            var response = await client.GetAsync(action);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(contentType, response.Content.Headers.ContentType.ToString());
            Assert.Equal("订单" + suffix, response.Content.Headers.ContentDisposition.FileNameStar);
            var bytes = await response.Content.ReadAsByteArrayAsync();
            // an xlsx or xls workbook starts with its container's signature, CSV with the header text
            Assert.Equal(format == "csv", !(bytes[0] == 0x50 && bytes[1] == 0x4B) && bytes[0] != 0xD0);
            var sheet = Read(bytes, format == "csv").Worksheets[0];
            Assert.Equal(new[] { "单号", "数量", "状态", "编码", "下单时间", "备注" }, Row(sheet, 0));
            // The status comes out as its display text, the time in a fixed format, and Remark as
            // empty.
            Assert.Equal(new[] { "E1", "5", "完成", "ab", "2015-01-02 10:00:00", "" }, Row(sheet, 1));
            Assert.Equal("E2", sheet.Cells[2, 0].StringValue);
        }
    }

    [Fact]
    public async Task DownloadByFileName_returns_the_file_from_the_ftp_server()
    {
        var (host, client) = await StartSignedIn();
        await using var _ = host;
        var name = "err-" + Guid.NewGuid().ToString("N") + ".xls";
        var content = Encoding.UTF8.GetBytes("出错数据");
        // Uploads straight to the FTP server, under the root path /upload that the program is
        // configured with.
        using (var ftp = new FtpClient("127.0.0.1", "anonymous", "", 2121))
        {
            ftp.Connect();
            Assert.Equal(FtpStatus.Success, ftp.UploadBytes(content, "/upload/" + name));
        }

        var response = await client.GetAsync($"Base/DownloadByFileName?srouceFileName={name}&downloadFileName=" + Uri.EscapeDataString("出错.xls"));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = await response.Content.ReadAsByteArrayAsync();
        Assert.True(content.SequenceEqual(body), Encoding.UTF8.GetString(body));
        Assert.Equal("出错.xls", response.Content.Headers.ContentDisposition.FileNameStar);
    }

    /// <summary>
    /// Properties are declared B, Z, A, C, with Z and C as primary keys, so name order and
    /// declaration order differ.
    /// </summary>
    public class KeyModel
    {
        public string B { get; set; }

        [PrimaryKey]
        public string Z { get; set; }

        public string A { get; set; }

        [PrimaryKey]
        public string C { get; set; }
    }

    [Fact]
    public void Key_lists_join_key_values_in_their_rules_order()
    {
        // The helpers are called directly on a new controller, with no request.
        var controller = new BaseController();
        var model = new KeyModel { A = "a", B = "b", C = "c", Z = "z" };
        // Only the map's keys matter here; they name A, C and Z.
        var map = new Dictionary<string, string> { ["Z"] = "", ["A"] = "", ["C"] = "" };

        // key fields go in property-name order, primary keys in declaration order
        Assert.Equal(new[] { "a,c,z" }, controller.GetKeyListBySetting(model, typeof(KeyModel), "STRING", map));
        Assert.Equal(new[] { "a", "c", "z" }, controller.GetKeyListBySetting(model, typeof(KeyModel), "list", map));
        Assert.Equal(new[] { "A", "C", "Z" }, controller.GetKeyListByTypeOrder(typeof(KeyModel), map));
        Assert.Empty(controller.GetKeyListByTypeOrder(typeof(KeyModel), null));
        // With no map, the primary keys go in declaration order, Z then C, giving "z,c"; a map
        // naming only C keeps just "c".
        Assert.Equal(new[] { "z,c" }, controller.GetPrimaryKeyListBySetting(model, typeof(KeyModel), "STRING", null));
        Assert.Equal(new[] { "c" }, controller.GetPrimaryKeyListBySetting(model, typeof(KeyModel), "STRING", new Dictionary<string, string> { ["C"] = "" }));
        // a type with no primary key gives an empty key
        Assert.Equal(new[] { "" }, controller.GetPrimaryKeyListBySetting(new ExcelImportExportTests(), typeof(ExcelImportExportTests), "STRING", null));

        // with no key map a null value counts as empty text
        Assert.Equal(new[] { "a,,," }, controller.GetKeyListBySetting(new KeyModel { A = "a" }, typeof(KeyModel), "STRING", null));

        // Every key field of this model is empty, so both helpers throw BusinessException.
        var empty = new KeyModel { B = "b" };
        Assert.Throws<BusinessException>(() => controller.GetKeyListBySetting(empty, typeof(KeyModel), "STRING", map));
        Assert.Throws<BusinessException>(() => controller.GetPrimaryKeyListBySetting(empty, typeof(KeyModel), "STRING", null));
    }
}
