/*
 * Renders a support chat as a scrolling column of message bubbles. ChatPresentation turns raw
 * message dictionaries into display values: author label, local time, day heading and whether a
 * key sends. ChatTimeline receives messages one at a time through AddMessage, inserting a day
 * divider whenever the date changes and building a ChatMessageRow for each message. It trims the
 * oldest rows once count or text-size limits are exceeded. A batch should end with FinishBatch,
 * which re-measures every row to the current width and either scrolls to the newest message or
 * raises NewMessages so the caller can signal unseen messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DorroLix {
    internal static class ChatPresentation {
        /// <summary>
        /// Unknown or null roles fall to the default label, so every message gets some author text.
        /// </summary>
        internal static string Author(string role) {
            switch(role) {
                case "client": return "Вы";
                case "operator": return "Специалист поддержки";
                case "senior_ai": return "Старший помощник · ИИ";
                case "bot": return "Помощник Ключер";
                case "file": return "Вложение";
                default: return "Поддержка";
            }
        }
        /// <summary>
        /// Returns null instead of throwing when "ts" is missing, null, non-numeric or out of
        /// range, so callers can simply omit the time and day divider. Fractional seconds are
        /// floored, so 1.9 becomes 1 and -0.5 becomes -1. The bounds are the Unix-second range that
        /// DateTimeOffset.FromUnixTimeSeconds accepts.
        /// </summary>
        internal static DateTimeOffset? LocalTime(Dictionary<string, object> message, TimeZoneInfo zone = null) {
            object raw; if (!message.TryGetValue("ts", out raw) || raw == null) return null;
            try {
                double seconds = Convert.ToDouble(raw, System.Globalization.CultureInfo.InvariantCulture);
                if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < -62135596800.0 || seconds > 253402300799.0) return null;
                return TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds((long)Math.Floor(seconds)), zone ?? TimeZoneInfo.Local);
            } catch(Exception error) when(error is FormatException || error is InvalidCastException || error is OverflowException || error is ArgumentException) { return null; }
        }
        /// <summary>
        /// Only the date parts are compared. A message dated one day before today gets the second
        /// label, and anything older gets a full Russian-culture date.
        /// </summary>
        internal static string Day(DateTime date, DateTime today) {
            if(date.Date == today.Date) return "Сегодня"; if(date.Date == today.Date.AddDays(-1)) return "Вчера";
            return date.ToString("d MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
        }
        /// <summary>
        /// Only plain Enter or exactly Ctrl+Enter count, so Shift+Enter or Alt+Enter return false.
        /// </summary>
        internal static bool SendKey(Keys keys) { return keys == Keys.Enter || (keys == (Keys.Control | Keys.Enter)); }
    }

    /// <summary>
    /// A rounded, outlined panel used as the message bubble. Children painted over it must set
    /// their own BackColor to Fill to blend in.
    /// </summary>
    internal sealed class ChatSurface : Panel {
        public Color Fill = Color.White, Stroke = Theme.Border; public int Radius = 16;
        internal ChatSurface() { SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer, true); }
        /// <summary>
        /// Clearing to the parent's colour makes the corners outside the rounded path match
        /// whatever the bubble sits on.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { e.Graphics.Clear(Parent == null ? Theme.Background : Parent.BackColor); }
        protected override void OnPaint(PaintEventArgs e) {
            if(Width < 3 || Height < 3) return; e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Clamps the radius to half the smaller side, minus one. A 20-pixel-high surface gets
            // radius min(16, 9) = 9, so the path never folds over itself.
            using(var path = Theme.Rounded(new RectangleF(1,1,Width-2,Height-2), Math.Min(Radius, Math.Min(Width,Height) / 2f - 1)))
            using(var brush = new SolidBrush(Fill)) using(var pen = new Pen(Stroke)) { e.Graphics.FillPath(brush, path); e.Graphics.DrawPath(pen, path); }
            if(!string.IsNullOrEmpty(Text)) TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPrefix);
            base.OnPaint(e);
        }
    }

    internal sealed class ChatIconButton : PaintedButton {
        internal bool SendIcon;
        internal ChatIconButton(bool send) { SendIcon = send; Size = new Size(42,42); AccessibleName = send ? "Отправить сообщение" : "Прикрепить файл"; }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The send variant shows Accent when enabled and Border when disabled. The attach
            // variant only reacts to hover.
            Color fill = SendIcon ? (Enabled ? Theme.Accent : Theme.Border) : (Hover ? Theme.Pale : Color.White);
            using(var path = Theme.Rounded(new RectangleF(1,1,Width-2,Height-2), 12)) using(var brush = new SolidBrush(fill)) g.FillPath(brush, path);
            float x = Width / 2f, y = Height / 2f;
            using(var pen = new Pen(SendIcon && Enabled ? Color.White : (Enabled ? Theme.Accent : Theme.Muted), 1.9f)) {
                pen.StartCap = pen.EndCap = System.Drawing.Drawing2D.LineCap.Round; pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                if(SendIcon) {
                    // Draws a closed arrow shape pointing right with a notch at x-4, plus a shaft
                    // from that notch toward the tip.
                    g.DrawLines(pen, new[]{new PointF(x - 8, y - 7), new PointF(x + 9, y), new PointF(x - 8, y + 7), new PointF(x - 4, y), new PointF(x - 8, y - 7)});
                    g.DrawLine(pen, x - 4, y, x + 8, y);
                } else {
                    // The arcs and lines together form a paperclip outline centred on the button.
                    g.DrawArc(pen, x - 6, y - 9, 12, 12, 180, 180);
                    g.DrawLine(pen, x - 6, y - 3, x - 6, y + 7);
                    g.DrawArc(pen, x - 6, y + 2, 9, 9, 0, 180);
                    g.DrawLine(pen, x + 3, y + 6, x + 3, y - 3);
                    g.DrawArc(pen, x - 3, y - 6, 6, 6, 180, 180);
                    g.DrawLine(pen, x - 3, y - 3, x - 3, y + 4);
                }
            }
            if(Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, new Rectangle(5,5,Width-10,Height-10));
        }
    }

    internal sealed class ChatMessageRow : Panel {
        internal readonly bool Own; internal readonly ChatSurface Bubble; internal readonly RichTextBox Body; internal readonly Label Author, Time;
        readonly FlowLayoutPanel attachments; readonly string messageText; readonly Font bodyFont = Theme.Font(10.5f, FontStyle.Regular), smallFont = Theme.Font(8.5f, FontStyle.Regular), authorFont = Theme.Font(8.5f, FontStyle.Bold); readonly ToolTip hints = new ToolTip(); bool measuring;
        /// <summary>
        /// Every child reads Bubble.Fill for its BackColor, so Bubble must exist before the labels
        /// and text box are created. Attachments without an id are skipped. Filenames are reduced
        /// to their last path segment before display and download.
        /// </summary>
        internal ChatMessageRow(Dictionary<string, object> message, Action<string,string> download) {
            Own = WireJson.Text(message,"role") == "client"; messageText = WireJson.Text(message,"text") ?? ""; Margin = new Padding(0,0,0,12); BackColor = Theme.Background;
            Bubble = new ChatSurface { Fill = Own ? Theme.Accent : Color.White, Stroke = Own ? Theme.Accent : Theme.Border }; Controls.Add(Bubble);
            Color textColor = Own ? Color.White : Theme.Ink, metaColor = Own ? Color.FromArgb(209,233,226) : Theme.Muted;
            Author = new Label { Text = ChatPresentation.Author(WireJson.Text(message,"role")), Font = authorFont, ForeColor = metaColor, AutoSize = false, BackColor = Bubble.Fill, UseMnemonic = false }; Bubble.Controls.Add(Author);
            Body = new RichTextBox { Name = "ChatMessageText", Text = messageText, ReadOnly = true, DetectUrls = false, BorderStyle = BorderStyle.None, BackColor = Bubble.Fill, ForeColor = textColor, Font = bodyFont, WordWrap = true, ScrollBars = RichTextBoxScrollBars.None, TabStop = false }; Bubble.Controls.Add(Body);
            DateTimeOffset? timestamp = ChatPresentation.LocalTime(message); Time = new Label { Text = timestamp.HasValue ? timestamp.Value.ToString("HH:mm") : "", Font = smallFont, ForeColor = metaColor, AutoSize = false, TextAlign = ContentAlignment.MiddleRight, BackColor = Bubble.Fill }; Bubble.Controls.Add(Time);
            if(timestamp.HasValue) hints.SetToolTip(Time, DeviceTime.Format(timestamp.Value));
            attachments = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Bubble.Fill, Margin = Padding.Empty, Padding = Padding.Empty }; Bubble.Controls.Add(attachments);
            foreach(var file in ChatClient.Rows(message, "attachments")) {
                string id = WireJson.Text(file, "id"); if(string.IsNullOrEmpty(id)) continue; string filename = System.IO.Path.GetFileName(WireJson.Text(file, "filename") ?? "вложение");
                var link = new LinkLabel { Text = "↓ " + filename, AutoSize = true, LinkColor = textColor, ActiveLinkColor = textColor, VisitedLinkColor = textColor, BackColor = Bubble.Fill, UseMnemonic = false, Margin = new Padding(0,5,0,5), Font = bodyFont }; link.LinkClicked += delegate { download(id, filename); }; attachments.Controls.Add(link);
            }
            // Copy silently ignores clipboard failures and does nothing for an empty message.
            var menu = new ContextMenuStrip(); menu.Items.Add("Копировать сообщение", null, delegate { try { if(messageText.Length > 0) Clipboard.SetText(messageText); } catch(System.Runtime.InteropServices.ExternalException) {} }); Bubble.ContextMenuStrip = menu;
            // Content resizes re-run layout at the current width. The measuring flag stops the
            // resize caused by Arrange itself from recursing.
            Body.ContentsResized += delegate { if(!measuring && Width > 0) Arrange(Width); };
        }
        /// <summary>
        /// Lays out children top to bottom and sets the row height to the total. Example: at width
        /// 600 the bubble may reach min(540, 510) = 510. A short text whose measured width plus 36
        /// is 136 is raised to the 200 minimum, leaving inner width 172. Own messages are
        /// right-aligned and hide the author line.
        /// </summary>
        internal void Arrange(int width) {
            if(measuring || IsDisposed) return; measuring = true;
            try {
                Width = Math.Max(120, width); int maxBubble = Math.Max(100, Math.Min(540, (int)(Width * .85))), natural = TextRenderer.MeasureText(messageText, bodyFont, new Size(2000, int.MaxValue), TextFormatFlags.NoPrefix).Width + 36;
                int bubbleWidth = Math.Min(maxBubble, Math.Max(200, natural)), inner = Math.Max(60, bubbleWidth - 28), y = 12;
                Author.Visible = !Own; Author.SetBounds(14,y,inner,authorFont.Height+3); if(!Own) y += Author.Height + 5;
                // The text is measured with a padding allowance of 8 pixels, and empty text takes
                // no height.
                int bodyHeight = messageText.Length == 0 ? 0 : TextRenderer.MeasureText(messageText, bodyFont, new Size(Math.Max(1,inner-8), int.MaxValue), TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak|TextFormatFlags.TextBoxControl).Height + 4;
                Body.Visible = messageText.Length > 0; Body.SetBounds(14,y,inner,Math.Max(1,bodyHeight));
                // Once the handle exists, the real position of the last character can grow the
                // height when GDI measurement underestimates RichTextBox wrapping.
                if(Body.IsHandleCreated && Body.TextLength > 0) bodyHeight = Math.Max(bodyHeight, Body.GetPositionFromCharIndex(Body.TextLength-1).Y + bodyFont.Height + 8); Body.Height = Math.Max(1,bodyHeight); y += bodyHeight;
                // Attachment links are capped at the inner width so long names wrap inside the
                // bubble.
                foreach(var child in attachments.Controls.OfType<LinkLabel>()) child.MaximumSize = new Size(inner,0); attachments.Width = inner; attachments.PerformLayout(); attachments.SetBounds(14,y,inner,attachments.GetPreferredSize(new Size(inner,0)).Height); y += attachments.Height;
                Time.Visible = Time.Text.Length > 0; Time.SetBounds(14,y+3,inner,smallFont.Height+3); y += (Time.Visible ? Time.Height + 3 : 0) + 12;
                Bubble.SetBounds(Own ? Width - bubbleWidth : 0, 0, bubbleWidth, y); Height = y;
            } finally { measuring = false; }
        }
        /// <summary>
        /// The fonts are disposed only after base.Dispose has disposed the child controls that
        /// still reference them.
        /// </summary>
        protected override void Dispose(bool disposing) {if(disposing) { hints.Dispose(); if(Bubble.ContextMenuStrip != null) Bubble.ContextMenuStrip.Dispose(); } base.Dispose(disposing); if(disposing) { bodyFont.Dispose(); smallFont.Dispose(); authorFont.Dispose(); } }
    }

    /// <summary>
    /// Child controls run, in order: the empty-state label, then day divider labels interleaved
    /// with message rows. The messages list tracks only the rows, oldest first. The characters
    /// field is the sum of their text lengths.
    /// </summary>
    internal sealed class ChatTimeline : FlowLayoutPanel {
        readonly List<ChatMessageRow> messages = new List<ChatMessageRow>();
        readonly Label empty;
        /// <summary>
        /// The date of the last divider added. Trimming does not reset it.
        /// </summary>
        DateTime? lastDay;
        bool arranging;
        int characters;
        internal event Action NewMessages;
        internal ChatTimeline() {
            Name = "ChatTimeline"; Dock = DockStyle.Fill; AutoScroll = true; FlowDirection = FlowDirection.TopDown; WrapContents = false; Padding = new Padding(20,20,20,12); BackColor = Theme.Background;
            empty = new Label { Text = "Чем можем помочь?\n\nНапишите вопрос — поможем с настройкой\nи работой Ключер.", AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Muted, Height = 150, Margin = new Padding(0,35,0,0) }; Controls.Add(empty);
            SizeChanged += delegate { Arrange(); };
        }
        /// <summary>
        /// Counts as at the bottom when there is no scrollbar or the view is within 60 pixels of
        /// the end.
        /// </summary>
        internal bool AtBottom { get { return !VerticalScroll.Visible || (-AutoScrollPosition.Y + ClientSize.Height >= DisplayRectangle.Height - 60); } }
        internal int MessageCount { get { return messages.Count; } }
        /// <summary>
        /// Removes and disposes every control except the empty-state label, then resets the
        /// counters and divider tracking.
        /// </summary>
        internal void ClearMessages() { foreach(Control child in Controls.Cast<Control>().Where(c => c != empty).ToArray()) { Controls.Remove(child); child.Dispose(); } messages.Clear(); characters = 0; lastDay = null; empty.Visible = true; AutoScrollPosition = Point.Empty; Arrange(); }
        /// <summary>
        /// A divider is added only for timestamped messages whose date differs from the previous
        /// divider. Its text is computed against the clock at insertion and is not refreshed later.
        /// </summary>
        internal void AddMessage(Dictionary<string,object> message, Action<string,string> download) { empty.Visible = false; var at = ChatPresentation.LocalTime(message); if(at.HasValue && lastDay != at.Value.Date) { lastDay = at.Value.Date; var divider = new Label { Text = ChatPresentation.Day(lastDay.Value, DateTime.Now), Tag="day", Height=30, TextAlign=ContentAlignment.MiddleCenter, ForeColor=Theme.Muted, Margin=new Padding(0,3,0,10) }; Controls.Add(divider); }
            var row = new ChatMessageRow(message, download); messages.Add(row); characters += row.Body.TextLength; Controls.Add(row);
            // Drops oldest rows while more than 200 remain, or while text exceeds 250000
            // characters. At least one row is always kept, even if it alone exceeds the character
            // limit.
            while(messages.Count > 200 || (characters > 250000 && messages.Count > 1)) { var old = messages[0]; characters -= old.Body.TextLength; messages.RemoveAt(0); Controls.Remove(old); old.Dispose(); }
            // Remove orphaned date dividers after trimming.
            if(messages.Count > 0) { int firstIndex = Controls.IndexOf(messages[0]); foreach(Control child in Controls.Cast<Control>().Take(firstIndex).Where(c => c != empty).Reverse().Skip(1).ToArray()) { Controls.Remove(child); child.Dispose(); } }
        }
        /// <summary>
        /// Does nothing unless the batch changed something. Follow scrolls to the end; otherwise
        /// subscribers are told new messages arrived.
        /// </summary>
        internal void FinishBatch(bool follow, bool changed) { if(!changed) return; Arrange(); if(follow) JumpToLatest(); else if(NewMessages != null) NewMessages(); }
        /// <summary>
        /// PerformLayout first so the scroll range includes the new rows. Maximum minus LargeChange
        /// plus one is the highest reachable scroll value.
        /// </summary>
        internal void JumpToLatest() { if(!IsDisposed && messages.Count > 0) { PerformLayout(); AutoScrollPosition = new Point(0, Math.Max(0, VerticalScroll.Maximum - VerticalScroll.LargeChange + 1)); } }
        void Arrange() {
            if(arranging || IsDisposed) return; arranging = true;
            try {
                // The scrollbar width is always subtracted, so rows keep the same width whether or
                // not the scrollbar is showing.
                int width = Math.Max(120, ClientSize.Width - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 2); SuspendLayout(); empty.Width = width;
                foreach(var row in messages) row.Arrange(width);
                // All labels other than the empty one are dividers and span the full width.
                foreach(var label in Controls.OfType<Label>().Where(l => l != empty)) label.Width = width;
                ResumeLayout(true);
            } finally { arranging = false; }
        }
    }
}
