/*
 * Provides a Windows Forms base that, once given a page context with a kernel, walks the whole
 * control tree and restyles edit controls with the kernel's edit font. That font is sized so a
 * text box using it is no taller than one using a reference font. Small square buttons get a
 * ButExtender for custom painting. Initalize must run after construction and before any direct
 * call to LMInitControls, because the font lookup reads the stored context. The form also exposes
 * its design-time language and localization settings through the type descriptor, with a converter
 * that limits the language choice to a short list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;


namespace LMWebCreatorCommon
{
    public class BaseForm : Form
    {
        /// <summary>
        /// Set by Initalize and null until then, so LMInitControls throws if it is called first.
        /// </summary>
        protected PageContext m_context;
        public BaseForm()  
        {
            this.InitializeComponent();     
        }
        protected void Initalize(PageContext context)
        {
            m_context = context;
            // Without a kernel there is no edit font to read, so controls keep their designer
            // fonts.
            if (context.Kernel != null)
            {
                LMInitControls(this.Controls);
            }
        }
        [Category("#Custom"), TypeConverter(typeof(MyCultureInfoConverter)), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public System.Globalization.CultureInfo FormLanguage
        {
          // Goes through the type descriptor because the form declares no Language property
          // itself; if none is found, the getter returns null and the setter does nothing.
          get { return TypeDescriptor.GetProperties(this)["Language"]?.GetValue(this) as System.Globalization.CultureInfo; }     
          set  { TypeDescriptor.GetProperties(this)["Language"]?.SetValue(this, value); } 
        }
        [Category("#Custom"), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool EnableLocalization
        {
          get 
            {
                // A missing property or a value that is not a bool both read as false.
                return (TypeDescriptor.GetProperties(this)["Localizable"]?.GetValue(this) as bool?).GetValueOrDefault();

            }
          set { TypeDescriptor.GetProperties(this)["Localizable"]?.SetValue(this, value); } 
        }

        protected void NextTab(TextBox objFrom, TextBox objTo)
        {
              // Fires once the source box holds MaxLength characters; for example, a box with
              // MaxLength 4 moves focus on its fourth character.
              if (objFrom.Text.Length >= objFrom.MaxLength)
              {
                  objTo.Focus();
                  objTo.SelectAll();
              }
        }
        public void InvokeOrNot(Action action)
        {
            // Invoke blocks until the UI thread has run the action, so its effects, and any
            // exception it throws, are seen by the caller on return.
            if(this.InvokeRequired)
            {
                this.Invoke(action);
            }
            else
            {
                action();
            }
        }
        /// <summary>
        /// Recursive: each control's children are handled after the control itself, so controls
        /// inside panels or tab pages are reached too. The three font values are read again at
        /// every nesting level.
        /// </summary>
        public void LMInitControls(Control.ControlCollection controls)
        {
            string strEditFont = m_context.Kernel.GetEditFont();
            string strEditFontRef = m_context.Kernel.GetEditFontRef();
            int iEditFontSizeRef = m_context.Kernel.GetEditFontSizeRef();

            foreach (Control control in controls)
            {
               // Matches on the exact type name, so subclasses of these controls are left alone.
               switch(control.GetType().FullName)
                {
                    case "System.Windows.Forms.PropertyGrid":
                        // The size is recomputed for every matching control, and each computation
                        // creates two test text boxes.
                        control.Font = new Font(strEditFont, GetEditFontSize(strEditFontRef, strEditFont, iEditFontSizeRef), FontStyle.Regular, GraphicsUnit.Point, 0);
                        break;
                    case "System.Windows.Forms.TextBox":
                        control.Font = new Font(strEditFont, GetEditFontSize(strEditFontRef, strEditFont, iEditFontSizeRef), FontStyle.Regular, GraphicsUnit.Point, 0);
                        break;
                    case "System.Windows.Forms.Button":
                        // Only 22 by 22 buttons are extended; the extender is not stored and stays
                        // reachable through the handlers it attaches to the button.
                        if (control.Width == 22 && control.Height == 22) 
                        {
                             new ButExtender(control as Button);
                        }     
                        break;
                    default:
                        break;
                }
                LMInitControls(control.Controls);
            }
        }
        /// <summary>
        /// Steps down from 20 by 0.75 until a text box in EditFont is no taller than one in RefFont
        /// at RefFontSize; if 20 and 19.25 are too tall but 18.5 fits, about 18.5 is returned. If
        /// nothing fits down to 1.25, the loop leaves size at 0.5.
        /// </summary>
        public static float GetEditFontSize(string RefFont, string EditFont, float RefFontSize) 
        {
            using (TextBox txtRef = new TextBox())
            {
                using (TextBox txtTest = new TextBox())
                {
                    txtRef.Font = new Font(RefFont, RefFontSize);
                    float size = 20;
                    for (; size >= 1; size -= 0.75f)
                    {
                        txtTest.Font = new Font(EditFont, size);
                        if (txtTest.Height <= txtRef.Height)
                           break;
                    }
                    return (size + 0.0000001f);
                }
            } 
        }
        private void InitializeComponent()
        {
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "BaseForm";
        }
    }
    public class MyCultureInfoConverter : CultureInfoConverter
    {
        /// <summary>
        /// Compared by exact culture name, so only these neutral cultures match, not regional ones
        /// such as fr-FR.
        /// </summary>
        private readonly string[] _languages = new string[] { "fr", "de", "es", "nl" };

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            var languages = new List<System.Globalization.CultureInfo>(
                            from x in System.Globalization.CultureInfo.GetCultures(
                                System.Globalization.CultureTypes.NeutralCultures | System.Globalization.CultureTypes.SpecificCultures
                            )
                            where _languages.Contains(x.Name)
                            select x);
            // The invariant culture goes first, ahead of the matched cultures in the order
            // GetCultures returns them.
            languages.Insert(0, System.Globalization.CultureInfo.InvariantCulture);
            return new StandardValuesCollection(languages);
        }
    }
}
