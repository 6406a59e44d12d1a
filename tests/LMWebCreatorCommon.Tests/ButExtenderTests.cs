/*
 * Paints a 22x22 image button of an initialised BaseForm to a bitmap and reads single pixels,
 * checking the focused look and the grey look when disabled.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

public class ButExtenderTests
{
    private static Color PixelOf(Control control, int x, int y)
    {
        // DrawToBitmap renders the control at its own size. The bitmap is disposed once the pixel,
        // a Color value, has been read.
        using (var bitmap = new Bitmap(control.Width, control.Height))
        {
            control.DrawToBitmap(bitmap, new Rectangle(0, 0, control.Width, control.Height));
            return bitmap.GetPixel(x, y);
        }
    }

    [Fact]
    public void A_22x22_image_button_paints_its_image_focused_and_a_grey_copy_disabled()
    {
        using (var context = TestSite.Open(TestSite.Create()))
        using (var dialog = new TestDialog())
        using (var images = new ImageList())
        {
            var image = new Bitmap(16, 16);
            using (var graphics = Graphics.FromImage(image)) graphics.Clear(Color.Red);
            images.Images.Add(image);
            var button = new Button { Size = new Size(22, 22), ImageList = images, ImageIndex = 0 };
            dialog.Controls.Add(button);
            dialog.Init(context);
            dialog.Show();
            button.Focus();

            // Point (10,10) lies inside the 16-pixel red image wherever it sits in the 22-pixel
            // button, since 22 - 16 leaves at most 6 pixels before it. The column at x = 1 is
            // expected in ControlDark.
            Assert.Equal(Color.Red.ToArgb(), PixelOf(button, 10, 10).ToArgb());
            Assert.Equal(SystemColors.ControlDark.ToArgb(), PixelOf(button, 1, 10).ToArgb());

            button.Enabled = false;
            // The grey of red: 255 * 54 / 255 + 97.
            Assert.Equal(Color.FromArgb(151, 151, 151).ToArgb(), PixelOf(button, 10, 10).ToArgb());
        }
    }
}
