/*
 * Shows a first-run choice among three buttons and records which one closed it in Result,
 * returning OK for the two active choices and Cancel for Later. All text and buttons sit in one
 * top-down stack, and at Load the form takes that stack's height.
 */
namespace DranoVia.Tray;

/// <summary>
/// First-run welcome: offer to add model folders, hand the user the help guide, or go
/// straight to the tray. Grows to its content height at Load. Esc = "Later".
/// </summary>
internal sealed class WelcomeDialog : Form
{
    internal enum Choice { Later, AddFolders, ReadHelp }
    /// <summary>
    /// Defaults to Later, so closing through the title bar, which runs no button handler, still
    /// reports Later.
    /// </summary>
    internal Choice Result = Choice.Later;

    internal WelcomeDialog()
    {
        Text = "Welcome to DranoVia";
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Base;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = MaximizeBox = false;
        // Only the width of 660 lasts; the height is replaced at Load. The 600-pixel label limit
        // fits inside it: 660 minus 28 on each side leaves 604.
        ClientSize = new Size(660, 400);
        Padding = new Padding(28, 24, 28, 24);
        Icon = TrayContext.AppIcon;

        // The stack is placed at the padding corner by hand, and AutoSize keeps its Bottom equal
        // to its content, which Load relies on.
        var stack = new FlowLayoutPanel
        {
            Location = new Point(Padding.Left, Padding.Top),
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
        };

        stack.Controls.Add(new Label
        {
            Text = "Welcome to DranoVia", Font = Theme.Heading, ForeColor = Theme.Text,
            AutoSize = true, Margin = new Padding(0, 0, 0, 10),
        });

        // A zero height in MaximumSize leaves height unbounded, so the long text wraps to more
        // lines instead of widening past 600.
        stack.Controls.Add(new Label
        {
            Text = "Point it at the folders your models already live in — as many as you like, on "
                 + "as many drives as you like — and it reads each file's header to work out what "
                 + "it actually is. A moment later your whole library appears under a single drive "
                 + "letter of your choosing, sorted by kind and family, ready to point ComfyUI or "
                 + "anything else at. Your files never move, nothing is renamed, and nothing is "
                 + "written to your model drives — it's a view of what you already have, not a "
                 + "copy of it.",
            ForeColor = Theme.Subtle, AutoSize = true, MaximumSize = new Size(600, 0),
            Margin = new Padding(0, 0, 0, 18),
        });

        var addButton = Theme.FlatButton("Choose my model folders", true);
        // Result is set before Close, so it already holds the pick when the modal call returns.
        addButton.Click += (_, _) => { Result = Choice.AddFolders; DialogResult = DialogResult.OK; Close(); };
        var helpButton = Theme.FlatButton("Show me around first", false);
        helpButton.Click += (_, _) => { Result = Choice.ReadHelp; DialogResult = DialogResult.OK; Close(); };
        var laterButton = Theme.FlatButton("I'll explore on my own", false);
        laterButton.Click += (_, _) => { Result = Choice.Later; DialogResult = DialogResult.Cancel; Close(); };

        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 18) };
        buttons.Controls.AddRange(new Control[] { addButton, helpButton, laterButton });
        stack.Controls.Add(buttons);

        stack.Controls.Add(new Label
        {
            Text = "Everything here is free and stays free. DranoVia lives in your system tray from now on — "
                 + "double-click its icon any time, and it files new models by itself as they arrive.",
            ForeColor = Theme.Subtle, AutoSize = true, MaximumSize = new Size(600, 0),
        });
        Controls.Add(stack);

        // Enter picks adding folders, and Esc runs the Later handler, so Result and DialogResult
        // match that button.
        AcceptButton = addButton;
        CancelButton = laterButton;

        // Grow the form to its content height once layout has settled.
        Load += (_, _) =>
        {
            Theme.ApplyDarkTitleBar(this);
            // Only the height changes: a stack ending at 300 gives a client height of 300 + 24 =
            // 324.
            ClientSize = new Size(ClientSize.Width, stack.Bottom + Padding.Bottom);
        };
    }
}
