using System;
using System.IO;
using System.Linq;
using System.Text;
using LMWebCreatorCommon;
using Newtonsoft.Json.Linq;
using Xunit;

public class PageContextTests
{
    private static string Web(string site, string file) => Path.Combine(site, "web", file);

    // A cookie banner page of two elements, as the editor exports it.
    private static void WriteBannerPage(string site, string js)
    {
        // The .page file only has to exist. Its exported name, cookies.html, comes from the
        // kernel's GetExportName, which swaps the extension.
        File.WriteAllText(Path.Combine(site, "cookies.page"), "");
        File.WriteAllLines(Web(site, "cookies.html"), new[] {
            "<div id=\"Text1\">We use cookies.</div>",
            "<button id='Button1'>OK</button>",
            "<script src=\"cookies.js\"></script>" });
        File.WriteAllText(Web(site, "cookies.js"), js);
        // The body rule supplies the banner's back colour and is left out of its CSS; the two id
        // rules are carried over with prefixed ids.
        File.WriteAllLines(Web(site, "cookies.css"), new[] {
            "body {",
            "background-color: #fafafa;",
            "}",
            "#Text1 { color: #333; }",
            "#Button1_Container { left: 10px; }" });
    }

    private static JObject BannerOptions(string[] lines)
    {
        // The third line holds the options object followed by two more characters, which are cut
        // off so the rest parses as JSON.
        var json = lines[2];
        return JObject.Parse(json.Substring(0, json.Length - 2));
    }

    [Fact]
    public void Opening_takes_the_documents_kernel_and_the_callers_assembly()
    {
        var document = new LMHypAppWRP11.CLMDocument(TestSite.Create());
        object kernel;
        document.GetKernel(out kernel);
        var form = new TestDialog();

        using (var context = new PageContext(document, form, null))
        {
            Assert.Same(kernel, context.Kernel);
            Assert.Same(document, context.Document);
            Assert.NotNull(context.Project);
            Assert.NotNull(context.License);
            // Version and AppFolder come from the assembly of the form passed in, here the test
            // assembly.
            Assert.Equal(typeof(TestDialog).Assembly.GetName().Version, context.Version);
            Assert.Equal(Path.GetDirectoryName(typeof(TestDialog).Assembly.Location), context.AppFolder.FullName);
        }
    }

    [Fact]
    public void SavePageAndProject_writes_the_core_js_and_an_empty_banner_without_a_banner_page()
    {
        var site = TestSite.Create();
        using (var context = TestSite.Open(site))
        {
            // Null means no message box was shown during the save.
            Assert.Null(TestSite.MessageShownBy(context.SavePageAndProject));
        }

        Assert.True(File.Exists(Web(site, "lmpres.js")));
        // Without a banner page the banner file is still written, but empty.
        Assert.Equal("", File.ReadAllText(Web(site, "lmcookiesbanner.js")));
    }

    [Fact]
    public void SaveProject_builds_the_banner_from_the_exported_page()
    {
        var site = TestSite.Create();
        WriteBannerPage(site, string.Join("\n",
            "var objindex = 0;",
            "try {",
            "LMObjects[objindex++] = new LMObject(\"Text1\", 1);",
            "LMObjects[objindex++] = new LMObject(\"Button1\", 2);",
            "} catch (e) {}"));
        using (var context = TestSite.Open(site))
        {
            context.Project.CookieBannerPage = "cookies.page";
            context.Project.CookieIconPosition = "bottom-left";
            context.Project.CookieIconTooltip = "Cookies";
            context.Project.ShowCookieBannerOnEveryPage = 1;
            Assert.Null(TestSite.MessageShownBy(context.SaveProject));
        }

        var lines = File.ReadAllLines(Web(site, "lmcookiesbanner.js"));
        Assert.Equal("(function ($) {", lines[0]);
        Assert.Equal("CookieAcceptation.isAccepted('ALL');", lines[lines.Length - 2]);
        Assert.Equal("})(jQuery);", lines.Last());
        var options = BannerOptions(lines);
        var html = (string)options["bannerPage"]["html"];
        Assert.Contains("<div id=\"LmCookiesBanner_Text1\">", html);
        Assert.Contains("<button id='LmCookiesBanner_Button1'>", html);
        Assert.DoesNotContain("<script", html);
        var js = (string)options["bannerPage"]["js"];
        // The exported script's first line, the objindex declaration, is dropped, so the kept
        // script begins at try.
        Assert.StartsWith("try {", js);
        Assert.Contains("new LMObject(\"LmCookiesBanner_Button1\", 2);", js);
        var css = (string)options["bannerPage"]["css"];
        // Only the two id rules remain, each ending in \n, with the ids prefixed and the
        // _Container suffix kept.
        Assert.Equal("#LmCookiesBanner_Text1 { color: #333; }\n#LmCookiesBanner_Button1_Container { left: 10px; }\n", css);
        Assert.Equal("#fafafa", (string)options["backColor"]);
        Assert.Equal("bottom-left", (string)options["icon"]["position"]);
        Assert.Equal("Cookies", (string)options["icon"]["tooltip"]);
        Assert.False((bool)options["isMobile"]);
        // The line after the options is expected to hand the banner page on through
        // setCookieBannerPage.
        Assert.Contains("setCookieBannerPage('", lines[3]);
        Assert.True(File.Exists(Web(site, "lmpres.js")));
    }

    [Fact]
    public void The_jQuery_Mobile_edition_rewrites_the_banner_ids_and_reads_mccore()
    {
        var site = TestSite.Create();
        // Ids are rewritten alike inside a jQuery selector and inside a getElementById string.
        WriteBannerPage(site, "$(\"#Button1\").click(function () { document.getElementById('Text1').hidden = true; });");
        using (var context = TestSite.Open(site, jQueryMobile: true))
        {
            context.Project.CookieBannerPage = "cookies.page";
            Assert.Null(TestSite.MessageShownBy(context.SaveProject));
        }

        var banner = File.ReadAllLines(Web(site, "lmcookiesbanner.js"));
        var options = BannerOptions(banner);
        Assert.Equal("$(\"#LmCookiesBanner_Button1\").click(function () { document.getElementById('LmCookiesBanner_Text1').hidden = true; });\n",
            (string)options["bannerPage"]["js"]);
        Assert.True((bool)options["isMobile"]);
        // The mobile banner lacks the isAccepted call that the desktop banner has as its
        // next-to-last line.
        Assert.DoesNotContain("isAccepted", banner.Last(l => l != "})(jQuery);"));
        var core = File.ReadAllText(Web(site, "lmpres.js"));
        // The mobile edition takes its core from mccore.js instead of wccore.js and gets no expiry
        // check.
        Assert.Contains("Placeholder for mccore.js", core);
        Assert.DoesNotContain("SetBaseColor", core);
    }

    // Runs with the output folder's wccore.js replaced (or removed, for null), then puts it back.
    private static void WithBundle(byte[] bundle, Action action)
    {
        // The bundle lies beside the test assembly. ReadAllBytes throws if it is missing, so the
        // file must exist before the swap.
        var path = Path.Combine(Path.GetDirectoryName(typeof(TestDialog).Assembly.Location), "wccore.js");
        var saved = File.ReadAllBytes(path);
        try
        {
            if (bundle == null) File.Delete(path); else File.WriteAllBytes(path, bundle);
            action();
        }
        finally
        {
            // The original is written back even when the action fails; because tests run one at a
            // time, no other test sees the swapped file.
            File.WriteAllBytes(path, saved);
        }
    }

    [Fact]
    public void BuildCoreJS_writes_the_header_the_bundle_without_BOM_and_CRLF_and_the_expiry_check()
    {
        var site = TestSite.Create();
        // The bundle starts with a UTF-8 BOM and uses CRLF line ends, and the output must carry
        // over neither.
        WithBundle(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("var a = 1;\r\nvar b = 2;\r\n")).ToArray(), () =>
        {
            using (var context = TestSite.Open(site))
            {
                // versionTag "11" names the output lmpres11.js. The start page becomes pub_home
                // with "./" before it, and "beta 2" becomes the second comment line of the header.
                context.Kernel.versionTag = "11";
                context.Project.startPage = "index.html";
                JSBundleManager.BuildCoreJS(context, "beta 2");
            }
        });

        var bytes = File.ReadAllBytes(Web(site, "lmpres11.js"));
        // The output has exactly one BOM, at its start; the search for U+FEFF after it shows that
        // the bundle's own BOM is not copied.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
        var text = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        Assert.StartsWith("//Copyright DALSATIX 1999 - 2025\n//beta 2\n\nvar pub_home = \"./index.html\";\n\nvar a = 1;\nvar b = 2;\n", text);
        Assert.DoesNotContain("\r", text);
        Assert.Equal(-1, text.IndexOf('\uFEFF'));
        // The stand-in's licence always refuses: the expiry check stays.
        Assert.Contains("function SetBaseColor(r,g,b){var m=r-1002-1;", text);
        Assert.Contains("alert(RES_TIMEOUT);}", text);
    }

    [Fact]
    public void A_missing_bundle_or_context_is_an_error_that_SaveProject_shows()
    {
        // A null context is refused before any bundle is read.
        Assert.Throws<ArgumentNullException>(() => JSBundleManager.BuildCoreJS(null, null));
        WithBundle(null, () =>
        {
            using (var context = TestSite.Open(TestSite.Create()))
            {
                // Without wccore.js BuildCoreJS throws, and SaveProject catches that and shows it
                // in a message box beginning "Error saving project: ".
                Assert.Throws<InvalidOperationException>(() => JSBundleManager.BuildCoreJS(context, null));
                Assert.StartsWith("Error saving project: ", TestSite.MessageShownBy(context.SaveProject));
            }
        });
    }

    [Fact]
    public void Dispose_releases_the_editors_objects_once()
    {
        var context = TestSite.Open(TestSite.Create());
        // After Dispose, the context's Kernel, Project and Document are null, and a second Dispose
        // must not throw.
        context.Dispose();

        Assert.Null(context.Kernel);
        Assert.Null(context.Project);
        Assert.Null(context.Document);
        context.Dispose();
    }
}
