/*
 * Owner-draws a flat image button. Construction hooks the button's Paint and mouse events and
 * tracks the hover state. Each paint draws the ImageList image with a hover fill and a focus
 * frame, and uses a grayed copy of the image when the button is disabled. Painting is only taken
 * over when an ImageList and an ImageIndex are set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public class ButExtender
{
    private Button _but;
    private Bitmap _bmpdisable;
    private bool _mouseover;
    
    public ButExtender(Button b)
    {
        _but = b;
        _but.Paint += new PaintEventHandler(But_Paint);
        _but.MouseEnter += new EventHandler(But_MouseEnter);
        _but.MouseLeave += new EventHandler(But_MouseLeave);            
    }
    /// <summary>
    /// Turns each non-transparent pixel into an opaque gray with b = R*54/255 + G*66/255 + B*9/255
    /// + 97, truncated; black gives 97 and white 226, so b stays within 0..255. Fully transparent
    /// pixels are kept.
    /// </summary>
    private void CreateBitmapDisable(Image img)
    {
        _bmpdisable = new Bitmap(img);
        for (int i = 0; i < _bmpdisable.Width; i++)
            for (int j = 0; j < _bmpdisable.Height; j++)
            {
                Color pixel = _bmpdisable.GetPixel(i, j);
                if (pixel.A != 0)
                {
                    int b = (int)(pixel.R * 54.0 / 255.0 + pixel.G * 66.0 / 255.0 + pixel.B * 9.0 / 255.0 + 97.0);
                    pixel = Color.FromArgb(b, b, b);
                    _bmpdisable.SetPixel(i, j, pixel);
                }
            }
    }
    
    private void But_Paint(object sender, PaintEventArgs e)
    {
        // Without an image, the default button painting is left as it is.
        if (_but.ImageList == null || _but.ImageIndex == -1) return;
        Color customcolor = Color.FromArgb(SystemColors.Control.R - 15, SystemColors.Control.G - 15, SystemColors.Control.B - 15);
        e.Graphics.Clear(SystemColors.Control); 

        if (_mouseover)
            e.Graphics.FillRectangle(new SolidBrush(customcolor), 1, 1, 19, 19);
        
        if (_but.Enabled == false)
        {
            // Built on the first disabled paint and reused afterwards, even if ImageIndex changes
            // later.
            if (_bmpdisable == null) CreateBitmapDisable(_but.ImageList.Images[_but.ImageIndex]);
            e.Graphics.DrawImage(_bmpdisable, 2, 2);
        }
        else        
            e.Graphics.DrawImage(_but.ImageList.Images[_but.ImageIndex], 2, 2);

        if (_but.Focused)
            e.Graphics.DrawRectangle(SystemPens.ControlDark, 1, 1, 19, 19);

    }

    private void But_MouseEnter(object sender, EventArgs e)
    {
        // Invalidate forces a repaint, so the hover fill appears or disappears at once.
        _mouseover = true; _but.Invalidate();
    }

    private void But_MouseLeave(object sender, EventArgs e)
    {
        _mouseover = false; _but.Invalidate();
    }

}
