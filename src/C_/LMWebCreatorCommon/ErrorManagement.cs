/*
 * Routes error reporting through a replaceable delegate that by default shows the full exception
 * text in a modal message box.
 */
using System;
using System.Windows.Forms;

namespace LMWebCreatorCommon
{
    public static class ErrorManager
    {
        public static Action<System.Exception> ErrorAction { get; set; } = (System.Exception ex) => MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

        public static void ShowError(System.Exception ex)
        {
            ErrorAction(ex);
        }
    }
}
