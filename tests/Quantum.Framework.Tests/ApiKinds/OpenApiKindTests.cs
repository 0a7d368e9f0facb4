/*
 * Checks the OpenApi host kind from the outside. Most tests start a TestHost of kind "OpenApi" and
 * then either read its Swagger document or post JSON to the v2 routes, asserting how results,
 * failures and non-JSON results come back. The last test calls ModelValidateAndConvertFilter
 * directly, with no host. For that it builds an ActionExecutingContext by hand whose action is one
 * of this class's own Save methods, so the filter reads the validation attributes declared on the
 * nested Order and Line types.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Reflection;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;
using Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.Filters;
using Quantum.FrameWorkCore.ExceptionEx;
using Xunit;

namespace Quantum.Framework.Tests.ApiKinds;

/// <summary>
/// The OpenApi host kind with the contract assembly SCM.ApiKinds.Contract beside the program: its
/// OrderAppService is published under v2, documented by Swagger and answered in the v2 format.
/// </summary>
public class OpenApiKindTests
{
    /// <summary>
    /// Fails the test unless the status is 200, so every failing call below is expected to answer
    /// 200 with flag false in the body rather than an HTTP error status.
    /// </summary>
    private static async Task<JToken> Post(TestHost host, string path, string json)
    {
        var response = await host.Client.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Swagger_document_lists_the_contract_services_v2_operations_and_each_WebApi_action_with_the_token_scheme()
    {
        // Each test starts its own host, and `await using` disposes it when the test ends.
        await using var host = await TestHost.StartAsync("OpenApi");

        var document = JObject.Parse(await host.Client.GetStringAsync("swagger/v2/swagger.json"));

        // The WebApi controller's actions keep the "{version}" placeholder in their paths, while
        // the contract service's operations appear under the fixed "/v2/Order/" prefix.
        Assert.NotNull(document["paths"]["/ApiKindsOrder/v{version}/Echo"]["post"]);
        Assert.NotNull(document["paths"]["/ApiKindsOrder/v{version}/Release"]["post"]);
        var release = document["paths"]["/v2/Order/Release"]["post"];
        Assert.NotNull(release);
        // The token scheme's header name has to match the "qt-rq-tk" header that WebApiKindTests
        // sends its token in.
        Assert.Equal("qt-rq-tk", (string)document["components"]["securitySchemes"]["Token"]["name"]);
        // the answer is documented wrapped in ApiResponseModel, the enum by its names
        var schemaId = (string)release["responses"]["200"]["content"]["application/json"]["schema"]["$ref"];
        // The $ref is a path such as "#/components/schemas/Name", so its last '/' segment is the
        // key of the wrapper schema under components/schemas.
        var wrapper = document["components"]["schemas"][schemaId.Split('/').Last()];
        Assert.NotNull(wrapper["properties"]["flag"]);
        Assert.NotNull(wrapper["properties"]["data"]);
        Assert.Equal(new[] { "Draft", "Released" }, document["components"]["schemas"]["OrderState"]["enum"].Select(x => (string)x));
    }

    [Fact]
    public async Task Service_call_answers_its_result_wrapped_or_bare_and_errors_in_the_v2_format()
    {
        await using var host = await TestHost.StartAsync("OpenApi");

        // Release answers wrapped: flag true and the order under data, with its State written by
        // enum name rather than by number.
        var wrapped = await Post(host, "v2/Order/Release", "{\"OrderNo\":\"SO-1\",\"Qty\":2}");
        Assert.True((bool)wrapped["flag"]);
        Assert.Equal("SO-1", (string)wrapped["data"]["OrderNo"]);
        Assert.Equal("Released", (string)wrapped["data"]["State"]);

        // Echo answers bare: the body is just a JSON string, so the quotes are trimmed instead of
        // parsing a wrapper.
        var bare = await host.Client.PostAsync("v2/Order/Echo", new StringContent("{\"OrderNo\":\"SO-1\",\"Qty\":2}", Encoding.UTF8, "application/json"));
        Assert.Equal("SO-1", (await bare.Content.ReadAsStringAsync()).Trim('"'));

        // OrderNo "LOCKED" makes the service fail; the expected errorMessage text is the one the
        // contract's service raises, and the answer still has status 200.
        var failed = await Post(host, "v2/Order/Release", "{\"OrderNo\":\"LOCKED\",\"Qty\":2}");
        Assert.False((bool)failed["flag"]);
        Assert.Equal("订单已锁定", (string)failed["errorMessage"]);

        // The body lacks OrderNo and has Qty 0, so validation is expected to name both fields in
        // one errorMessage.
        var invalid = await Post(host, "v2/Order/Release", "{\"Qty\":0}");
        Assert.False((bool)invalid["flag"]);
        Assert.Contains("OrderNo", (string)invalid["errorMessage"]);
        Assert.Contains("Qty", (string)invalid["errorMessage"]);
    }

    [Fact]
    public async Task File_redirect_and_status_results_pass_unwrapped_and_a_JsonResult_is_wrapped_by_its_value()
    {
        await using var host = await TestHost.StartAsync("OpenApi");
        // The OrderNo picks the kind of result Export gives: "FILE" a file, "SO-1" a redirect,
        // "GONE" a status code, "JSON" a JsonResult.
        Task<HttpResponseMessage> Export(string orderNo) =>
            host.Client.PostAsync("v2/Order/Export", new StringContent("{\"OrderNo\":\"" + orderNo + "\",\"Qty\":1}", Encoding.UTF8, "application/json"));

        var file = await Export("FILE");
        // The file result passes through untouched, keeping its own content type and its exact two
        // bytes.
        Assert.Equal("application/octet-stream", file.Content.Headers.ContentType.MediaType);
        Assert.Equal(new byte[] { 1, 2 }, await file.Content.ReadAsByteArrayAsync());
        var redirect = await Export("SO-1");
        Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
        Assert.Equal("/orders/SO-1", redirect.Headers.Location.OriginalString);
        Assert.Equal(HttpStatusCode.Gone, (await Export("GONE")).StatusCode);
        // A JsonResult is not sent as it stands; its value is put under data with flag true, like
        // any plain return value.
        var json = JToken.Parse(await (await Export("JSON")).Content.ReadAsStringAsync());
        Assert.True((bool)json["flag"]);
        Assert.Equal("JSON", (string)json["data"]["OrderNo"]);
    }

    /// <summary>
    /// Range(1, 10) makes the second line's Qty of 11 in the validation test invalid.
    /// </summary>
    public class Line
    {
        [Range(1, 10)]
        public int Qty { get; set; }
    }

    /// <summary>
    /// OrderNo is required, and each element of Lines is expected to be validated too, with its
    /// list index reported in the error.
    /// </summary>
    public class Order
    {
        [Required]
        public string OrderNo { get; set; }

        public List<Line> Lines { get; set; }
    }

    /// <summary>
    /// The test uses Save only as the action its descriptor points at; the method is never called.
    /// </summary>
    public void Save(Order order) { }

    /// <summary>
    /// The same invalid order must pass the filter here because this action carries
    /// DisableValidateInput.
    /// </summary>
    [DisableValidateInput]
    public void SaveUnchecked(Order order) { }

    /// <summary>
    /// Builds the context for the method named by `method` on this class. The argument is keyed
    /// "order", which matches the parameter name of both Save methods. The HttpContext is a fresh
    /// DefaultHttpContext, the filter list is empty and the controller is null.
    /// </summary>
    private static ActionExecutingContext Executing(string method, object argument)
    {
        var descriptor = new ControllerActionDescriptor
        {
            MethodInfo = typeof(OpenApiKindTests).GetMethod(method),
            ControllerTypeInfo = typeof(OpenApiKindTests).GetTypeInfo()
        };
        var actionContext = new ActionContext(new DefaultHttpContext(), new RouteData(), descriptor);
        return new ActionExecutingContext(actionContext, new List<IFilterMetadata>(), new Dictionary<string, object> { ["order"] = argument }, null);
    }

    [Fact]
    public void Input_validation_names_each_invalid_field_down_to_nested_lists_unless_disabled()
    {
        // The order has no OrderNo and its second line has Qty 11, so exactly two errors are
        // expected.
        var order = new Order { Lines = new List<Line> { new Line { Qty = 1 }, new Line { Qty = 11 } } };
        var filter = new ModelValidateAndConvertFilter();

        var error = Assert.Throws<BusinessException>(() => filter.OnActionExecuting(Executing(nameof(Save), order)));

        // Errors are joined with ';', so two errors split into two parts. The nested one is named
        // by its path with a zero-based index, here "Lines[1].Qty:".
        Assert.Equal(2, error.Message.Split(';').Length);
        Assert.Contains("OrderNo:", error.Message);
        Assert.Contains("Lines[1].Qty:", error.Message);
        // Neither of these calls may throw: the first is the action with validation disabled, the
        // second is a fully valid order.
        filter.OnActionExecuting(Executing(nameof(SaveUnchecked), order));
        filter.OnActionExecuting(Executing(nameof(Save), new Order { OrderNo = "SO-1", Lines = new List<Line> { new Line { Qty = 1 } } }));
    }
}
