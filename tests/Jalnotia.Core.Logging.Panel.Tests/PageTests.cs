/*
 * Fetches the login page and the panel page and checks that the title, the error notice and the
 * mount path are filled into the HTML, encoded, with no template markers left over. The panel's
 * script is loaded from its assets path, and asset names that are unknown or that contain an
 * encoded slash or backslash are answered with 404.
 */
using System.Net;

namespace Jalnotia.Core.Logging.Panel.Tests;

public class PageTests
{
    [Fact]
    public async Task TheLoginPageCarriesTheTitleAndTheNoticeEncoded()
    {
        await using var host = await PanelHost.StartAsync(PanelHost.Settings(("PEACHLOGS_TITLE", "Ops & <Dev>")));

        // The notice comes from the query string, so it is encoded before it is written into the
        // page.
        var html = await host.Client.GetStringAsync("/logs/login?error=" + Uri.EscapeDataString("<script>x</script>"));

        Assert.Contains("<h1>Ops &amp; &lt;Dev&gt;</h1>", html);
        Assert.Contains("&lt;script&gt;x&lt;/script&gt;", html);
        Assert.DoesNotContain("<script>x", html);
        Assert.Contains("action=\"/logs/login\"", html);
        // No template placeholder is left unfilled.
        Assert.DoesNotContain("{{", html);
    }

    [Fact]
    public async Task ThePanelPageIsFilledInAndItsScriptLoadsFromAssets()
    {
        await using var host = await PanelHost.StartSignedInAsync(PanelHost.Settings());

        var html = await host.Client.GetStringAsync("/logs/");
        Assert.Contains("data-base=\"/logs\"", html);
        Assert.Contains("action=\"/logs/logout\"", html);
        Assert.DoesNotContain("{{", html);

        // The script is found by its src attribute, so the test does not depend on the asset's
        // exact name.
        var script = System.Text.RegularExpressions.Regex.Match(html, "<script src=\"([^\"]+)\"").Groups[1].Value;
        Assert.StartsWith("/logs/assets/", script);
        using var response = await host.Client.GetAsync(script);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("text/javascript", response.Content.Headers.ContentType?.MediaType);
        Assert.Contains("api('context')", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AnUnknownOrPathShapedAssetIs404()
    {
        await using var host = await PanelHost.StartAsync(PanelHost.Settings());

        // An encoded slash and an encoded backslash are each refused, as is a name with no asset
        // behind it.
        foreach (var name in new[] { "missing.js", "..%2Fpanel.js", "%5Cpanel.js" })
        {
            using var response = await host.Client.GetAsync("/logs/assets/" + name);
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }
    }
}
