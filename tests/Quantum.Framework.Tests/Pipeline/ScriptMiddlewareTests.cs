/*
 * Starts a host under a system id, puts a page script for Base/DynamicList into the shared cache
 * under that id, and reads the page back. TMS gets the script appended, while SCM gets none even
 * though a script is cached for it too.
 */
using Quantum.FrameWorkCore.Cache;
using Xunit;

namespace Quantum.Framework.Tests.Pipeline;

/// <summary>
/// ScriptMiddleware appends the page script kept in the shared cache (Redis) to HTML pages of the systems it names.
/// </summary>
public class ScriptMiddlewareTests
{
    private const string Script = "window.pageScriptLoaded = true;";

    private static async Task<string> DynamicListPage(string sysId)
    {
        await using var host = await TestHost.StartAsync(sysId: sysId);
        // Set after the start and before the request. The key is the system id plus _PageJsCache,
        // and it maps a page path to its script.
        CacheManager.GetCache().Set(sysId + "_PageJsCache", new Dictionary<string, string> { ["Base/DynamicList"] = Script });
        try
        {
            var response = await host.Client.GetAsync("Base/DynamicList?typeName=x");
            // Only HTML answers are expected to receive the script.
            Assert.StartsWith("text/html", response.Content.Headers.ContentType.ToString());
            return await response.Content.ReadAsStringAsync();
        }
        finally
        {
            // Cleared in finally so the cached script cannot reach later tests; the host is
            // disposed after this.
            CacheManager.GetCache().Set<string>(sysId + "_PageJsCache", null);
        }
    }

    [Fact]
    public async Task The_cached_script_is_appended_to_an_html_page_of_a_named_system_and_other_systems_get_no_script()
    {
        var page = await DynamicListPage("TMS");
        // The script comes at the very end, inside a script element with a CDATA guard and CRLF
        // line breaks.
        Assert.EndsWith("<script>\r\n// <![CDATA[\r\n" + Script + "\r\n//]]>\r\n</script>", page);

        Assert.DoesNotContain(Script, await DynamicListPage("SCM"));
    }
}
