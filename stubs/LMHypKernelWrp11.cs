// Stand-in for the WebCreator editor's wrapper assembly LMHypKernelWrp11, which can't be had here:
// it holds only the members that LMWebCreatorCommon calls.
using System.IO;

namespace LMHypKernelWrp11
{
    /// <summary>The editor's kernel over a site folder, or over one page of it.</summary>
    public class CLMKernel
    {
        private readonly string siteFolder;
        private readonly string pageFile;

        internal CLMKernel(string siteFolder, string pageFile)
        {
            this.siteFolder = siteFolder;
            this.pageFile = pageFile;
            WebPath = Path.Combine(siteFolder, "web");
        }

        // Plain settings of the stand-in: the edition, the version tag and the edit fonts.
        public bool JQueryMobile { get; set; }
        public string versionTag { get; set; } = "";
        public string EditFont { get; set; } = "DejaVu Serif";
        public string EditFontRef { get; set; } = "DejaVu Sans";
        public int EditFontSizeRef { get; set; } = 8;

        /// <summary>The folder where the site's exported pages lie.</summary>
        public string WebPath { get; }

        public bool isjQueryMobileVersion()
        {
            return JQueryMobile;
        }

        public string GetEditFont()
        {
            return EditFont;
        }

        public string GetEditFontRef()
        {
            return EditFontRef;
        }

        public int GetEditFontSizeRef()
        {
            return EditFontSizeRef;
        }

        public void GetObjectWrapped(out int objectWrapped)
        {
            objectWrapped = 0;
        }

        public string FileToAbsolutePath(string file)
        {
            return Path.Combine(siteFolder, file);
        }

        public object GetTempKernel(string pageFile)
        {
            return new CLMKernel(siteFolder, pageFile);
        }

        public void GetExportName(string pageFile, out string exportName)
        {
            exportName = Path.GetFileNameWithoutExtension(pageFile) + ".html";
        }

        public void GetCurrentHTMLName(out string name)
        {
            GetExportName(pageFile, out name);
        }

        public void SaveClick()
        {
        }

        public void DeactivateEvent()
        {
        }

        public void UnSelectAll()
        {
        }
    }
}
