/*
 * Runs a workstation check, then repeatedly picks one eligible repair action from the report,
 * applies it through the injected restore delegate, and re-checks until nothing new is eligible or
 * twelve passes elapse. Each check streams DoctorCheck rows into the list through AddRow, which
 * marshals itself to the UI thread, and ShowReport saves the final DoctorRunReport and links to
 * it. The repairing flag blocks closing and restarting while system changes run. The cancellation
 * source is cancelled on close and stops checks, delays and the browser watch. When a reboot is
 * due, a restart is offered; when the browser still has to apply the extension, a timer polls it
 * for two minutes and rewrites the outcome once it turns ok.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DorroLix {
    /// <summary>
    /// Data contract with four members; Success is nullable, so an entry can carry no pass or fail
    /// verdict at all.
    /// </summary>
    [DataContract]
    internal sealed class DoctorJournalEntry {
        [DataMember] public string Time;
        [DataMember] public string Stage;
        [DataMember] public string Message;
        [DataMember] public bool? Success;
    }

    /// <summary>
    /// Everything starts from the Shown handler, so constructing the dialog performs no check and
    /// no system change.
    /// </summary>
    internal sealed class DoctorForm : Form {
        private readonly WorkplaceDoctor doctor;
        private readonly string directory;
        /// <summary>
        /// Called at every check and again when the browser watch rewrites the report, so the
        /// token's connection state is read live each time rather than fixed at construction.
        /// </summary>
        private readonly Func<bool> connected;
        /// <summary>
        /// Repair delegate taking action names, a second string that Run always passes as null, and
        /// a progress callback; Run always passes exactly one action per call.
        /// </summary>
        private readonly Func<IEnumerable<string>, string, Action<string>, Task<DoctorRepairResult>> restore;
        private readonly FlowLayoutPanel rows;
        private readonly Label state;
        private readonly Panel stateViewport;
        private readonly FlowLayoutPanel restartActions;
        private readonly Button restartButton;
        /// <summary>
        /// Set only at the end of Run; OfferRestart does nothing while it is false.
        /// </summary>
        private bool restartNeeded;
        /// <summary>
        /// Keeps OfferRestart from re-entering through the button while a prompt or restart request
        /// is still outstanding.
        /// </summary>
        private bool restarting;
        /// <summary>
        /// Re-entrancy latch for SizeState, because writing the row height re-runs table layout,
        /// whose events call SizeState again.
        /// </summary>
        private bool sizingState;
        /// <summary>
        /// True while elevation or a repair action runs; FormClosing refuses to close and
        /// OfferRestart returns early while it is set.
        /// </summary>
        private bool repairing;
        private System.Windows.Forms.Timer browserWatch;
        /// <summary>
        /// Prevents overlapping ticks, since one tick awaits a browser snapshot that can outlast
        /// the 2-second interval.
        /// </summary>
        private bool browserWatching;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly bool resumed;
        /// <summary>
        /// Besides replacing WorkplaceDoctor.CheckAsync, a non-null value also disables elevation,
        /// resume scheduling, the verification delay and the browser watch in Run.
        /// </summary>
        internal Func<bool, Action<DoctorCheck>, CancellationToken, Task<DoctorReport>> CheckOverride;
        internal Func<DoctorRestartState> RestartOverride;
        internal Func<IWin32Window, bool> RestartPromptOverride;
        internal Func<Task> RequestRestartOverride;

        public DoctorForm(string directory, Func<bool> currentConnection, Func<IEnumerable<string>, string, Action<string>, Task<DoctorRepairResult>> fix, bool resume = false) {
            resumed = resume;
            this.directory = directory;
            // Run overwrites AutoClearStaleErrors before the first check, so this initial value
            // never reaches a check.
            doctor = new WorkplaceDoctor(directory) { AutoClearStaleErrors = true };
            connected = currentConnection;
            restore = fix;
            Text = "Диагностика и восстановление Ключер";
            // Keep the modal's measured height independent of the owner's live
            // UI scale. Otherwise Shown can re-enter layout immediately after
            // assigning the panel height and leave the dialog in a resize loop.
            Font = Theme.Font(10, FontStyle.Regular);
            BackColor = Theme.Background;
            ClientSize = new Size(670, 570);
            MinimumSize = new Size(560, 430);
            StartPosition = FormStartPosition.CenterParent;
            // Rows in order: title, status viewport, check list, and the restart actions strip.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 4 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Match the Меню button's measured height under Theme.Font multipliers.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Font.Height + 20));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(layout);
            layout.Controls.Add(new Label { Text = "Диагностика и восстановление", Font = Theme.Font(16, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 0, 0, 12) }, 0, 0);
            // Scroll container for the status label; SizeState grows it up to a third of the
            // dialog height and then lets it scroll.
            stateViewport = new Panel { AutoScroll = true, AutoSize = false, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 12), MinimumSize = new Size(0, Font.Height + 8), TabStop = true, AccessibleName = "Состояние диагностики" };
            layout.Controls.Add(stateViewport, 0, 1);
            // A fixed panel width prevents a wrapped sentence from making the
            // container grow between SizeState and WinForms auto-scroll layout.
            // SizeState re-measures this fixed width when ClientSize changes.
            state = new Label { Name = "DoctorStatus", Text = "Проверяю рабочее место…", AutoSize = false, AutoEllipsis = false, UseMnemonic = false, UseCompatibleTextRendering = false, Padding = new Padding(0, 3, 0, 3), Margin = Padding.Empty, MinimumSize = new Size(1, Font.Height + 8), Size = new Size(610, Font.Height + 8) };
            stateViewport.Controls.Add(state);
            rows = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.White, Padding = new Padding(10) };
            layout.Controls.Add(rows, 0, 2);
            // Hidden until Run ends with a restart offer; OfferRestart hides it again when no
            // reboot is pending any more.
            restartActions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Visible = false, Margin = new Padding(0, 12, 0, 0) };
            layout.Controls.Add(restartActions, 0, 3);
            restartButton = new Button { Name = "DoctorRestart", Text = "Перезагрузить Windows…", AutoSize = true, Padding = new Padding(10, 6, 10, 6), FlatStyle = FlatStyle.System };
            restartActions.Controls.Add(restartButton);
            restartButton.Click += async (s, e) => await OfferRestart();
            // Re-wraps every Label in the list to the new width; LinkLabel derives from Label, so
            // the report link is resized as well.
            rows.SizeChanged += (s, e) => { foreach (var l in rows.Controls.OfType<Label>()) SizeRow(l); };
            // Resetting the scroll position makes a new status message show from its first line,
            // even if the old one had been scrolled.
            state.TextChanged += (s, e) => { stateViewport.AutoScrollPosition = Point.Empty; SizeState(); };
            state.FontChanged += (s, e) => SizeState();
            state.HandleCreated += (s, e) => SizeState();
            ClientSizeChanged += (s, e) => SizeState();
            layout.SizeChanged += (s, e) => SizeState();
            // Closing during a repair is refused; otherwise cancelling the token makes Run's
            // pending awaits throw OperationCanceledException and also stops the browser watch.
            FormClosing += (sender, e) => {
                if (repairing) { e.Cancel = true; Status("Восстановление выполняется. Дождитесь завершения системных изменений."); }
                else cancellation.Cancel();
            };
            // Run starts only after the handle exists, which Status, AddRow and
            // DoctorElevation.StartAsync(Handle) all need; Status and AddRow drop calls made
            // before it exists.
            Shown += async (s, e) => { SizeState(); await Run(); };
            // Measures once before showing; stateViewport already sits in the table here, so
            // SizeState does not bail out.
            SizeState();
        }

        /// <summary>
        /// Drops updates before the handle exists or after disposal. Off the UI thread it re-posts
        /// itself, and it ignores the InvalidOperationException BeginInvoke throws if the handle
        /// goes away in between.
        /// </summary>
        private void Status(string text) {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            if (InvokeRequired) {
                try { BeginInvoke(new Action(() => Status(text))); } catch (InvalidOperationException) { }
                return;
            }
            state.Text = text;
            SizeState();
        }

        /// <summary>
        /// Wrapped text height at the given width minus horizontal padding. When a handle exists it
        /// uses the label's own Graphics, so the result matches rendering. Never less than one font
        /// line, plus vertical padding and 2 px; with font height 20 and padding 3+3, a single line
        /// gives 20+6+2=28.
        /// </summary>
        private int StateTextHeight(int width) {
            var size = new Size(Math.Max(1, width - state.Padding.Horizontal), int.MaxValue);
            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
            int textHeight;
            if (state.IsHandleCreated) {
                using (var graphics = state.CreateGraphics())
                    textHeight = TextRenderer.MeasureText(graphics, state.Text, state.Font, size, flags).Height;
            }
            else textHeight = TextRenderer.MeasureText(state.Text, state.Font, size, flags).Height;
            return Math.Max(state.Font.Height, textHeight) + state.Padding.Vertical + 2;
        }

        /// <summary>
        /// Fits the status row to its text: measures at full width and caps the visible height. If
        /// the text is too tall, it re-measures with room for a vertical scrollbar, because
        /// narrower text may wrap onto more lines.
        /// </summary>
        private void SizeState() {
            if (sizingState || state == null || stateViewport == null || IsDisposed || Disposing) return;
            var layout = stateViewport.Parent as TableLayoutPanel;
            if (layout == null) return;
            sizingState = true;
            try {
                // Usable width is the table's client width minus its padding (18+18) and the
                // viewport's horizontal margins.
                int width = Math.Max(1, layout.ClientSize.Width - layout.Padding.Horizontal - stateViewport.Margin.Horizontal);
                int singleLine = state.Font.Height + state.Padding.Vertical + 2;
                // Cap is a third of the client height but at least one line: with ClientSize
                // height 570, maxHeight is 190.
                int maxHeight = Math.Max(singleLine, ClientSize.Height / 3);
                int natural = StateTextHeight(width);
                // Example: natural 240 exceeds 190, so the width shrinks by the scrollbar width
                // and the height is measured again, possibly growing.
                bool scrollbar = natural > maxHeight;
                if (scrollbar) {
                    width = Math.Max(1, width - SystemInformation.VerticalScrollBarWidth);
                    natural = StateTextHeight(width);
                }
                // The viewport shows at most maxHeight; the label keeps its full natural height
                // and the rest scrolls.
                int visible = Math.Min(natural, maxHeight);
                // The row hosts the full measured text, while only the existing
                // panel viewport becomes taller and begins scrolling at maxHeight.
                stateViewport.MinimumSize = new Size(0, singleLine);
                // Both minimums are reset to one line, replacing the construction-time values
                // measured with the initial font.
                state.MinimumSize = new Size(1, singleLine);
                state.Size = new Size(width, natural);
                // AutoScrollMinSize tells the panel how tall its content is, which enables the
                // scrollbar when natural exceeds the visible height.
                stateViewport.AutoScrollMinSize = new Size(0, natural);
                // Row height adds the viewport's vertical margin (0+12): a visible height of 190
                // gives a row of 202.
                float rowHeight = visible + stateViewport.Margin.Vertical;
                // Assigning a row height re-enters TableLayoutPanel.Layout.
                // Avoid writing it while that same layout pass is still applying
                // row/column bounds; HandleCreated and ClientSizeChanged provide
                // a follow-up measurement after that pass returns.
                if (layout.RowStyles[1].Height != rowHeight) layout.RowStyles[1].Height = rowHeight;
            } finally { sizingState = false; }
        }

        /// <summary>
        /// Marshals to the UI thread like Status. State "ok" gets a check mark and the accent
        /// colour, "error" a cross and the danger colour, and any other state a bullet and amber;
        /// the title and message go on separate lines.
        /// </summary>
        private void AddRow(DoctorCheck item) {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            if (InvokeRequired) {
                try { BeginInvoke(new Action(() => AddRow(item))); } catch (InvalidOperationException) { }
                return;
            }
            var row = new Label { AutoSize = false, Text = (item.State == "ok" ? "✓ " : item.State == "error" ? "✕ " : "• ") + item.Title + "\n" + item.Message, ForeColor = item.State == "ok" ? Theme.Accent : item.State == "error" ? Theme.Danger : Color.FromArgb(155, 105, 15), Padding = new Padding(3), Margin = new Padding(0, 0, 0, 14) };
            SizeRow(row); rows.Controls.Add(row);
        }
        /// <summary>
        /// Row width is the list's client width minus 44, but never under 320. Height takes the
        /// larger of the label's preferred size and a TextRenderer measure at width minus 6 (the 3
        /// px padding on each side), then adds one font line and 14 px. Example: measured 40 with
        /// font height 18 gives 72.
        /// </summary>
        private void SizeRow(Label label) {
            int width = Math.Max(320, rows.ClientSize.Width - 44);
            label.Width = width;
            label.Height = Math.Max(label.GetPreferredSize(new Size(width, 0)).Height, TextRenderer.MeasureText(label.Text, label.Font, new Size(width - 6, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height) + label.Font.Height + 14;
        }

        /// <summary>
        /// Clears the list first, so after each pass the rows show only the latest check, and
        /// ShowReport appends step results afterwards. connected() is read at the moment each check
        /// starts.
        /// </summary>
        private async Task<DoctorReport> Check() {
            while (rows.Controls.Count > 0) rows.Controls[0].Dispose();
            return await (CheckOverride ?? new Func<bool, Action<DoctorCheck>, CancellationToken, Task<DoctorReport>>(doctor.CheckAsync))(connected(), AddRow, cancellation.Token);
        }
        /// <summary>
        /// Appended to every message where repair did not complete, including the failed and
        /// boot-unknown outcomes.
        /// </summary>
        private static string Help {
            get { return "Автоматическое восстановление не завершено. В настройках включите «Разрешить удалённую диагностику» и обратитесь в поддержку."; }
        }
        /// <summary>
        /// Whole run: elevation, initial check, up to twelve repair passes with verification,
        /// resume scheduling, outcome and report, then an optional restart offer. Cancellation and
        /// any other exception each end in their own saved report.
        /// </summary>
        private async Task Run() {
            DoctorElevation elevation = null;
            var runReport = new DoctorRunReport();
            bool offerRestart = false;
            try {
                // A real run reads the persisted pending-reboot record. Under CheckOverride it
                // uses RestartOverride, or a default state if that is null.
                DoctorRestartState restart = CheckOverride == null ? DoctorResume.Pending(directory) : RestartOverride == null ? new DoctorRestartState() : RestartOverride();
                bool pendingAtStart = restart.Pending;
                // Resume invalidates the boot id. Keep it until every requested
                // component is present and active after the interrupted reboot.
                bool reboot = pendingAtStart;
                // Enabled only for a fresh run: one that was neither resumed nor started with a
                // reboot already pending.
                doctor.AutoClearStaleErrors = !resumed && !pendingAtStart;
                repairing = true;
                // One upfront elevation prompt, only in a real fresh run. repairing is held while
                // it waits, so the dialog cannot close during the prompt.
                if (CheckOverride == null && !resumed && !pendingAtStart) {
                    Status("Подтвердите один запрос администратора Windows для всей диагностики.");
                    elevation = await DoctorElevation.StartAsync(Handle);
                }
                repairing = false;
                // Before and After start as the same report object; passes replace After with
                // newer checks.
                DoctorReport report = await Check();
                runReport.Before = report;
                runReport.After = report;
                // attempted holds action keys, failed holds action names, and pendingIds holds
                // check ids whose action reported Pending. All three exclude work from later
                // passes in this run.
                var attempted = new HashSet<string>();
                var failed = new HashSet<string>();
                var pendingIds = new HashSet<string>();
                // Each pass performs one coherent action. A later stage, such as
                // loading the smart-card driver or the CSP validating an imported
                // certificate, is re-evaluated before it runs.
                for (int pass = 0; pass < 12 && !resumed && !pendingAtStart; pass++) {
                    // Some actions are alternatives rather than ordered stages.
                    // Eligibility, not priority, selects recovery: after the
                    // preceding steps, a token may be absent, partly registered,
                    // or registered with the wrong CSP.
                    var order = new[] { "install-usbip", "install-rutoken", "install-csp", "upgrade-csp", "install-cades", "recover-card", "install-browser-extension", "activate-browser-extension", "install-certificates" };
                    // Keeps checks that name a repair and are not pending. While a reboot is due,
                    // card recovery and certificate install are held back. Groups by action and
                    // orders them by position in the order array; unknown actions go last.
                    var groups = report.Checks
                        .Where(c => c.Repair != null && !pendingIds.Contains(c.Id) && (!reboot || (c.Repair != "recover-card" && c.Repair != "install-certificates")))
                        .GroupBy(c => c.Repair)
                        .OrderBy(g => { int i = Array.IndexOf(order, g.Key); return i < 0 ? order.Length : i; });
                    // Key equals the action name except for recover-card, whose key also lists
                    // sorted id=state pairs, such as recover-card:a=error,b=warning. Recovery can
                    // therefore run again when the affected checks or their states change, while
                    // every other action runs once. The first group that has not failed and has
                    // not been tried is taken.
                    var next = groups.Select(g => new { Action = g.Key, Checks = g.ToArray(), Key = g.Key + (g.Key == "recover-card" ? ":" + string.Join(",", g.Select(c => c.Id + "=" + c.State).OrderBy(s => s)) : "") }).FirstOrDefault(g => !failed.Contains(g.Action) && !attempted.Contains(g.Key));
                    // Nothing eligible remains, so the loop stops before the twelve-pass cap.
                    if (next == null) break;
                    attempted.Add(next.Key);
                    var step = new DoctorRunStep { Action = next.Action, Title = string.Join(", ", next.Checks.Select(c => c.Title)) };
                    runReport.Steps.Add(step);
                    repairing = true;
                    Status("Исправляю: " + step.Title + "…");
                    try {
                        // Browser extension actions never prompt. Any other action asks for
                        // elevation if none is held, for example when the upfront request returned
                        // nothing.
                        if (elevation == null && CheckOverride == null && next.Action != "install-browser-extension" && next.Action != "activate-browser-extension") {
                            Status("Подтвердите запрос администратора Windows для оставшихся системных изменений.");
                            elevation = await DoctorElevation.StartAsync(Handle);
                        }
                        // Status is passed as the progress callback and marshals itself, so the
                        // delegate may report from any thread.
                        DoctorRepairResult result = await restore(new[] { next.Action }, null, Status);
                        step.Pending = result.Pending;
                        step.PendingReason = result.PendingReason;
                        // A pending result never counts as success, even when the delegate reports
                        // Success.
                        step.Success = result.Success && !result.Pending;
                        step.Reboot = result.Reboot;
                        step.Message = result.Message ?? (result.Success ? "Операция выполнена." : "Операция не завершена.");
                        step.Done = result.Done;
                        // Sticky for the rest of the run: once a step needs a reboot, later passes
                        // skip card recovery and certificates.
                        reboot |= result.Reboot;
                        // Writes the resume record right away, so a reboot at any later moment
                        // still resumes the diagnosis.
                        if (result.Reboot && CheckOverride == null) restart = DoctorResume.Schedule(directory, true);
                        // Pending excludes only the step's checks. A plain failure excludes the
                        // whole action from later passes.
                        if (result.Pending) foreach (var c in next.Checks) pendingIds.Add(c.Id);
                        else if (!result.Success) failed.Add(next.Action);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception exception) { step.Message = DoctorRunReport.Reason(exception); step.Success = false; failed.Add(next.Action); DoctorJournal.Write(directory, "action-error", next.Action + ": " + step.Message, false); }
                    finally { step.FinishedUtc = DateTime.UtcNow.ToString("o"); repairing = false; }
                    // Checked after the step is recorded, so closing during an action still leaves
                    // that step in the report before the run ends.
                    cancellation.Token.ThrowIfCancellationRequested();
                    // Only successful steps that need no reboot are verified: up to three checks
                    // with 1.5 s pauses between them. Other steps get one plain re-check.
                    if (step.Success && !step.Reboot) {
                        Status("Проверяю результат исправления: " + step.Title + "…");
                        for (int verify = 0; verify < 3; verify++) {
                            report = await Check();
                            runReport.After = report;
                            // Compares the step's original checks against the fresh report.
                            if (DoctorRunReport.VerifyRepair(next.Checks, report)) {
                                step.Verified = true;
                                break;
                            }
                            if (verify < 2 && CheckOverride == null) await Task.Delay(1500, cancellation.Token);
                        }
                        // An unverified fix becomes a failure and its action is not tried again in
                        // this run.
                        if (!step.Verified) {
                            step.Success = false;
                            failed.Add(next.Action);
                            step.VerificationMessage = "Команда выполнена, но повторная проверка не подтвердила исправление. Проблема не отмечена как решённая.";
                            step.Message += " " + step.VerificationMessage;
                        }
                        else step.VerificationMessage = "Исправление подтверждено повторной проверкой.";
                    }
                    else { report = await Check(); runReport.After = report; }
                }
                // Rewrites or clears the resume record for the final reboot flag; reboot then
                // follows what was actually persisted.
                if (CheckOverride == null) {
                    restart = DoctorResume.Schedule(directory, reboot);
                    reboot = restart.Pending;
                }
                // ConnectionFailure compares the first and last reports and may add one extra
                // check, shown as its own row.
                var connection = DoctorRunReport.ConnectionFailure(runReport.Before, report);
                if (connection != null) { report.Checks.Add(connection); AddRow(connection); }
                bool incomplete = DoctorRunReport.Incomplete(report);
                // A boot-id problem only matters when a reboot is involved.
                bool bootUnknown = reboot && restart.BootUnknown;
                // A blocking policy or browser restart is an outcome, not an
                // exception and not an unsupported operation.
                bool browserPending = !reboot && DoctorRunReport.BrowserPending(report);
                bool browserRestricted = !reboot && DoctorRunReport.BrowserRestricted(report, runReport.Steps);
                // Precedence: boot unknown, reboot, browser pending, browser restricted,
                // incomplete, then connected or not. A reboot therefore hides browser and
                // incomplete states.
                runReport.Outcome = bootUnknown ? "incomplete" : reboot ? "reboot-required" : browserPending ? "browser-pending" : browserRestricted ? "browser-restricted" : incomplete ? "incomplete" : report.Connected ? "components-ready" : "token-not-checked";
                var text = bootUnknown ? "Не удалось определить идентификатор загрузки Windows и подтвердить активацию установленных компонентов. Запись ожидания сохранена. Повторять перезагрузку не нужно. " + Help : reboot ? "Для активации установленных компонентов нужна перезагрузка Windows. Выберите «Перезагрузить сейчас» или «Позже». После следующего входа диагностика продолжится автоматически." : browserPending ? DoctorRunReport.BrowserMessage(report, true) : browserRestricted ? DoctorRunReport.BrowserMessage(report, false) : incomplete ? "Остались нерешённые проблемы. " + Help : !report.Connected ? "Компоненты Windows проверены. Носитель отключён: обмен с ЭЦП и сертификат ещё не проверены." : "Проверка компонентов завершена; обнаруженные неисправности устранены. Подписание документов не выполнялось.";
                runReport.Message = text; ShowReport(runReport); Status(text);
                // The journal records success only when nothing is incomplete and no reboot is
                // due.
                DoctorJournal.Write(directory, "automatic-result", text, !incomplete && !reboot);
                // No restart is offered when the boot id is unknown, because the pending record
                // could not be confirmed.
                offerRestart = reboot && !bootUnknown;
                // The browser watch runs only in real runs.
                if ((browserPending || browserRestricted) && CheckOverride == null) WatchBrowser(runReport);
            }
            catch (OperationCanceledException) { runReport.Outcome = "cancelled"; runReport.Message = "Проверка остановлена."; ShowReport(runReport); Status(runReport.Message); }
            catch (Exception exception) { runReport.Outcome = "failed"; runReport.Message = DoctorRunReport.Reason(exception) + " " + Help; ShowReport(runReport); Status(runReport.Message); DoctorJournal.Write(directory, "automatic-error", runReport.Message, false); }
            finally {
                // Disposed on every path, including cancellation and failure.
                if (elevation != null) elevation.Dispose();
                repairing = false;
            }
            // Runs after the try, so an exception path leaves offerRestart false and the restart
            // strip hidden.
            restartNeeded = offerRestart;
            restartActions.Visible = restartNeeded;
            // Preserve the complete diagnostic report on the next screen before
            // requesting consent. Test isolation may continue to drive the
            // consent callback directly.
            if (offerRestart && (CheckOverride == null || RestartPromptOverride != null)) await OfferRestart();
        }

        /// <summary>
        /// Re-reads the pending record in real runs and hides the strip if it is gone or its boot
        /// id is unknown. A declined prompt is journaled as deferred; a confirmed one requests the
        /// restart. Errors go to the status line and the journal, and the button is re-enabled
        /// afterwards.
        /// </summary>
        private async Task OfferRestart() {
            if (!restartNeeded || repairing || restarting || IsDisposed || Disposing) return;
            restarting = true;
            restartButton.Enabled = false;
            try {
                if (CheckOverride == null) {
                    DoctorRestartState pending = DoctorResume.Pending(directory);
                    if (!pending.Pending || pending.BootUnknown) { restartNeeded = false; restartActions.Visible = false; return; }
                }
                // The prompt is modal to this dialog; a false result means the user chose later.
                bool confirmed = (RestartPromptOverride ?? new Func<IWin32Window, bool>(DoctorRestart.Confirm))(this);
                if (!confirmed) { DoctorJournal.Write(directory, "restart-deferred", "Пользователь отложил перезагрузку Windows.", true); return; }
                Status("Запрашиваю перезагрузку Windows…");
                // Under CheckOverride, a request handler is required, so a fixture cannot ask
                // Windows to restart.
                if (CheckOverride != null && RequestRestartOverride == null) throw new InvalidOperationException("Restart fixture requires an isolated request handler.");
                DoctorJournal.Write(directory, "restart-requested", "Пользователь выбрал перезагрузку Windows сейчас.", true);
                await (RequestRestartOverride ?? new Func<Task>(DoctorRestart.RequestAsync))();
                Status("Запрос перезагрузки отправлен Windows. После следующего входа диагностика продолжится автоматически.");
            } catch (Exception exception) {
                string message = "Не удалось перезагрузить Windows: " + DoctorRunReport.Reason(exception);
                Status(message); DoctorJournal.Write(directory, "restart-error", message, false);
            } finally { restarting = false; if (!IsDisposed && !Disposing) restartButton.Enabled = true; }
        }

        /// <summary>
        /// Replaces any earlier timer and allows two minutes. The browser kind and profile to wait
        /// for are taken from the final report's evidence.
        /// </summary>
        private void WatchBrowser(DoctorRunReport runReport) {
            if (browserWatch != null) { browserWatch.Stop(); browserWatch.Dispose(); }
            var until = DateTime.UtcNow.AddMinutes(2);
            object value;
            // With no quietDeployment evidence, expectedKind stays empty and only a snapshot
            // reporting an empty kind can match.
            var target = runReport.After.Evidence.TryGetValue("quietDeployment", out value) ? value as Dictionary<string, object> : null;
            string expectedKind = target == null ? "" : DoctorData.Text(target, "kind", "");
            string expectedProfile = "Default";
            var system = runReport.After.Evidence.TryGetValue("system", out value) ? value as Dictionary<string, object> : null;
            var browser = system != null && system.TryGetValue("browser", out value) ? value as Dictionary<string, object> : null;
            // The profile is read only when system evidence contains browser data; otherwise it
            // stays Default.
            if (browser != null) expectedProfile = DoctorData.Text(browser, "profile", "Default");
            browserWatch = new System.Windows.Forms.Timer { Interval = 2000 };
            // Each call adds another handler; each one disposes whatever timer is current, so
            // repeated calls do not leak timers.
            FormClosed += (s, e) => { if (browserWatch != null) { browserWatch.Stop(); browserWatch.Dispose(); browserWatch = null; } };
            browserWatch.Tick += async (s, e) => {
                // Skips a tick while the previous one is still awaiting, or once the form is gone.
                if (browserWatching || IsDisposed || Disposing) return;
                // At 2-second intervals this gives roughly sixty ticks before the deadline stops
                // the timer.
                if (DateTime.UtcNow >= until || cancellation.IsCancellationRequested) { browserWatch.Stop(); return; }
                browserWatching = true;
                try {
                    // The snapshot runs on the thread pool; the await resumes on the UI thread, so
                    // the controls below are touched safely.
                    var snapshot = await Task.Run(() => DoctorBrowser.Snapshot());
                    if (IsDisposed || Disposing || cancellation.IsCancellationRequested) return;
                    // Never substitute Chrome where an exact enterprise profile
                    // was prepared, and vice versa.
                    if (DoctorData.Text(snapshot, "kind", "") != expectedKind ||
                        (DoctorData.Text(snapshot, "profile", "Default") != expectedProfile &&
                         !(expectedKind == "firefox" && expectedProfile == "Default"))) return;
                    // Any state other than ok leaves the report untouched and waits for the next
                    // tick.
                    var check = DoctorBrowser.Check(snapshot);
                    if (check.State != "ok") return;
                    // Stopped before the report is rewritten, so no later tick applies the update
                    // twice.
                    browserWatch.Stop();
                    var report = runReport.After;
                    // Replaces the extension check instead of adding a second one.
                    report.Checks.RemoveAll(c => c.Id == "extension");
                    report.Checks.Add(check);
                    report.Evidence["quietDeployment"] = DoctorBrowserQuiet.Observe(snapshot, null, null, null);
                    // Updates the stored browser evidence only when the report already has a
                    // system entry.
                    if (report.Evidence.TryGetValue("system", out value) && value is Dictionary<string, object> systemNow) systemNow["browser"] = snapshot;
                    report.Connected = connected();
                    // Steps left pending on browser policy become verified successes, because the
                    // browser now shows the extension as enabled.
                    foreach (var step in runReport.Steps.Where(step => step.Pending && step.PendingReason == "browser-policy-application")) {
                        step.Pending = false;
                        step.Success = true;
                        step.Verified = true;
                        step.VerificationMessage = "Включение подтверждено после обновления состояния браузера.";
                        step.Message = step.VerificationMessage;
                    }
                    // Connection is re-evaluated because report.Connected was just refreshed.
                    var connectionNow = DoctorRunReport.ConnectionFailure(runReport.Before, report);
                    if (connectionNow != null) { report.Checks.Add(connectionNow); AddRow(connectionNow); }
                    bool incomplete = DoctorRunReport.Incomplete(report);
                    runReport.Outcome = incomplete ? "incomplete" : report.Connected ? "components-ready" : "token-not-checked";
                    runReport.Message = incomplete ? "Состояние расширения обновлено. Остальные пункты проверки требуют внимания." : report.Connected ? "Компоненты и включение расширения проверены. Подписание документов не выполнялось." : "Компоненты и включение расширения проверены. Подключите носитель с PIN приложения для проверки ЭЦП.";
                    // Rebuilds the list from the updated checks; ShowReport then appends step rows
                    // and saves a new copy of the report.
                    while (rows.Controls.Count > 0) rows.Controls[0].Dispose();
                    foreach (var item in report.Checks) AddRow(item);
                    ShowReport(runReport);
                    Status(runReport.Message);
                }
                catch (Exception exception) { DoctorJournal.Write(directory, "browser-observation", DoctorRunReport.Reason(exception), false); }
                finally { browserWatching = false; }
            };
            browserWatch.Start();
        }

        /// <summary>
        /// Adds one row per step: pending shows as a warning, success as ok, anything else as an
        /// error. Then saves the report and adds a link to the saved file. Any exception while
        /// saving or building the link becomes an error row.
        /// </summary>
        private void ShowReport(DoctorRunReport report) {
            foreach (var step in report.Steps) AddRow(new DoctorCheck("result-" + step.Action, "Восстановление: " + step.Title, step.Pending ? "warning" : step.Success ? "ok" : "error", step.Message, null));
            try {
                // Save before rendering so repeated automatic checks also keep
                // a complete report instead of replacing the visible outcome.
                string path = report.Save(directory);
                var link = new LinkLabel { Text = "Отчёт о работе сохранён · " + report.Id.Substring(0, 8), AutoSize = true, Margin = new Padding(3, 12, 3, 8) };
                // Failures opening the saved report are ignored, so a click never takes down the
                // dialog.
                link.LinkClicked += (s, e) => { try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { } };
                rows.Controls.Add(link);
            } catch (Exception exception) { AddRow(new DoctorCheck("report-save", "Отчёт", "error", "Не удалось сохранить отчёт: " + DoctorRunReport.Reason(exception), null)); }
        }
    }
}
