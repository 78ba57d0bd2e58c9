/*
 * TokenGlyph draws a circle and shield whose colours follow Connected. PinDialog asks for the app
 * PIN, either to set it up with a repeat field or to unlock. The typed PIN is checked against
 * ValidPin, then against the repeat in setup mode, then by the optional verification callback, and
 * only then does it become PinValue with DialogResult OK. An optional asynchronous alternative
 * unlock can also return OK, but leaves PinValue null. Dispose clears PinValue, so callers must
 * read it first.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
namespace DorroLix {
	internal sealed class TokenGlyph : Control {
		/// <summary>
		/// This is a plain field, so changing it does not repaint; the owner must call Invalidate.
		/// </summary>
		public bool Connected;
		public TokenGlyph() { DoubleBuffered = true; }
		protected override void OnPaint(PaintEventArgs e) {
			e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			using (SolidBrush fill = new SolidBrush(Connected ? Theme.Pale : Color.FromArgb(235, 239, 244))) { e.Graphics.FillEllipse(fill, 2, 2, Width - 4, Height - 4); }
			Theme.Shield(e.Graphics, new Rectangle(Width / 4, Height / 4, Width / 2, Height / 2), Connected ? Theme.Accent : Color.FromArgb(102, 120, 139));
		}
	}
	internal sealed class PinDialog : Form {
		private readonly Label error;
		private readonly ActionButton submit;
		/// <summary>
		/// The callback returns null to accept, or a message that is shown under the field.
		/// </summary>
		private readonly Func<string, string> verify;
		public string PinValue { get; private set; }
		private readonly TextBox pin = new TextBox();
		private readonly TextBox repeat = new TextBox();
		/// <summary>
		/// setup adds the repeat field and a taller layout. With no title, the button reads as
		/// connecting, otherwise as continuing.
		/// </summary>
		public PinDialog(bool setup, Func<string, string> verification = null, string title = null, Func<IntPtr, Task<bool>> helloUnlock = null) {
			verify = verification;
			Theme.Dialog(this, title ?? (setup ? "Создайте PIN приложения" : "Подключение подписи"), new Size(360, setup ? 364 : 290));
			Controls.Add(Theme.Label(setup ? "Защитите подключение" : "Введите PIN приложения", new Rectangle(24, 22, 312, 30), 15f, null, FontStyle.Bold));
			Controls.Add(Theme.Label(setup ? "От 6 до 12 цифр. Этот PIN защищает\nдоступ к подписи с этого компьютера." : "Он задан при первом запуске Ключер.", new Rectangle(24, 61, 312, 45), 10f, Theme.Muted, FontStyle.Regular));
			pin.SetBounds(24, 115, 312, 32); pin.Font = Theme.Font(16f, FontStyle.Regular); pin.UseSystemPasswordChar = true; pin.MaxLength = 12; pin.AccessibleName = "PIN приложения"; Controls.Add(pin);
			// top is the y of the error label, pushed below the repeat field in setup mode.
			int top = 158;
			if (setup) {
				Controls.Add(Theme.Label("Повторите PIN", new Rectangle(24, 157, 312, 22), 10f, Theme.Muted, FontStyle.Regular));
				repeat.SetBounds(24, 182, 312, 32); repeat.Font = Theme.Font(16f, FontStyle.Regular); repeat.UseSystemPasswordChar = true; repeat.MaxLength = 12; repeat.AccessibleName = "Повтор PIN приложения"; Controls.Add(repeat);
				top = 225;
			}
			error = Theme.Label("", new Rectangle(24, top, 312, 42), 9f, Theme.Danger, FontStyle.Regular);
			Controls.Add(error);
			submit = new ActionButton { Text = setup ? "Сохранить PIN" : title == null ? "Подключить" : "Продолжить", Bounds = new Rectangle(24, top + 47, 312, 46) };
			submit.Click += (sender, args) => {
				if (!PinCipher.ValidPin(pin.Text)) { error.Text = "Введите от 6 до 12 цифр."; return; }
				if (setup && pin.Text != repeat.Text) { error.Text = "PIN не совпадают."; return; }
				// Verification runs synchronously on the UI thread, so the button is disabled
				// meanwhile; finally re-enables it even after an early return.
				submit.Enabled = false; UseWaitCursor = true;
				try {
					string problem = verify == null ? null : verify(pin.Text);
					// A rejected PIN clears the field and refocuses it for another try.
					if (problem != null) { error.Text = problem; pin.Clear(); pin.Focus(); return; }
					PinValue = pin.Text; DialogResult = DialogResult.OK; Close();
				} catch (Exception failure) { error.Text = failure.Message; }
				finally { submit.Enabled = true; UseWaitCursor = false; }
			};
			Controls.Add(submit);
			AcceptButton = submit;
			KeyPreview = true;
			// Escape closes without setting DialogResult, so a modal caller does not see OK.
			KeyDown += (sender, e) => { if (e.KeyCode == Keys.Escape) { Close(); } };
			Shown += (sender, args) => { pin.Focus(); };
			if (helloUnlock != null) { OfferHello(helloUnlock); }
			Theme.EndLayout(this);
		}
		/// <summary>
		/// The dialog grows by 40 px and the button goes 26 px above the old bottom: a 290-high
		/// client area puts it at 264–296 in a 330-high dialog.
		/// </summary>
		public void OfferHello(Func<IntPtr, Task<bool>> unlock) {
			bool busy = false; int top = ClientSize.Height - 26;
			ClientSize = new Size(ClientSize.Width, ClientSize.Height + 40);
			Button hello = new Button { Text = "Использовать Windows Hello", Bounds = new Rectangle(24, top, 312, 32) };
			Controls.Add(hello);
			// Closing is cancelled while the unlock is pending, so the form and its Handle stay
			// alive under the await.
			FormClosing += (sender, e) => { if (busy) { e.Cancel = true; } };
			hello.Click += async (sender, args) => {
				busy = true; hello.Enabled = false; submit.Enabled = false;
				try {
					// Success returns OK without setting PinValue, which tells the caller this
					// path was used.
					if (await unlock(Handle)) { busy = false; DialogResult = DialogResult.OK; Close(); return; }
					error.Text = "Подтверждение отменено. Можно ввести PIN.";
				} catch (Exception failure) { error.Text = failure.Message; }
				finally { busy = false; if (!IsDisposed) { hello.Enabled = true; submit.Enabled = true; } }
			};
		}
		protected override void Dispose(bool disposing) {
			// Clearing the boxes and PinValue means the PIN text is not left in this object after
			// disposal.
			if (disposing) { pin.Clear(); repeat.Clear(); PinValue = null; }
			base.Dispose(disposing);
		}
	}
}
