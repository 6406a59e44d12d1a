// Example of LMWebCreatorCommon: it plays the WebCreator editor's part, with the editor's stand-in from stubs/.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using LMWebCreatorCommon;

namespace LMWebCreatorExample
{
    /// <summary>A dialog of the editor: a text box, a property grid and a 22x22 image button that saves the page and the project.</summary>
    public class ExampleDialog : BaseForm
    {
        private readonly TextBox text = new TextBox { Location = new Point(8, 8), Width = 250 };
        private readonly PropertyGrid grid = new PropertyGrid { Location = new Point(8, 40), Size = new Size(280, 220) };

        public ExampleDialog()
        {
            var images = new ImageList();
            var image = new Bitmap(16, 16);
            using (var graphics = Graphics.FromImage(image))
                graphics.FillRectangle(Brushes.SteelBlue, 2, 2, 12, 12);
            images.Images.Add(image);

            // A 22x22 button with an image gets its image painted by the library, and a grey copy
            // of it while disabled.
            var save = new Button { Location = new Point(266, 8), Size = new Size(22, 22), ImageList = images, ImageIndex = 0 };
            save.Click += (sender, e) => m_context.SavePageAndProject();
            Controls.AddRange(new Control[] { text, save, grid });
            ClientSize = new Size(296, 268);
            Text = "LMWebCreatorCommon example";
        }

        public void Open(PageContext context)
        {
            text.Text = context.Kernel.WebPath;
            grid.SelectedObject = context.Project;
            // Initalize comes after the constructor has added the controls, so the text box and
            // the grid get the edit font.
            Initalize(context);
        }
    }

    public static class Program
    {
        /// <summary>
        /// Windows Forms and the message boxes it may show need a single-threaded apartment on the
        /// main thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Only the site folder is required; exit code 2 marks a wrong call.
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: LMWebCreatorExample <site folder> [start page] [cookie banner page]");
                return 2;
            }

            // The editor opens its document on the site and hands it to the library with the calling dialog.
            var document = new LMHypAppWRP11.CLMDocument(Path.GetFullPath(args[0]));
            // The usings unwind in reverse, so the context is disposed before the dialog.
            using (var dialog = new ExampleDialog())
            using (var context = new PageContext(document, dialog, null))
            {
                if (args.Length > 1) context.Project.startPage = args[1];
                if (args.Length > 2) context.Project.CookieBannerPage = args[2];

                // Saving writes lmpres plus the kernel's versionTag, then .js, and
                // lmcookiesbanner.js into WebPath. Without a banner page the banner file is
                // written empty.
                context.SaveProject();
                Console.WriteLine("Written: " + Path.Combine(context.Kernel.WebPath, "lmpres" + context.Kernel.versionTag + ".js"));
                Console.WriteLine("Written: " + Path.Combine(context.Kernel.WebPath, "lmcookiesbanner.js"));

                // Shown until it is closed; closing disposes the context.
                dialog.Open(context);
                Application.Run(dialog);
            }
            return 0;
        }
    }
}
