/*
 * Drives the subscription purchase dialog: the user picks a term and extra devices, the form shows
 * the total, issues an invoice through the billing session and saves its PDF. Every backend call
 * goes through Run, which opens the session from the factory on first use, disables the inputs and
 * reports errors in Result. The busy flag keeps calls from overlapping and blocks closing the
 * form. Status pushed in through ApplyLive is held while a call runs and applied when it ends.
 * Dispose cancels outstanding work and releases the session. BillingPlan is one tariff of the
 * catalogue and formats amounts and the status sentence.
 */
namespace DorroLix;

using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

// In-app payment flow: choose a plan, issue an invoice, see its status, get
// the PDF. Everything is read from the billing service itself; nothing on
// this computer is authoritative. The form keeps one authenticated session
// and disposes it together with the form.
/// <summary>Interactive subscription form.</summary>
internal sealed class SubscriptionForm : Form {
  /// <summary>
  /// Factory that receives this form as owner window; Run calls it only while no session exists and
  /// treats a null result as cancellation.
  /// </summary>
  readonly Func<IWin32Window, IClientBilling> open;
  readonly CancellationTokenSource cancellation = new CancellationTokenSource();
  internal readonly ComboBox Plans = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
  internal readonly NumericUpDown Clients = new NumericUpDown { Minimum = 0, Maximum = 10000 };
  internal readonly NumericUpDown Signatures = new NumericUpDown { Minimum = 0, Maximum = 10000 };
  internal readonly Label Total;
  internal readonly Label Result;
  internal readonly Label InvoiceInfo;
  internal readonly ActionButton Create;
  internal readonly ActionButton Download;
  public Dictionary<string, object> LastStatus { get; private set; }
  IClientBilling session;
  /// <summary>
  /// Latest status that arrived while a call was running; only the newest is kept, and Run applies
  /// it in its finally block.
  /// </summary>
  Dictionary<string, object> pendingLive;
  readonly bool closeWhenActive;
  /// <summary>
  /// busy stops Run from reentering; loaded lets the device counters take server values only on the
  /// first defaulting Apply; released keeps Dispose from running its cleanup twice.
  /// </summary>
  bool busy, loaded, released;
  /// <summary>
  /// requestJson is the cached invoice request body and requestTerms the plan, counts and total it
  /// was built for; both persist across Issue calls for the life of the form.
  /// </summary>
  string requestJson, requestTerms;
  Dictionary<string, object> invoice;

  /// <summary>Initializes the form without an immediate session creation.</summary>
  public SubscriptionForm(Func<IWin32Window, IClientBilling> factory, bool autoLoad = true,
                         bool autoCloseWhenActive = false) {
    open = factory;
    closeWhenActive = autoCloseWhenActive;
    Theme.Dialog(this, "Подписка · Ключер", new Size(530, 650));
    Controls.Add(Theme.Label("Подписка «Ключер»", new Rectangle(24, 20, 482, 35),
        18, null, FontStyle.Bold));
    Controls.Add(Theme.Label("5 клиентских устройств и 3 USB-носителя на одном сервере.\n" +
        "Счёт выставляется по реквизитам владельца сервера.", new Rectangle(24, 64, 482, 48),
        10, Theme.Ink));
    Controls.Add(Theme.Label("Срок подписки", new Rectangle(24, 126, 482, 24), 11, null,
        FontStyle.Bold));
    Plans.SetBounds(24, 157, 482, 34); Plans.Font = Theme.Font(12);
    Plans.ForeColor = Theme.Ink; Plans.BackColor = Color.White;
    Plans.AccessibleName = "Срок подписки";
    Controls.Add(Plans);
    // Built-in plans shown until the first status rebuilds the list in Apply.
    foreach (var item in new[] {
      new BillingPlan { Code = "monthly", Name = "Месяц", Amount = 99000, Addon = 10000 },
      new BillingPlan { Code = "quarterly", Name = "Квартал", Amount = 267300, Addon = 27000, Discount = 10 },
      new BillingPlan { Code = "yearly", Name = "Год", Amount = 950400, Addon = 96000, Discount = 20 } }) {
        Plans.Items.Add(item);
    }
    Plans.SelectedIndex = 0;
    Controls.Add(Theme.Label("Дополнительные устройства", new Rectangle(24, 211, 340, 26), 11));
    Clients.ForeColor = Theme.Ink; Clients.BackColor = Color.White;
    Clients.SetBounds(390, 208, 116, 30);
    Clients.AccessibleName = "Дополнительные клиентские устройства";
    Controls.Add(Clients);
    Controls.Add(Theme.Label("Дополнительные USB-носители", new Rectangle(24, 253, 340, 26), 11));
    Signatures.ForeColor = Theme.Ink; Signatures.BackColor = Color.White;
    Signatures.SetBounds(390, 250, 116, 30);
    Signatures.AccessibleName = "Дополнительные USB-носители";
    Controls.Add(Signatures);
    Controls.Add(Theme.Label("По 100 ₽ в месяц. Скидка тарифа действует и на дополнения.\n" +
        "Дополнения в этом счёте приобретаются на весь выбранный срок.",
        new Rectangle(24, 294, 482, 43), 9, Theme.Ink));
    Total = Theme.Label("", new Rectangle(24, 351, 482, 34), 18, null, FontStyle.Bold);
    Controls.Add(Total);
    Create = new ActionButton { Text = "Выставить счёт",
      Bounds = new Rectangle(24, 404, 482, 48) };
    Download = new ActionButton { Text = "Скачать счёт PDF", Primary = false,
      Bounds = new Rectangle(24, 500, 482, 44), Enabled = false };
    InvoiceInfo = Theme.Label("Счёт ещё не выставлен.", new Rectangle(24, 467, 482, 27), 10);
    Controls.Add(InvoiceInfo);
    Result = Theme.Label("После зачисления оплаты подписка включится автоматически. " + 
        "Для покупки PIN приложения не нужен.",
        new Rectangle(24, 560, 482, 73), 10, Theme.Ink);
    // The payment status can be longer than one line on every supported
    // Windows DPI. Keep it inside the dialog's accessibility tree and do not
    // rely on ellipsis for the canonical message.
    Result.AccessibleName = "Результат проверки оплаты";
    Result.AutoEllipsis = false;
    Controls.Add(Result);
    Controls.Add(Create); Controls.Add(Download);
    Plans.SelectedIndexChanged += (a, b) => UpdateTotal();
    Clients.ValueChanged += (a, b) => UpdateTotal();
    Signatures.ValueChanged += (a, b) => UpdateTotal();
    // The handlers are attached after the initial selection, so the first total is computed here.
    UpdateTotal();
    Create.Click += async (a, b) => await Issue();
    Download.Click += async (a, b) => await SavePdf();
    FormClosing += (sender, e) => {
      // Closing while a request is active would discard its result. Finish
      // the already-active backend call first.
      if (busy) {
        e.Cancel = true;
        Result.Text = "Дождитесь завершения запроса. Это займёт несколько секунд.";
      }
    };
    if (autoLoad) {
      // The first status load waits until the window is visible, because Run passes this form to
      // the factory as owner.
      Shown += async (a, b) => await RefreshPayment();
    }
    Theme.EndLayout(this);
  }

  /// <summary>
  /// With no plan selected the total keeps its previous text.
  /// </summary>
  void UpdateTotal() {
    var plan = Plans.SelectedItem as BillingPlan;
    if (plan != null) Total.Text = "Итого: " + BillingPlan.Money(
        plan.Total((int)Clients.Value, (int)Signatures.Value));
  }

  /// <summary>
  /// A call made while another is running returns at once and does nothing. Otherwise the work is
  /// awaited on the UI thread, so it may update controls after each await.
  /// </summary>
  async Task Run(Func<Task> work) {
    if (busy) return;
    busy = true; Create.Enabled = false; Download.Enabled = false;
    Plans.Enabled = Clients.Enabled = Signatures.Enabled = false;
    try {
      Result.ForeColor = Theme.Ink; Result.Text = "Связываюсь с сервисом…";
      if (session == null) {
        session = open(this);
        if (session == null) throw new OperationCanceledException();
      }
      await work();
    } catch (OperationCanceledException) {
      Result.Text = "Запрос отменён. Попробуйте снова.";
    } catch (Exception ex) {
      Result.ForeColor = Theme.Danger;
      // Error text is cut to its first 300 characters.
      Result.Text = ex.Message.Length > 300 ? ex.Message.Substring(0, 300) : ex.Message;
    } finally {
      // Download is enabled only when an invoice is known, however the call ended.
      busy = false; Create.Enabled = true; Download.Enabled = invoice != null;
      Plans.Enabled = Clients.Enabled = Signatures.Enabled = true;
      // The field is cleared before ApplyLive because busy is already false here, so ApplyLive
      // applies the status at once instead of storing it again.
      if (pendingLive != null) {
        var status = pendingLive;
        pendingLive = null;
        ApplyLive(status);
      }
    }
  }
  internal Task RefreshPayment() {
    return Run(async () => {
      // The blocking status request runs on a pool thread; the form's token cancels it when the
      // form is disposed.
      var status = await Task.Run(() => session.Status(cancellation.Token));
      // Stored rather than applied, since ApplyLive would only defer it while busy; Run applies it
      // after the inputs are re-enabled.
      pendingLive = status;
      Result.Text = BillingPlan.StatusText(status);
    });
  }
  internal void ApplyLive(Dictionary<string, object> status) {
    if (IsDisposed) return;
    if (busy) { pendingLive = status; return; }
    // With auto-close on, the dialog updates its controls and then closes as soon as a status
    // reports paid or trial.
    bool close = closeWhenActive;
    Apply(status, true);
    Result.Text = BillingPlan.StatusText(status);
    if (close && (WireJson.Text(status, "state") == "paid" || WireJson.Text(status, "state") == "trial")) Close();
  }
  /// <summary>
  /// defaults true lets the first load copy extra_clients and extra_signatures into the counters;
  /// Issue passes false so its pre-check never overwrites what the user entered.
  /// </summary>
  void Apply(Dictionary<string, object> status, bool defaults) {
    // Catalogue and account data are periodic/manual refreshes; never replace
    // the selection or an already opened invoice while a payment is pending.
    var plans = BillingPlan.Catalogue(status);
    // The selection is kept by plan code and restored after the list is rebuilt; if that code is
    // gone, the first plan stays selected.
    var selectedCode = ((BillingPlan)Plans.SelectedItem).Code;
    Plans.Items.Clear();
    foreach (var item in plans) Plans.Items.Add(item);
    Plans.SelectedIndex = 0;
    foreach (BillingPlan item in Plans.Items) {
      if (item.Code == selectedCode) Plans.SelectedItem = item;
    }
    if (!loaded && defaults) {
      Clients.Value = Convert.ToDecimal(status["extra_clients"]);
      Signatures.Value = Convert.ToDecimal(status["extra_signatures"]);
    }
    loaded = true;
    LastStatus = status;
    UpdateTotal();
    // An open invoice is replaced by the status row with the same id so its new state shows; if no
    // row matches, the label keeps the old values.
    if (invoice != null) {
      foreach (object row in (IEnumerable)status["invoices"]) {
        var item = row as Dictionary<string, object>;
        if (item != null && WireJson.Text(item, "id") == WireJson.Text(invoice, "id")) {
          invoice = item; ShowInvoice(); return;
        }
      }
    } else {
      // Do not create a second invoice if the old one still exists after a
      // checkout crash. Issue still performs its authoritative pre-check.
      // Only an unexpired issued renewal is resumable. Even that check is
      // only a UI shortcut — the server revalidates it before reuse.
      foreach (object row in (IEnumerable)status["invoices"]) {
        var item = row as Dictionary<string, object>;
        DateTimeOffset until;
        if (item != null && WireJson.Text(item, "kind") == "renewal" &&
            WireJson.Text(item, "status") == "issued" &&
            DateTimeOffset.TryParse(WireJson.Text(item, "valid_until"), out until) &&
            until > DateTimeOffset.UtcNow) {
          invoice = item; ShowInvoice(); return;
        }
      }
    }
  }

  internal Task Issue() {
    return Run(async () => {
      // Plan and counts are read before the fresh status is applied, so the check below compares
      // what the user saw with the server catalogue.
      var plan = (BillingPlan)Plans.SelectedItem;
      int clients = (int)Clients.Value, signatures = (int)Signatures.Value;
      long expected = plan.Total(clients, signatures);
      // The displayed subtotal is final only if the authenticated server
      // catalogue still contains exactly the same tariff. A discount change
      // after the price was shown must not create an invoice silently.
      var current = await Task.Run(() => session.Status(cancellation.Token));
      // If the selected code has vanished, Apply selects index 0, and the code comparison below
      // catches that.
      Apply(current, false);
      var confirmed = (BillingPlan)Plans.SelectedItem;
      if (confirmed.Code != plan.Code || confirmed.Total(clients, signatures) != expected) {
        Result.Text = "Стоимость изменилась. Проверьте новый итог и снова нажмите «Выставить счёт».";
        return;
      }
      // Keep one request id for this unsettled dialog so a second manual
      // issue attempt cannot create a second bank invoice after a lost
      // response. The id is unchanged only for the same displayed total.
      var terms = plan.Code + ":" + clients + ":" + signatures + ":" + expected;
      if (requestJson == null || requestTerms != terms) {
        requestTerms = terms;
        requestJson = WireJson.Encode(new { request_id = Guid.NewGuid().ToString(),
          plan = plan.Code, extra_clients = clients, extra_signatures = signatures,
          expected_amount_kop = expected });
      }
      var created = await Task.Run(() => session.Invoice(requestJson, cancellation.Token));
      // The returned invoice replaces any previously shown one, and Run then enables Download.
      invoice = created;
      ShowInvoice();
      Result.Text = "Счёт готов. Скачайте PDF и оплатите по указанным в нём реквизитам. " +
          "Подписка включится после подтверждения поступления денег.";
    });
  }

  /// <summary>
  /// Any status other than paid, cancelled or review, including a missing one, is shown as awaiting
  /// payment.
  /// </summary>
  void ShowInvoice() {
    var state = WireJson.Text(invoice, "status");
    var label = state == "paid" ? "оплачен" : state == "cancelled" ? "отменён" :
                state == "review" ? "нужна сверка" : "ожидает оплаты";
    InvoiceInfo.Text = "Счёт № " + Convert.ToString(invoice["number"]) + " · " +
        BillingPlan.Money(Convert.ToInt64(invoice["amount_kop"])) + " · " + label;
  }

  async Task SavePdf() {
    // The save dialog runs outside Run, so busy is checked here to keep it from opening during a
    // call; Run checks it again before downloading.
    if (invoice == null || busy) return;
    using (var save = new SaveFileDialog {
      Title = "Сохранить счёт", Filter = "Счёт PDF|*.pdf",
      FileName = "Ключер — счёт № " + Convert.ToString(invoice["number"]) + ".pdf",
      DefaultExt = "pdf", AddExtension = true }) {
      if (save.ShowDialog(this) != DialogResult.OK) return;
      await Run(async () => {
        // The invoice id is read when the download starts, not when the dialog opened.
        byte[] pdf = await Task.Run(() => session.Pdf(WireJson.Text(invoice, "id"), cancellation.Token));
        JsonFile.AtomicWrite(save.FileName, pdf);
        Result.Text = "Счёт сохранён: " + save.FileName;
      });
    }
  }
  /// <summary>Disposes the session and marks active work as cancelled.</summary>
  protected override void Dispose(bool disposing) {
    // Cancelling before the session is disposed lets a request still running on a pool thread
    // stop; released makes a second Dispose skip this block.
    if (disposing && !released) {
      released = true;
      cancellation.Cancel();
      cancellation.Dispose();
      if (session != null) session.Dispose();
    }
    base.Dispose(disposing);
  }
}

/// <summary>
/// One subscription term. Amounts are kopecks for the whole term, already discounted: Amount is
/// the base price and Addon the price of one extra device or USB token.
/// </summary>
internal sealed class BillingPlan {
  public string Code, Name;
  public long Amount, Addon;
  public int Discount;
  /// <summary>Russian grouping: a no-break space between thousands and before the sign.</summary>
  static readonly NumberFormatInfo Roubles = new NumberFormatInfo {
    NumberGroupSeparator = "\u00a0", NumberDecimalSeparator = "," };

  public long Total(int clients, int signatures) {
    return Amount + ((long)clients + signatures) * Addon;
  }
  /// <summary>
  /// Whole roubles unless there are kopecks: 99000 → "990 ₽", 267300 → "2 673 ₽",
  /// 99050 → "990,50 ₽".
  /// </summary>
  public static string Money(long kop) {
    return (kop / 100m).ToString(kop % 100 == 0 ? "#,0" : "#,0.00", Roubles) + "\u00a0₽";
  }
  /// <summary>
  /// The plans array of an authenticated status: {code, name, amount_kop, addon_kop, discount}.
  /// A missing key throws KeyNotFoundException; an empty catalogue throws before the form
  /// clears its list.
  /// </summary>
  public static IEnumerable<BillingPlan> Catalogue(Dictionary<string, object> status) {
    var plans = new List<BillingPlan>();
    foreach (Dictionary<string, object> row in (IEnumerable)status["plans"]) {
      plans.Add(new BillingPlan { Code = WireJson.Text(row, "code"), Name = WireJson.Text(row, "name"),
        Amount = Convert.ToInt64(row["amount_kop"]), Addon = Convert.ToInt64(row["addon_kop"]),
        Discount = Convert.ToInt32(row["discount"]) });
    }
    if (plans.Count == 0) throw new System.IO.IOException("Сервис не прислал тарифы подписки.");
    return plans;
  }
  /// <summary>
  /// A sentence for state (paid, trial, unpaid, expired) with the date from paid_until or
  /// valid_until when present.
  /// </summary>
  public static string StatusText(Dictionary<string, object> status) {
    var state = WireJson.Text(status, "state");
    DateTimeOffset until;
    var date = DateTimeOffset.TryParse(WireJson.Text(status, "paid_until") ?? WireJson.Text(status, "valid_until"),
        CultureInfo.InvariantCulture, DateTimeStyles.None, out until) ? " до " + until.ToLocalTime().ToString("dd.MM.yyyy") : "";
    switch (state) {
      case "paid": return "Подписка оплачена" + date + ".";
      case "trial": return "Действует пробный период" + date + ".";
      case "unpaid": return "Подписка не оплачена. Выставьте счёт и оплатите его.";
      case "expired": return "Срок подписки истёк. Выставьте счёт на продление.";
      default: return "Состояние подписки: " + (state ?? "неизвестно") + ".";
    }
  }
  public override string ToString() { return Name; }
}
