/*
 * Shows a fixed-size dialog where the user pastes a single-use code to redeem, opens the account
 * page in a browser, or signs out. Both async actions share one cancellation source that is
 * canceled when the form starts closing, so requests still running are abandoned. A successful
 * redeem or sign-out sets `DialogResult.OK` and closes the form.
 */
using System.Diagnostics;
namespace RalroLor.Client;

/// <summary>
/// Compact in-launcher activation UX.
/// </summary>
sealed class AccessWindow : Form {
  internal AccessWindow(AccessService access) {
    Text = "RalroLor · Your access";
    ClientSize = new Size(520, 350); StartPosition = FormStartPosition.CenterParent;
    FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
    BackColor = Color.FromArgb(18, 23, 38); ForeColor = Color.FromArgb(231, 231, 240); Font = new Font("Segoe UI", 10);
    Controls.Add(new Label { Text = "Your personal access", Font = new Font("Segoe UI", 20f), AutoSize = true, Location = new Point(28, 22) });
    Controls.Add(new Label {
      Text = access.HasSession ? "Activated for " + access.DisplayName + ". Enter a new code to reconnect." : "Get a single-use code on the website, then paste it here.",
      Location = new Point(30, 75), Size = new Size(460, 44)
    });
    // `MaxLength` caps pasted input at 80 characters before it reaches `Redeem`.
    var input = new TextBox { Location = new Point(30, 128), Size = new Size(460, 34), MaxLength = 80, PlaceholderText = "DS-XXXXXX-XXXXXX-XXXXXX-XXXXXX", Font = new Font("Consolas", 13) };
    Controls.Add(input);
    var result = new Label { Location = new Point(30, 179), Size = new Size(460, 60), ForeColor = Color.FromArgb(204, 179, 134) };
    Controls.Add(result);
    var activate = new Button { Text = "Activate access", Location = new Point(30, 253), Size = new Size(205, 42), BackColor = Color.FromArgb(211, 185, 143), ForeColor = Color.FromArgb(28, 30, 39), FlatStyle = FlatStyle.Flat };
    var account = new Button { Text = "Get code on website ↗", Location = new Point(250, 253), Size = new Size(240, 42), FlatStyle = FlatStyle.Flat };
    // The sign-out link is shown only when a session already exists.
    var forget = new LinkLabel { Text = "Sign out of this client", Location = new Point(30, 312), AutoSize = true, LinkColor = Color.LightGray, Visible = access.HasSession };
    Controls.Add(activate); Controls.Add(account); Controls.Add(forget);
    // Canceled in `FormClosing` and disposed in `FormClosed`, so cancellation always comes before
    // disposal.
    var lifetime = new CancellationTokenSource();
    FormClosing += (_, _) => lifetime.Cancel();
    FormClosed += (_, _) => lifetime.Dispose();
    activate.Click += async (_, _) => {
      activate.Enabled = false; forget.Enabled = false; result.Text = "Checking your access…";
      // The await can resume after the form is gone, so UI updates are guarded by `IsDisposed`;
      // cancellation caused by closing is swallowed quietly.
      try { await access.Redeem(input.Text, lifetime.Token); if (!IsDisposed) { DialogResult = DialogResult.OK; Close(); } }
      catch (OperationCanceledException) { }
      catch (Exception ex) { if (!IsDisposed) result.Text = ex.Message; }
      finally { if (!IsDisposed) { activate.Enabled = true; forget.Enabled = true; } }
    };
    // `UseShellExecute` lets the account URL open in the default browser instead of being started
    // as an executable.
    account.Click += (_, _) => Process.Start(new ProcessStartInfo(access.AccountUrl) { UseShellExecute = true });
    forget.LinkClicked += async (_, _) => {
      // Both controls stay disabled during logout so a redeem cannot overlap it.
      activate.Enabled = forget.Enabled = false;
      try {
        await access.Logout(lifetime.Token);
        if (!IsDisposed) { DialogResult = DialogResult.OK; Close(); }
      } catch (OperationCanceledException) { }
      catch (Exception ex) { if (!IsDisposed) result.Text = ex.Message + " You can also remove this device on the website."; }
      finally { if (!IsDisposed) { activate.Enabled = forget.Enabled = true; } }
    };
    // Pressing Enter in the code box triggers activation.
    AcceptButton = activate;
  }
}
