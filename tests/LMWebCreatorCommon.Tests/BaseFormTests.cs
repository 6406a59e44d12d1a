/*
 * Checks BaseForm through TestDialog, which exposes its protected Initalize and NextTab. The tests
 * cover the edit font given to nested controls, the fitted font size, focus moving on from a full
 * text box, the thread InvokeOrNot runs on, and the FormLanguage choices. Each test builds its own
 * dialog, and those needing a site open one with TestSite and dispose it.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LMWebCreatorCommon;
using Xunit;

public class BaseFormTests
{
    [Fact]
    public void Initalize_gives_nested_text_boxes_and_property_grids_the_edit_font()
    {
        using (var context = TestSite.Open(TestSite.Create()))
        using (var dialog = new TestDialog())
        {
            // The text box sits inside a panel, so the check proves that Initalize reaches
            // controls below the dialog's direct children.
            var text = new TextBox();
            var panel = new Panel();
            panel.Controls.Add(text);
            var grid = new PropertyGrid();
            dialog.Controls.Add(panel);
            dialog.Controls.Add(grid);

            dialog.Init(context);

            // The expected size is computed the same way Initalize is checked against: from the
            // kernel's reference font, edit font and reference size.
            var size = BaseForm.GetEditFontSize(context.Kernel.EditFontRef, context.Kernel.EditFont, context.Kernel.EditFontSizeRef);
            foreach (Control control in new Control[] { text, grid })
            {
                Assert.Equal(context.Kernel.EditFont, control.Font.Name);
                Assert.Equal(size, control.Font.Size);
            }
        }
    }

    [Fact]
    public void GetEditFontSize_is_the_largest_size_no_taller_than_the_reference()
    {
        // The size is bounded from both sides: a text box in the edit font at that size is no
        // taller than one in the reference font at 14, and 0.75 point more already makes it
        // taller.
        var size = BaseForm.GetEditFontSize("DejaVu Sans", "DejaVu Serif", 14);

        using (var reference = new TextBox { Font = new System.Drawing.Font("DejaVu Sans", 14) })
        using (var fits = new TextBox { Font = new System.Drawing.Font("DejaVu Serif", size) })
        using (var larger = new TextBox { Font = new System.Drawing.Font("DejaVu Serif", size + 0.75f) })
        {
            Assert.True(fits.Height <= reference.Height);
            Assert.True(larger.Height > reference.Height);
        }
    }

    [Fact]
    public void NextTab_moves_focus_only_when_the_text_box_is_full()
    {
        using (var dialog = new TestDialog())
        {
            var from = new TextBox { MaxLength = 4, Text = "123" };
            var to = new TextBox { Text = "56" };
            dialog.Controls.Add(from);
            dialog.Controls.Add(to);
            // The dialog is shown so that Focus takes effect and ActiveControl follows it.
            dialog.Show();
            from.Focus();

            // "123" is 3 characters of MaxLength 4, so the box isn't full and focus stays.
            dialog.Next(from, to);
            Assert.Same(from, dialog.ActiveControl);

            from.Text = "1234";
            dialog.Next(from, to);
            Assert.Same(to, dialog.ActiveControl);
            // After moving on, the whole text of the target is selected: "56" gives a length of 2.
            Assert.Equal(2, to.SelectionLength);
        }
    }

    [Fact]
    public void InvokeOrNot_runs_the_action_on_the_forms_thread()
    {
        using (var dialog = new TestDialog())
        {
            dialog.Show();
            int thread = 0;
            // The call is made from a pool thread. While it runs, the test thread pumps messages,
            // which lets a call marshalled to the form's thread go through instead of waiting
            // forever.
            var call = Task.Run(() => dialog.InvokeOrNot(() => thread = Thread.CurrentThread.ManagedThreadId));
            while (!call.IsCompleted) Application.DoEvents();

            // The action ran on the test thread, the one that created the dialog's handle.
            Assert.Equal(Thread.CurrentThread.ManagedThreadId, thread);
        }
    }

    [Fact]
    public void FormLanguage_offers_the_invariant_culture_then_fr_de_es_nl()
    {
        // The choices are read from the property's type converter, as a property grid reads them.
        var property = TypeDescriptor.GetProperties(typeof(TestDialog))["FormLanguage"];

        var names = property.Converter.GetStandardValues(null).Cast<CultureInfo>().Select(c => c.Name).ToList();
        Assert.Equal("", names[0]);
        // Only the first entry's place is fixed; the other four are sorted before comparing, so
        // they may come in any order.
        Assert.Equal(new[] { "de", "es", "fr", "nl" }, names.Skip(1).OrderBy(n => n));
    }
}
