/*
 * Holds the kernel, project, document, license and application folder for one open document, and
 * drives saving. A project save stores the project, regenerates lmcookiesbanner.js from the
 * project's cookie banner page, and then rebuilds the core JavaScript bundle through
 * JSBundleManager; any failure in that sequence is shown in a message box and not rethrown. The
 * banner generator reads the exported HTML page and its sibling .js and .css files and prefixes
 * element ids with LmCookiesBanner_ in the same way across all three. It then writes a script that
 * passes them to CookieAcceptation. Dispose releases the kernel state and the wrapped objects,
 * after which their properties are null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace LMWebCreatorCommon
{
    public class PageContext : IDisposable
    {
        private bool disposedValue;
        private readonly string betaSuffix;
        /// <summary>
        /// The project is bound to the same kernel object that the document returns, and the
        /// license file depends on the kernel's mobile flag: MC3.lic if it is set, WC8.lic
        /// otherwise.
        /// </summary>
        public PageContext(LMHypAppWRP11.CLMDocument document, Form form, string betaSuffix)
        {
            object kernel;
            document.GetKernel(out kernel);

            Kernel = (LMHypKernelWrp11.CLMKernel)kernel;
            Project = new LMHypAppWRP11.CLMProject();

            string t;
            Project.SetKernel(ref kernel);

            Document = document;
            this.betaSuffix = betaSuffix;
            // Version and folder come from the assembly that defines the passed form's type;
            // AppFolder is where JSBundleManager looks for the core bundle.
            Version = form.GetType().Assembly.GetName().Version;
            AppFolder = (new FileInfo(form.GetType().Assembly.Location)).Directory;

            if (Kernel.isjQueryMobileVersion())
            {
                t = "MC3.lic";
            }
            else
            {
                t = "WC8.lic";
            }
            License = new LMHypAppWRP11.CLMLicence();
            License.Init(t);
        }

        public LMHypKernelWrp11.CLMKernel Kernel { get; private set; }

        public LMHypAppWRP11.CLMProject Project { get; private set; }
        public LMHypAppWRP11.CLMDocument Document { get; private set; }

        public Version Version { get; }

        public System.IO.DirectoryInfo AppFolder { get; }
        public LMHypAppWRP11.CLMLicence License { get; }

        public void SavePageAndProject()
        {
            // Saves the current page through the kernel, then runs the full project save.
            Kernel.SaveClick();
            SaveProject();
        }

        public void SaveProject()
        {
            try
            {
                // If Project.Save throws, neither script is regenerated; if the banner build
                // throws, the core bundle is not rebuilt.
                Project.Save();
                BuildCookiesBanner();
                JSBundleManager.BuildCoreJS(this, betaSuffix);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving project: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void SavePage()
        {
            SavePage(Kernel);
        }

        public static void SavePage(LMHypKernelWrp11.CLMKernel kernel)
        {
            kernel.SaveClick();
        }

        #region Banner/Cookies

        /// <summary>
        /// Camel-case names, so BannerPage is written as bannerPage and BackColor as backColor.
        /// </summary>
        private static JsonSerializerSettings jsonSettings = new JsonSerializerSettings()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        private class CookiesOptions
        {
            public BannerPageOptions BannerPage { get; set; } = new BannerPageOptions();
            public IconOptions Icon { get; set; } = new IconOptions();
            public string BackColor { get; set; }
            public bool isMobile { get; set; }
        }
        private class BannerPageOptions
        {
            public string Html { get; set; } = "";
            public string Js { get; set; } = "";
            public string Css { get; set; } = "";
        }
        private class IconOptions
        {
            public string Position { get; set; }
            public string Tooltip { get; set; }
        }
        public void BuildCookiesBanner()
        {
            // Stays empty when no banner page is set or its file is missing; an empty
            // lmcookiesbanner.js is still written then, replacing any earlier banner.
            var lines = new List<string>();  
            if( !string.IsNullOrWhiteSpace(Project.CookieBannerPage) )
            {
                var filename = Kernel.FileToAbsolutePath(Project.CookieBannerPage);
                if(File.Exists(filename))
                {
                    // The temporary kernel opened on the banner page gives the name of its
                    // exported HTML file, which is then looked up in the web output folder.
                    var tempKernel = (LMHypKernelWrp11.CLMKernel)Kernel.GetTempKernel(filename);   
                    string exportFileName;
                    tempKernel.GetExportName(filename, out exportFileName);
                    string name;
                    tempKernel.GetCurrentHTMLName(out name);
                    filename = Path.Combine(Kernel.WebPath , name);

                    lines.Add("(function ($) {");

                    // If the exported HTML is missing or empty, the script holds only the jQuery
                    // wrapper and, when enabled, the acceptance call.
                    if (File.Exists(filename))
                    {
                        var htlines = File.ReadAllLines(filename);
                        if (htlines.Length > 0)
                        {
                            var options = new CookiesOptions();
                            // This opening line is completed by the serialized JSON line added
                            // below, forming one call over two lines.
                            lines.Add("if (CookieAcceptation.setCookieOptions) CookieAcceptation.setCookieOptions(");
                            BuildHtml(htlines, options);
                            // The .js and .css siblings are read only for an .html export, because
                            // their names are made by replacing that extension.
                            if (filename.EndsWith(".html"))
                            {
                                // Both calls reassign htlines through ref, so the banner HTML has
                                // to be built from the original lines before them.
                                BuildJs(Kernel, filename, ref htlines, options);
                                BuildCss(filename, ref htlines, options);
                            }
                            options.isMobile = Kernel.isjQueryMobileVersion();
                            options.Icon.Position = Project.CookieIconPosition;
                            options.Icon.Tooltip = Project.CookieIconTooltip;
                            lines.Add(JsonConvert.SerializeObject(options, jsonSettings) + ");");
                            // A second statement for scripts where setCookieOptions is not
                            // defined, passing the same content as separate string arguments.
                            lines.Add(BuildBefore80023(htlines, options));
                        }
                    }
                    if(Project.ShowCookieBannerOnEveryPage != 0)
                    {
                        // Emitted whenever the project flag is nonzero, even if the exported HTML
                        // was missing.
                        lines.Add("CookieAcceptation.isAccepted('ALL');");
                    }

                    lines.Add("})(jQuery);");
                }
            }
            // Overwrites the file on every save.
            File.WriteAllLines(Path.Combine(Kernel.WebPath, "lmcookiesbanner.js"), lines);
        }
        /// <summary>
        /// Each part is embedded in a single-quoted JavaScript string: quotes become \' and line
        /// breaks \n, so it's becomes it\'s. BackColor is inserted as it is, and isMobile becomes
        /// true or false.
        /// </summary>
        static private string BuildBefore80023(string[] lines, CookiesOptions options)
        {
            return "if (!CookieAcceptation.setCookieOptions) CookieAcceptation.setCookieBannerPage('"
                + options.BannerPage.Html.Replace("'", "\\'").Replace(Environment.NewLine, "\\n")
                + "','"
                + options.BannerPage.Js.Replace("'", "\\'").Replace(Environment.NewLine, "\\n")
                + "','"
                + options.BannerPage.Css.Replace("'", "\\'").Replace(Environment.NewLine, "\\n")
                + "','"
                + options.BackColor
                + "',"
                + options.isMobile.ToString().ToLower() + ");";
        }

        static private void BuildHtml(string[] lines, CookiesOptions options)
        {
            foreach (var line in lines)
            {
                // Single-line script elements are dropped; scripts spread over several lines are
                // kept.
                if (!(line.StartsWith("<script") && line.EndsWith("</script>")))
                {
                    // <div id='ok'> becomes <div id='LmCookiesBanner_ok'>, and data-theme values
                    // get the same prefix, matching the renaming done in BuildJs and BuildCss.
                    options.BannerPage.Html += line.Replace(" id='", " id='LmCookiesBanner_").Replace(" id=\"", " id=\"LmCookiesBanner_").Replace(" data-theme=\"", " data-theme=\"LmCookiesBanner_").Replace(" data-theme='", " data-theme='LmCookiesBanner_") + Environment.NewLine;
                }
            }
        }

        private void BuildJs(LMHypKernelWrp11.CLMKernel kernel, string fileName, ref string[] lines, CookiesOptions options)
        {
            var filename = fileName.Replace(".html", ".js");
            if (File.Exists(filename))
            {
                lines = File.ReadAllLines(filename);
                // Mobile pages keep every line, prefixing ids in getElementById calls, quoted #
                // selectors and id attributes.
                if(Kernel.isjQueryMobileVersion())
                {
                    foreach (var line0 in lines)
                    {
                        options.BannerPage.Js += line0.Replace("document.getElementById('", "document.getElementById('LmCookiesBanner_").Replace("\"#", "\"#LmCookiesBanner_").Replace("'#", "'#LmCookiesBanner_").Replace("id=\"", "id=\"LmCookiesBanner_").Replace("id='", "id='LmCookiesBanner_") + Environment.NewLine;
                    }
                }
                else
                {
                    // Other pages keep only the lines from the first line that is exactly try {
                    // onward.
                    var isRelevant = false;
                    foreach (var line0 in lines)
                    {
                        var line = line0;
                        if (!isRelevant)
                        {
                            if (line != "try {") continue;
                            isRelevant = true;
                        }
                        if (line.StartsWith("LMObjects[objindex++]"))
                        {
                            // Searches from index 26 for the first (" and inserts the prefix after
                            // the quote, so ("name" becomes ("LmCookiesBanner_name".
                            var index = line.IndexOf("(\"", 26) ;
                            line = line.Insert(index +2, "LmCookiesBanner_");
                        }
                        options.BannerPage.Js += line + Environment.NewLine;
                    }
                }
            }
        }

        /// <summary>
        /// Lines before the first # rule are dropped from the CSS; among them, a line starting with
        /// background-color: sets BackColor, the last one winning, so background-color: #fff; gives
        /// #fff.
        /// </summary>
        private static void BuildCss(string fileName, ref string[] lines, CookiesOptions options)
        {
            var filename = fileName.Replace(".html", ".css");
            var bkColor = "";

            if (File.Exists(filename))
            {
                lines = File.ReadAllLines(filename);
                bool isRelevant = false;
                var eltId = "";
                foreach (var line in lines)
                {
                    var newline = line;

                    if (newline.StartsWith("#"))
                    {
                        // #Cookie_Container { gives the id Cookie, and the line becomes
                        // #LmCookiesBanner_Cookie_Container {; occurrences of -Cookie are renamed
                        // the same way.
                        eltId = newline.Split(new char[] { ' ', '{', ':' }, StringSplitOptions.RemoveEmptyEntries)[0].Substring(1);

                        if (eltId.EndsWith("_Container"))
                            eltId = eltId.Substring(0, eltId.Length - "_Container".Length);

                        newline = newline.Replace("#" + eltId, "#LmCookiesBanner_" + eltId).Replace("-" + eltId, "-LmCookiesBanner_" + eltId);
                        isRelevant = true;
                    }
                    else if (isRelevant)
                    {
                        // Lines after a rule are renamed with the id of the latest # line.
                        newline = newline.Replace("#" + eltId, "#LmCookiesBanner_" + eltId).Replace("-" + eltId, "-LmCookiesBanner_" + eltId);
                    }
                    else
                    {
                        if (newline.StartsWith("background-color:"))
                        {
                            bkColor =  newline.Replace("background-color:", "").Replace(";","").Trim();
                        }
                        continue;
                    }
                    options.BannerPage.Css += newline + Environment.NewLine;
                }
            }
            // Empty when the CSS file is missing or has no such line.
            options.BackColor = bkColor;
        }
        #endregion

        #region IDisposable

        /// <summary>
        /// Only the explicit Dispose path releases anything; the class has no finalizer, so a call
        /// with disposing false only marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Kernel.DeactivateEvent();
                    Kernel.UnSelectAll();
                    Project.Dispose();
                    Document.Dispose();

                    // Kernel, Project and Document are null afterwards, so any save or banner
                    // method called later throws.
                    Project = null;
                    Kernel = null;
                    Document = null;
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
