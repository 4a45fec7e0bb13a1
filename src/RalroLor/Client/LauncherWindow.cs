namespace RalroLor.Client;

/// <summary>
/// The launcher's main window: Play, Check updates and Your access.
/// </summary>
sealed class LauncherWindow : Form {
  /// <summary>
  /// Every step below runs on the UI thread, so the handlers read and write controls directly.
  /// </summary>
  internal LauncherWindow(GameStore store, AccessService access) {
    Text = "RalroLor Client";
    ClientSize = new Size(560, 330); StartPosition = FormStartPosition.CenterScreen;
    FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
    BackColor = Color.FromArgb(18, 23, 38); ForeColor = Color.FromArgb(231, 231, 240); Font = new Font("Segoe UI", 10);
    Controls.Add(new Label { Text = "RalroLor", Font = new Font("Segoe UI", 20f), AutoSize = true, Location = new Point(28, 22) });
    var game = new Label { Location = new Point(30, 75), Size = new Size(500, 24) };
    var patron = new Label { Location = new Point(30, 101), Size = new Size(500, 24) };
    var play = new Button { Text = "Play", Location = new Point(30, 140), Size = new Size(160, 42), BackColor = Color.FromArgb(211, 185, 143), ForeColor = Color.FromArgb(28, 30, 39), FlatStyle = FlatStyle.Flat };
    var windowed = new CheckBox { Text = "Windowed", Location = new Point(205, 150), AutoSize = true };
    var update = new Button { Text = "Check updates", Location = new Point(30, 195), Size = new Size(240, 42), FlatStyle = FlatStyle.Flat };
    var yourAccess = new Button { Text = "Your access", Location = new Point(290, 195), Size = new Size(240, 42), FlatStyle = FlatStyle.Flat };
    var progress = new ProgressBar { Location = new Point(30, 252), Size = new Size(500, 14) };
    var status = new Label { Location = new Point(30, 274), Size = new Size(500, 44), ForeColor = Color.FromArgb(204, 179, 134) };
    Controls.AddRange(new Control[] { game, patron, play, windowed, update, yourAccess, progress, status });
    void ShowState() {
      game.Text = store.Current() is { } current ? "Main Game: " + current.Version : "Main Game is not installed.";
      patron.Text = "Access: " + access.DisplayName;
    }
    ShowState();
    // Cancelled on closing so a running update or validation stops instead of touching a closed
    // form.
    var lifetime = new CancellationTokenSource();
    FormClosing += (_, _) => lifetime.Cancel();
    FormClosed += (_, _) => lifetime.Dispose();
    play.Click += (_, _) => {
      // Launch hands back the started process. Disposing it only frees the handle and leaves the
      // game running.
      try { store.Launch(windowed.Checked).Dispose(); status.Text = "Main Game started."; }
      catch (Exception ex) { status.Text = ex.Message; }
    };
    update.Click += async (_, _) => {
      // All actions are disabled while the update runs so it cannot overlap a launch or sign-in.
      play.Enabled = update.Enabled = yourAccess.Enabled = false; status.Text = "Checking for updates…"; progress.Value = 0;
      try {
        using var server = new BuildServer(store.Config.BuildServerUrl, null, access.AllowsBuildServer, access.Token);
        // Progress<T> posts to the UI thread later, so a report can arrive after the form closed.
        // A Fraction of 0.42 shows as 42 on the default 0–100 bar.
        var report = new Progress<UpdateProgress>(p => { if (!IsDisposed) { status.Text = p.Text; progress.Value = (int)(p.Fraction * 100); } });
        // Update returns false when nothing new was installed. Only then is "Up to date" shown;
        // after an install, the last progress text stays.
        if (!await server.Update(store, report, lifetime.Token) && !IsDisposed) { status.Text = "Up to date. Ready to play."; progress.Value = 100; }
      } catch (OperationCanceledException) { }
      catch (Exception ex) { if (!IsDisposed) status.Text = ex.Message; }
      finally { if (!IsDisposed) { play.Enabled = update.Enabled = yourAccess.Enabled = true; ShowState(); } }
    };
    yourAccess.Click += (_, _) => {
      using (var dialog = new AccessWindow(access)) dialog.ShowDialog(this);
      // The dialog is modal, so this runs only once it closes and picks up any sign-in or sign-out
      // made there.
      ShowState();
    };
    // A saved session is checked with the server at start, so a revoked one shows here.
    Shown += async (_, _) => {
      // Without a saved session there is nothing to check, so no request is sent.
      if (!access.HasSession) return;
      try { await access.Validate(lifetime.Token); }
      catch (OperationCanceledException) { }
      catch (Exception ex) { if (!IsDisposed) status.Text = ex.Message; }
      finally { if (!IsDisposed) ShowState(); }
    };
  }
}
