/*
 * A fixed-size dialog whose title and button texts come from UiResourceManager, filled with the
 * given servers. RetrieveServer shows it modally and passes the selected server to the callback.
 */
namespace Enterprise.Installation.CustomActions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;

    /// <summary>
    /// Lists the SQL servers found on the network; OK picks the selected one.
    /// </summary>
    public class SelectSqlServerForm : Form
    {
        private readonly ListBox _serverList;

        public SelectSqlServerForm(UiResourceManager resourceManager, IList<SqlServerInfo> sqlServers)
        {
            Text = resourceManager.GetString("SelectSqlServerForm_Title");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(380, 260);

            _serverList = new ListBox { Left = 10, Top = 10, Width = 360, Height = 200, Name = "ServerList" };
            // The list holds the SqlServerInfo objects themselves, shown by their ToString text.
            // This is why RetrieveServer can cast the selection back.
            _serverList.Items.AddRange(sqlServers.Cast<object>().ToArray());
            var okButton = new Button { Text = resourceManager.GetString("SelectSqlServerForm_Ok"), Left = 210, Top = 222, DialogResult = DialogResult.OK };
            var cancelButton = new Button { Text = resourceManager.GetString("SelectSqlServerForm_Cancel"), Left = 295, Top = 222, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { _serverList, okButton, cancelButton });
            // Enter counts as OK and Escape as Cancel. The buttons' DialogResult values close the
            // dialog and become the value that ShowDialog returns.
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        /// <summary>
        /// Shows the list owned by <paramref name="owner"/>; the callback runs only when a server is picked.
        /// </summary>
        public void RetrieveServer(Action<SqlServerInfo> onServerSelected, IWin32Window owner)
        {
            // ShowDialog blocks until the dialog closes. OK with nothing selected ends the same
            // way as Cancel: the callback is not called.
            if (ShowDialog(owner) == DialogResult.OK && _serverList.SelectedItem != null)
            {
                onServerSelected((SqlServerInfo)_serverList.SelectedItem);
            }
        }
    }
}
