/*
 * Builds small modal dialogs that are fixed-size and scale with DPI from a 96-DPI layout. DevEmail
 * asks for an email address, checks it before allowing the dialog to close, and returns the
 * trimmed address or null on cancel. Create, Button and Buttons are the shared builders it uses.
 */
using System.Diagnostics.CodeAnalysis;

namespace QuameTro.Agent.UI;

internal static class Dialogs
{
    [ExcludeFromCodeCoverage]
    public static string? DevEmail()
    {
        using var form = Create("Ethos developer sign-in", new Size(400, 136));
        var email = new TextBox { Dock = DockStyle.Top, AccessibleName = "Email address" };
        var label = new Label
        {
            Text = "Enter the email address for the development server.",
            Dock = DockStyle.Top,
            Height = 28
        };
        var cancel = Button("Cancel", DialogResult.Cancel);
        // With no DialogResult, clicking or pressing Enter does not close the form; the Click
        // handler sets OK only after the address passes the check.
        var ok = Button("Sign in", DialogResult.None);
        ok.Click += (_, _) =>
        {
            var value = email.Text.Trim();
            if (!System.Net.Mail.MailAddress.TryCreate(value, out var mail) || mail.Address != value)
            {
                MessageBox.Show(form, "Enter a valid email address.", form.Text, MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            form.DialogResult = DialogResult.OK;
        };
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // Docking lays out the last-added control first, so the button panel takes the bottom edge
        // and the label ends up above the text box.
        form.Controls.Add(email);
        form.Controls.Add(label);
        form.Controls.Add(Buttons(ok, cancel));
        return form.ShowDialog() == DialogResult.OK ? email.Text.Trim() : null;
    }

    [ExcludeFromCodeCoverage]
    public static Form Create(string title, Size size)
    {
        // AutoScaleDimensions of 96 means every size given is in 96-DPI pixels and grows on
        // higher-DPI displays.
        return new Form
        {
            Text = title,
            AutoScaleMode = AutoScaleMode.Dpi,
            AutoScaleDimensions = new SizeF(96, 96),
            ClientSize = size,
            StartPosition = FormStartPosition.CenterScreen,
            Padding = new Padding(16),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
    }

    [ExcludeFromCodeCoverage]
    public static Button Button(
        string label, DialogResult result = DialogResult.None) => new()
        {
            Text = label, AutoSize = true, MinimumSize = new Size(94, 30), DialogResult = result
        };

    [ExcludeFromCodeCoverage]
    public static FlowLayoutPanel Buttons(params Button[] buttons)
    {
        // RightToLeft places the first button passed at the right edge, so DevEmail shows Sign in
        // to the right of Cancel.
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 12, 0, 0)
        };
        panel.Controls.AddRange(buttons);
        return panel;
    }
}
