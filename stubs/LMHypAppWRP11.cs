// Stand-in for the WebCreator editor's wrapper assembly LMHypAppWRP11, which can't be had here:
// it holds only the members that LMWebCreatorCommon calls. The licence always refuses.
using LMHypKernelWrp11;

namespace LMHypAppWRP11
{
    /// <summary>The editor's open document, opened on a site folder.</summary>
    public class CLMDocument
    {
        private readonly CLMKernel kernel;

        public CLMDocument(string siteFolder)
        {
            kernel = new CLMKernel(siteFolder, null);
        }

        public void GetKernel(out object kernel)
        {
            kernel = this.kernel;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>The site's project: its properties are plain settings.</summary>
    public class CLMProject
    {
        public string startPage { get; set; }
        public string CookieBannerPage { get; set; }
        public string CookieIconPosition { get; set; }
        public string CookieIconTooltip { get; set; }
        /// <summary>Non-zero is on.</summary>
        public int ShowCookieBannerOnEveryPage { get; set; }

        public void SetKernel(ref object kernel)
        {
        }

        public void Save()
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>The editor's licence: this stand-in always refuses, whatever file, setting or date.</summary>
    public class CLMLicence
    {
        public void Init(string licenceFile)
        {
        }

        public int IsValid(int option)
        {
            return 0;
        }
    }
}
