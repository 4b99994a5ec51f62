// Replacement of the maker's framework (Enterprise.Common.Ui, .Interop). The Active Directory object picker
// (a COM dialog of Windows) is stood in for by a WinForms dialog with one text box for a user principal name,
// OK and Cancel; see the README.
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace Enterprise.Common.Interop
{
    /// <summary>
    /// Stand-in for the object picker: asks for the user principal name of one user.
    /// </summary>
    public class AdObjectPicker
    {
        public SelectedAdUser ShowDialog(IWin32Window owner, string caption)
        {
            using (var form = new Form { Text = caption, FormBorderStyle = FormBorderStyle.FixedDialog, ClientSize = new System.Drawing.Size(360, 110), StartPosition = FormStartPosition.CenterParent })
            using (var label = new Label { Text = "User principal name:", Left = 10, Top = 12, Width = 340 })
            using (var textBox = new TextBox { Left = 10, Top = 36, Width = 340, Name = "UserPrincipalName" })
            using (var okButton = new Button { Text = "OK", Left = 190, Top = 72, DialogResult = DialogResult.OK })
            using (var cancelButton = new Button { Text = "Cancel", Left = 275, Top = 72, DialogResult = DialogResult.Cancel })
            {
                form.Controls.AddRange(new Control[] { label, textBox, okButton, cancelButton });
                form.AcceptButton = okButton;
                form.CancelButton = cancelButton;
                return form.ShowDialog(owner) == DialogResult.OK && textBox.Text.IsNotBlank()
                    ? new SelectedAdUser(textBox.Text.Trim())
                    : null;
            }
        }
    }

    public class SelectedAdUser
    {
        public SelectedAdUser(string userPrincipalName)
        {
            UserPrincipalName = userPrincipalName;
        }

        public string UserPrincipalName { get; }
    }
}

namespace Enterprise.Common.Ui
{
    using Enterprise.Common.Interop;

    public static class SelectActiveDirectoryObjectHelper
    {
        /// <summary>
        /// Shows the picker owned by the window of the owner process; the callback runs only when a user is picked.
        /// </summary>
        public static void SelectUser(AdObjectPicker picker, Action<SelectedAdUser> onUserSelected, string ownerProcessName, string caption)
        {
            var user = picker.ShowDialog(FormHelper.FindOwnerWindow(ownerProcessName), caption);
            if (user != null)
            {
                onUserSelected(user);
            }
        }
    }

    public static class FormHelper
    {
        /// <summary>
        /// Creates the form for the window of the owner process and shows it modally with the caption, unless
        /// the form has already been shown and closed by its creator.
        /// </summary>
        public static void Show<TForm>(string ownerProcessName, string caption, Func<IWin32Window, TForm> createForm) where TForm : Form
        {
            var owner = FindOwnerWindow(ownerProcessName);
            using (var form = createForm(owner))
            {
                if (form.DialogResult == DialogResult.None)
                {
                    form.Text = caption;
                    form.ShowDialog(owner);
                }
            }
        }

        /// <summary>
        /// The main window of a running process of that name, or null where there is none.
        /// </summary>
        public static IWin32Window FindOwnerWindow(string processName)
        {
            var handle = Process.GetProcessesByName(processName).Select(process => process.MainWindowHandle).FirstOrDefault(h => h != IntPtr.Zero);
            return handle == IntPtr.Zero ? null : new OwnerWindow(handle);
        }

        private sealed class OwnerWindow : IWin32Window
        {
            public OwnerWindow(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
