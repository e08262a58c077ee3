/*
 * Builds a modal Windows Forms dialog from a Parameters value and lays its rows out in a
 * two-column table. It wires the buttons and the Shown event to the delegates carried in that
 * value, and those delegates report through a logger that writes into the dialog's log box. The
 * typed address is written back into the caller's Parameters only when the dialog closes with OK,
 * as unmanaged ANSI memory. Any other close leaves the caller's value unchanged.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Dorvara.Licensing.ClientDialog;

namespace Dorvara.Plugins.Authorizer
{
    /// <summary>
    /// Shows the licensing dialog and the message boxes, in Windows Forms.
    /// </summary>
    internal static class DialogWrapper
    {
        /// <summary>
        /// Shows a message box.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="title">The title.</param>
        public static void ShowMessageBox(string message, string title)
        {
            MessageBox.Show(message, title);
        }

        /// <summary>
        /// Shows the licensing dialog, where the user types another licence server's address or licenses this computer.
        /// </summary>
        /// <param name="parameters">The dialog's parameters; licenseServerAddressOut gets the typed address on Connect.</param>
        /// <returns>True, if the user chose to connect; false, if the user cancelled.</returns>
        public static bool Show(ref Parameters parameters)
        {
            // A lambda can't capture a ref parameter, so the event handlers below read this local
            // copy; the write meant for the caller goes to parameters itself.
            Parameters values = parameters;
            using (Form form = new Form())
            {
                form.Text = "Dorvara Licensing";
                form.ClientSize = new Size(640, 440);
                form.StartPosition = FormStartPosition.CenterScreen;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;

                TableLayoutPanel layout = new TableLayoutPanel();
                layout.Dock = DockStyle.Fill;
                layout.Padding = new Padding(8);
                layout.ColumnCount = 2;
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                form.Controls.Add(layout);

                // The names addressBox and connectButton are what Controls.Find looks up in the
                // tests, so renaming them breaks those lookups.
                TextBox addressBox = new TextBox { Name = "addressBox", Text = values.licenseServerAddress, Dock = DockStyle.Fill };
                Label unassignedLabel = new Label { AutoSize = true };
                Label assignedLabel = new Label { AutoSize = true };
                TextBox logBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
                // Fills placeholders {0} to {4} of the URL template with hardware id, user role
                // token, workstation name, platform and licence count; a count of -1 is written as
                // all, so 3 gives 3 and -1 gives all.
                string downloadUrl = string.Format(values.assignAndDownloadLicenseServerUrl, values.hardwareId, values.userRoleToken, values.workstationName, values.workstationPlatform, values.licenseCount != -1 ? values.licenseCount.ToString() : "all");

                AddRow(layout, "License server address:", addressBox);
                AddRow(layout, "This computer:", new Label { AutoSize = true, Text = values.workstationName + " (" + values.workstationPlatform + ")" });
                AddRow(layout, "Hardware id:", new Label { AutoSize = true, Text = values.hardwareId });
                AddRow(layout, "Licenses available to assign:", unassignedLabel);
                AddRow(layout, "Licenses assigned to this computer:", assignedLabel);
                AddRow(layout, "License server download:", new TextBox { ReadOnly = true, Text = downloadUrl, Dock = DockStyle.Fill });
                // Row styles are added in row order, so this percent style belongs to the log
                // box's row and lets it take the height the auto-sized rows leave.
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.Controls.Add(logBox, 0, layout.RowCount++);
                layout.SetColumnSpan(logBox, 2);

                LogMessage logger = (messageType, message) => logBox.AppendText(messageType + ": " + message + Environment.NewLine);

                Button licenseButton = new Button { Text = "License this computer", AutoSize = true };
                // DialogResult.OK closes the modal form on click and becomes ShowDialog's result,
                // which the check below tests.
                Button connectButton = new Button { Name = "connectButton", Text = "Connect", DialogResult = DialogResult.OK, AutoSize = true };
                Button cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
                licenseButton.Click += (sender, e) =>
                    {
                        // The dialog stays open either way; on success the address switches to
                        // localhost, so a following Connect targets this computer.
                        if (values.licenseThisComputer(logger, values.userRoleToken, values.hardwareId, values.licenseCount))
                        {
                            logger(MessageType.Information, "This computer is licensed.");
                            addressBox.Text = "localhost";
                        }
                        else
                        {
                            logger(MessageType.Error, "This computer could not be licensed.");
                        }
                    };
                // RightToLeft puts the first control added on the right, so the buttons read
                // License, Connect, Cancel from left to right.
                FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                buttons.Controls.AddRange(new Control[] { cancelButton, connectButton, licenseButton });
                layout.Controls.Add(buttons, 0, layout.RowCount++);
                layout.SetColumnSpan(buttons, 2);
                form.AcceptButton = connectButton;
                form.CancelButton = cancelButton;

                // Shown fires once the form is visible, so the log lines from these calls land in
                // a box the user can already see; the unassigned count is shown only when the
                // status is OK, and the status name takes its place otherwise.
                form.Shown += (sender, e) =>
                    {
                        logger(MessageType.Information, "No license server answered at " + values.licenseServerAddress + ".");
                        int count;
                        ClientStatus status = values.getUnassignedLicenseCount(values.userRoleToken, logger, out count);
                        unassignedLabel.Text = status == ClientStatus.OK ? count.ToString() : status.ToString();
                        assignedLabel.Text = values.getAssignedLicenseToThisComputerCount(values.userRoleToken, values.hardwareId, logger).ToString();
                    };

                // Cancel, Escape and the window's close box all give a result other than OK.
                if (form.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }

                // Read while the form is not yet disposed; StringToHGlobalAnsi allocates unmanaged
                // memory that only Marshal.FreeHGlobal releases, and this method doesn't release
                // it, so whoever receives the pointer owns it.
                parameters.licenseServerAddressOut = Marshal.StringToHGlobalAnsi(addressBox.Text);
                return true;
            }
        }

        /// <summary>
        /// Adds a captioned row to the dialog's layout.
        /// </summary>
        /// <param name="layout">The layout.</param>
        /// <param name="caption">The row's caption.</param>
        /// <param name="control">The control that shows the row's value.</param>
        private static void AddRow(TableLayoutPanel layout, string caption, Control control)
        {
            // Adds the row's style, puts the caption in column 0 and the control in column 1 of
            // the current row, then advances RowCount so the next row starts below.
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(new Label { AutoSize = true, Text = caption, Anchor = AnchorStyles.Left }, 0, layout.RowCount);
            layout.Controls.Add(control, 1, layout.RowCount++);
        }
    }
}
