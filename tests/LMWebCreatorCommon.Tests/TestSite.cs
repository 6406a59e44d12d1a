using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using LMWebCreatorCommon;
using Xunit;

// The tests share the bundles of the output folder and Windows Forms: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A dialog of the editor: a BaseForm subclass, as the editor's dialogs are.</summary>
public class TestDialog : BaseForm
{
    /// <summary>
    /// These expose BaseForm's protected members to the tests.
    /// </summary>
    public void Init(PageContext context) { Initalize(context); }
    public void Next(TextBox from, TextBox to) { NextTab(from, to); }
}

/// <summary>A site folder, with its web folder, opened by the editor's stand-in document.</summary>
public static class TestSite
{
    public static string Create()
    {
        // Each test gets a fresh folder, with the web folder where exported pages go.
        var folder = Path.Combine(Path.GetTempPath(), "lmsite-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "web"));
        return folder;
    }

    public static PageContext Open(string folder, bool jQueryMobile = false)
    {
        var document = new LMHypAppWRP11.CLMDocument(folder);
        object kernel;
        document.GetKernel(out kernel);
        ((LMHypKernelWrp11.CLMKernel)kernel).JQueryMobile = jQueryMobile;
        return new PageContext(document, new TestDialog(), null);
    }

    /// <summary>Runs the action; returns the text of the message box that it showed, closed at once, or null.</summary>
    public static string MessageShownBy(Action action)
    {
        string text = null;
        // A Windows Forms timer ticks on this thread, inside the modal loop of any message box the
        // action opens.
        using (var timer = new Timer { Interval = 50 })
        {
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms)
                {
                    // Mono's message box keeps its text in this field.
                    var field = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    // Other open forms, such as dialogs, lack the field and are skipped.
                    if (field == null) continue;
                    text = (string)field.GetValue(form);
                    form.Close();
                    return;
                }
            };
            timer.Start();
            // A message box blocks here until the tick closes it. Without one, the action ends and
            // the timer is disposed unused.
            action();
        }
        return text;
    }
}
