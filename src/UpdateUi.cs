/*
 * Owner-drawn buttons that share PaintedButton's input handling. The base tracks Hover and Pressed
 * from mouse, keyboard and focus events, repaints on every visual change, and implements
 * IButtonControl so a form can use it as AcceptButton. Subclasses only paint: ActionButton draws a
 * rounded filled label, SettingsButton a gear, and PinWindowButton a pushpin whose tilt and colour
 * show Pinned. Mouse clicks come from StandardClick; Enter, Space and the accessibility default
 * action go through PerformClick.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DorroLix {
	internal abstract class PaintedButton : Control, IButtonControl {
		/// <summary>
		/// Only the subclasses' OnPaint reads these flags, and every handler that changes them also
		/// calls Invalidate.
		/// </summary>
		protected bool Hover, Pressed;
		public DialogResult DialogResult { get; set; }
		protected PaintedButton() {
			Cursor = Cursors.Hand; BackColor = Theme.Background; TabStop = true; AccessibleRole = AccessibleRole.PushButton;
			// StandardClick lets the base raise Click on mouse-up. With StandardDoubleClick off, a
			// quick second click raises Click again instead of DoubleClick.
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			SetStyle(ControlStyles.StandardDoubleClick, false);
		}
		/// <summary>
		/// There is no default-state field, so this only repaints.
		/// </summary>
		public void NotifyDefault(bool value) { Invalidate(); }
		/// <summary>
		/// A disabled or unselectable button does nothing.
		/// </summary>
		public void PerformClick() { if (!Enabled || !CanSelect) { return; } OnClick(EventArgs.Empty); }
		/// <summary>
		/// DialogResult is copied to the form after the Click handlers run, for a mouse click as for
		/// PerformClick, which closes a modal form.
		/// </summary>
		protected override void OnClick(EventArgs e) { base.OnClick(e); if (DialogResult != DialogResult.None) { Form form = FindForm(); if (form != null) { form.DialogResult = DialogResult; } } }
		/// <summary>
		/// Enter clicks the focused button here and returns true, so the key goes no further.
		/// </summary>
		protected override bool ProcessDialogKey(Keys keys) { if (keys == Keys.Return) { PerformClick(); return true; } return base.ProcessDialogKey(keys); }
		/// <summary>
		/// Space only arms the button; Alt and Ctrl combinations are ignored.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Space && !e.Alt && !e.Control) { Pressed = true; e.Handled = true; Invalidate(); } base.OnKeyDown(e); }
		/// <summary>
		/// The click fires on key-up only while Pressed is still set, so losing focus or being
		/// disabled in between cancels it.
		/// </summary>
		protected override void OnKeyUp(KeyEventArgs e) { if (e.KeyCode == Keys.Space && Pressed) { Pressed = false; e.Handled = true; Invalidate(); PerformClick(); } base.OnKeyUp(e); }
		protected override void OnMouseEnter(EventArgs e) { Hover = true; Invalidate(); base.OnMouseEnter(e); }
		protected override void OnMouseLeave(EventArgs e) { Hover = false; Invalidate(); base.OnMouseLeave(e); }
		/// <summary>
		/// Only the left button takes focus and shows the pressed state.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { Focus(); Pressed = true; Invalidate(); } base.OnMouseDown(e); }
		protected override void OnMouseUp(MouseEventArgs e) { Pressed = false; Invalidate(); base.OnMouseUp(e); }
		/// <summary>
		/// Losing mouse capture clears Pressed, so the button never stays drawn as pressed.
		/// </summary>
		protected override void OnMouseCaptureChanged(EventArgs e) { Pressed = false; Invalidate(); base.OnMouseCaptureChanged(e); }
		protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
		protected override void OnFontChanged(EventArgs e) { Invalidate(); base.OnFontChanged(e); }
		protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
		protected override void OnLostFocus(EventArgs e) { Pressed = false; Invalidate(); base.OnLostFocus(e); }
		protected override void OnEnabledChanged(EventArgs e) { Pressed = false; Invalidate(); base.OnEnabledChanged(e); }
		/// <summary>
		/// Clearing to the parent's colour lets the rounded and round shapes blend in; with no
		/// parent, Theme.Background is used.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e) { e.Graphics.Clear(Parent == null ? Theme.Background : Parent.BackColor); }
		protected override AccessibleObject CreateAccessibilityInstance() { return new ButtonAccessibility(this); }
		private sealed class ButtonAccessibility : Control.ControlAccessibleObject {
			private readonly PaintedButton owner;
			public ButtonAccessibility(PaintedButton button) : base(button) { owner = button; }
			public override string DefaultAction { get { return "Нажать"; } }
			/// <summary>
			/// Routing through PerformClick keeps the Enabled and CanSelect checks for assistive
			/// tools.
			/// </summary>
			public override void DoDefaultAction() { owner.PerformClick(); }
		}
	}
	internal sealed class ActionButton : PaintedButton {
		public bool Primary = true;
		public ActionButton() { Font = Theme.Font(12f, FontStyle.Bold); }
		protected override void OnPaint(PaintEventArgs e) {
			e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			// Disabled always fills with Theme.Border. Primary darkens on hover or press, and the
			// secondary style turns from white to pale grey.
			Color fill = Enabled ? (Primary ? (Hover || Pressed ? Color.FromArgb(15, 98, 80) : Theme.Accent) : (Hover || Pressed ? Color.FromArgb(235, 240, 243) : Color.White)) : Theme.Border;
			// The radius is 12 at a 56-pixel side and scales with it: a 312×46 button gets
			// 46×12/56 ≈ 9.9.
			float radius = Math.Min(Width, Height) * 12f / 56f;
			// The one-pixel inset keeps the anti-aliased edge inside the control.
			using (System.Drawing.Drawing2D.GraphicsPath outline = Theme.Rounded(new RectangleF(1, 1, Width - 2, Height - 2), radius)) using (SolidBrush brush = new SolidBrush(fill)) { e.Graphics.FillPath(brush, outline); }
			TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? (Primary ? Color.White : Theme.Ink) : Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform);
			// The focus rectangle sits 7 px inside, drawn in a colour that contrasts with the
			// fill.
			if (Focused && ShowFocusCues) { ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(7, 7, Width - 14, Height - 14), Primary ? Color.White : Theme.Accent, fill); }
		}
	}
	internal sealed class SettingsButton : PaintedButton {
		public SettingsButton() { AccessibleName = "Настройки"; }
		protected override void OnPaint(PaintEventArgs e) {
			// The gear's outer radius is 27% of the smaller side; the hover disc is 90% of it.
			Graphics graphics = e.Graphics; graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; float diameter = Math.Min(Width, Height), centerX = Width / 2f, centerY = Height / 2f, radius = diameter * .27f;
			if (Hover && Enabled) { using (SolidBrush fill = new SolidBrush(Theme.Border)) graphics.FillEllipse(fill, centerX - diameter * .45f, centerY - diameter * .45f, diameter * .9f, diameter * .9f); }
			PointF[] teeth = new PointF[32];
			// The 32 points sit 11.25° apart, offset half a step. Indices with i % 4 of 1 or 2
			// reach full radius and the rest 74%, giving 8 teeth of two outer points each.
			for (int i = 0; i < teeth.Length; i++) { double angle = (i + .5) * Math.PI / 16; float reach = i % 4 == 1 || i % 4 == 2 ? radius : radius * .74f; teeth[i] = new PointF(centerX + (float)Math.Cos(angle) * reach, centerY + (float)Math.Sin(angle) * reach); }
			// Pen width scales with size but never drops below 1.5; the centre hole is 32% of the
			// gear radius.
			using (Pen pen = new Pen(Enabled ? Theme.Ink : Theme.Muted, Math.Max(1.5f, diameter * .045f))) { pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round; graphics.DrawPolygon(pen, teeth); graphics.DrawEllipse(pen, centerX - radius * .32f, centerY - radius * .32f, radius * .64f, radius * .64f); }
			if (Focused && ShowFocusCues) { ControlPaint.DrawFocusRectangle(graphics, new Rectangle(2, 2, Width - 4, Height - 4)); }
		}
	}
	internal sealed class PinWindowButton : PaintedButton {
		/// <summary>
		/// Setting Pinned also updates the accessible name and repaints.
		/// </summary>
		private bool pinned; public bool Pinned { get { return pinned; } set { pinned = value; AccessibleName = value ? "Открепить окно" : "Закрепить окно"; Invalidate(); } }
		protected override void OnPaint(PaintEventArgs e) {
			Graphics graphics = e.Graphics; graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; float diameter = Math.Min(Width, Height);
			if (Pinned || Hover) { using (SolidBrush fill = new SolidBrush(Pinned ? Theme.Pale : Theme.Border)) graphics.FillEllipse(fill, (Width - diameter * .9f) / 2, (Height - diameter * .9f) / 2, diameter * .9f, diameter * .9f); }
			// The pin is drawn in a 36-unit box centred on the origin, so a 28-pixel button scales
			// by about 0.78. An unpinned pin is tilted 35°. Save and Restore reset the transform
			// so the focus rectangle uses pixels.
			System.Drawing.Drawing2D.GraphicsState state = graphics.Save(); graphics.TranslateTransform(Width / 2f, Height / 2f); graphics.ScaleTransform(diameter / 36f, diameter / 36f); if (!Pinned) { graphics.RotateTransform(35); }
			// The 1.8 pen width is in box units, so the stroke scales with the button.
			using (Pen pen = new Pen(Enabled ? (Pinned ? Theme.Accent : Theme.Ink) : Theme.Muted, 1.8f)) { pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round; graphics.DrawPolygon(pen, new PointF[] { new PointF(-5, -9), new PointF(5, -9), new PointF(5, -6), new PointF(3, -6), new PointF(3, -2), new PointF(6, 1), new PointF(-6, 1), new PointF(-3, -2), new PointF(-3, -6), new PointF(-5, -6) }); graphics.DrawLine(pen, 0, 1, 0, 10); }
			graphics.Restore(state);
			if (Focused && ShowFocusCues) { ControlPaint.DrawFocusRectangle(graphics, new Rectangle(2, 2, Width - 4, Height - 4)); }
		}
	}
}
