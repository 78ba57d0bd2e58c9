/*
 * Runs a support chat window and parses the server's token list, alongside the data-contract types
 * for connection profile, server state and client options. When the window is shown it calls Open,
 * which authorizes through ChatClient, renders the first response and starts Loop, which keeps
 * polling on the thread pool until the form closes. Send and Upload share the ready, sending and
 * uploading flags, and RefreshButtons turns those flags into button states; a link beside the
 * status asks for a human specialist through ChatClient.Human. A form-wide
 * cancellation source is cancelled on closing; each Open creates a fresh linked polling source and
 * cancels and disposes the previous one. TokenCatalog.Parse validates every server entry and keeps
 * its raw state per slot, so StateFor can re-encode it later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
namespace DorroLix {
/// <summary>
/// The form is single-threaded: every flag and control is touched only on the UI thread between
/// awaits, and only client calls are pushed to Task.Run.
/// </summary>
internal sealed class SupportChatForm : Form {
 /// <summary>
 /// shown holds the ids of messages already rendered, so repeated poll responses add each message
 /// once. cancellation lives as long as the form, while polling is replaced on every Open.
 /// </summary>
 readonly ChatClient client; readonly SubscriptionApi api=new SubscriptionApi(null,null,null); readonly System.Threading.CancellationTokenSource cancellation=new System.Threading.CancellationTokenSource(); readonly ChatTimeline history=new ChatTimeline(); readonly TextBox input=new TextBox{Name="ChatInput",Multiline=true,MaxLength=2000,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical,BorderStyle=BorderStyle.None,BackColor=Color.White,ForeColor=Theme.Ink,AcceptsReturn=true}; readonly Label status=new Label{AutoSize=true,Dock=DockStyle.Fill,ForeColor=Theme.Muted,Margin=new Padding(0,4,0,0),UseMnemonic=false}; readonly Label errorText=new Label{AutoSize=true,ForeColor=Theme.Danger,UseMnemonic=false,Margin=new Padding(0,0,0,5)}; readonly TableLayoutPanel errorBanner=new TableLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,Visible=false,Padding=new Padding(20,8,20,8),BackColor=Color.FromArgb(255,243,235),ColumnCount=1,RowCount=2}; readonly ChatIconButton send=new ChatIconButton(true){Name="ChatSend",Enabled=false}; readonly ChatIconButton attach=new ChatIconButton(false){Name="ChatAttach",Enabled=false}; readonly LinkLabel retry=new LinkLabel{Text="Повторить подключение",AutoSize=true,LinkColor=Theme.Accent}; readonly LinkLabel human=new LinkLabel{Text="Позвать специалиста",AutoSize=true,LinkColor=Theme.Accent,Margin=new Padding(8,4,0,0)}; readonly HashSet<long> shown=new HashSet<long>(); readonly ToolTip hints=new ToolTip(); bool opening,closed,ready,sending,uploading; readonly Func<System.Threading.Tasks.Task<object>> authorize; System.Threading.CancellationTokenSource polling; readonly string directory;
readonly LinkLabel newMessages=new LinkLabel{Text="К новым сообщениям ↓",AutoSize=true,Visible=false,LinkColor=Theme.Accent,Margin=new Padding(20,0,20,4),Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter};
 /// <summary>
 /// When no ChatClient is passed, one is built around this form's api, which Upload and Download
 /// also use directly.
 /// </summary>
 public SupportChatForm(string root,string clientId,Func<System.Threading.Tasks.Task<object>> proof,ChatClient provided=null){
  // The outer grid has six rows: header, error banner, history taking the remaining height,
  // new-messages link, a fixed 124 px input surface, and the note. The input grid puts attach and
  // send in 48 px columns beside the text box, with the hint spanning all three columns below. The
  // placeholder label sits in front of the text box and hands focus to it when clicked.
  directory=root;authorize=proof;client=provided??new ChatClient(root,clientId,api,null,null);Theme.BeginLayout(this,new Size(620,680));Text="Поддержка Ключер";BackColor=Theme.Background;MinimumSize=new Size(460,510);StartPosition=FormStartPosition.CenterParent;TableLayoutPanel layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=Padding.Empty,Margin=Padding.Empty,ColumnCount=1,RowCount=6};layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));foreach(var rowStyle in new RowStyle[]{new RowStyle(SizeType.AutoSize),new RowStyle(SizeType.AutoSize),new RowStyle(SizeType.Percent,100),new RowStyle(SizeType.AutoSize),new RowStyle(SizeType.Absolute,124),new RowStyle(SizeType.AutoSize)})layout.RowStyles.Add(rowStyle);Controls.Add(layout);TableLayoutPanel header=new TableLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,Padding=new Padding(20,18,20,16),BackColor=Color.White,ColumnCount=3,RowCount=2,Margin=Padding.Empty};header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,56));header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));var badge=new ChatSurface{Size=new Size(42,42),Fill=Theme.Accent,Stroke=Theme.Accent,Text="К",Font=Theme.Font(18,FontStyle.Bold),ForeColor=Color.White,Margin=new Padding(0,0,12,0)};header.Controls.Add(badge,0,0);header.SetRowSpan(badge,2);header.Controls.Add(new Label{Text="Поддержка Ключер",Font=Theme.Font(16,FontStyle.Bold),ForeColor=Theme.Ink,AutoSize=true,Margin=Padding.Empty},1,0);header.Controls.Add(status,1,1);header.Controls.Add(human,2,1);layout.Controls.Add(header,0,0);errorBanner.Controls.Add(errorText,0,0);errorBanner.Controls.Add(retry,0,1);layout.Controls.Add(errorBanner,0,1);layout.Controls.Add(history,0,2);layout.Controls.Add(newMessages,0,3);ChatSurface fieldSurface=new ChatSurface{Dock=DockStyle.Fill,Margin=new Padding(20,8,20,0),Padding=new Padding(12),Radius=18};layout.Controls.Add(fieldSurface,0,4);TableLayoutPanel field=new TableLayoutPanel{Dock=DockStyle.Fill,BackColor=Color.White,ColumnCount=3,RowCount=2,Margin=Padding.Empty};field.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,48));field.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));field.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,48));field.RowStyles.Add(new RowStyle(SizeType.Percent,100));field.RowStyles.Add(new RowStyle(SizeType.Absolute,22));fieldSurface.Controls.Add(field);attach.Anchor=AnchorStyles.Bottom|AnchorStyles.Left;attach.Margin=new Padding(0,0,6,0);send.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;send.Margin=Padding.Empty;field.Controls.Add(attach,0,0);field.Controls.Add(send,2,0);Panel inputPanel=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Margin=new Padding(2,3,10,2)};inputPanel.Controls.Add(input);field.Controls.Add(inputPanel,1,0);var placeholder=new Label{Text="Напишите сообщение…",AutoSize=true,ForeColor=Theme.Muted,BackColor=Color.White,Location=new Point(1,2),Cursor=Cursors.IBeam,UseMnemonic=false};inputPanel.Controls.Add(placeholder);placeholder.BringToFront();placeholder.Click+=delegate{input.Focus();};Label hint=new Label{Text="Enter — отправить · Shift+Enter — новая строка",AutoSize=true,ForeColor=Theme.Muted,Font=Theme.Font(8.5f),Margin=new Padding(0,7,0,0)};field.Controls.Add(hint,0,1);field.SetColumnSpan(hint,3);Label note=new Label{AutoSize=true,ForeColor=Theme.Muted,Font=Theme.Font(8.5f),Margin=new Padding(20,9,20,12),Text="Не отправляйте PIN и пароли. Чат не открывает доступ к ПК.\nВремя сообщений: "+ClockOffset(),UseMnemonic=false};layout.Controls.Add(note,0,5);
  // Wrap widths follow the window width with a floor of 100 px; at a client width of 620 the
  // status wraps at 510, the error at 572 and the note at 576.
  Action sizeText=delegate{status.MaximumSize=new Size(Math.Max(100,ClientSize.Width-110),0);errorText.MaximumSize=new Size(Math.Max(100,ClientSize.Width-48),0);note.MaximumSize=new Size(Math.Max(100,ClientSize.Width-44),0);};ClientSizeChanged+=delegate{sizeText();};sizeText();
  hints.SetToolTip(send,"Отправить сообщение (Enter)");hints.SetToolTip(attach,"Прикрепить файл или сводку диагностики");hints.SetToolTip(note,"Время сообщений показано по настройкам этого компьютера. "+DeviceTime.Format(DateTimeOffset.Now));
  // AcceptsReturn lets Enter reach the text box, so the send key is suppressed here to keep its
  // newline out of the text. The diagnostic summary is written atomically into the data directory
  // and restricted before upload; any failure goes to the error banner.
  input.TextChanged+=delegate{placeholder.Visible=input.TextLength==0;RefreshButtons();};send.Click+=async delegate{await Send();};input.KeyDown+=async delegate(object sender,KeyEventArgs e){if(ChatPresentation.SendKey(e.KeyData)){e.SuppressKeyPress=true;e.Handled=true;await Send();}};ContextMenuStrip attachments=new ContextMenuStrip();attachments.Items.Add("Выбрать файл…",null,async delegate{using(OpenFileDialog chooser=new OpenFileDialog{Filter="Отчёты и изображения|*.txt;*.log;*.md;*.csv;*.json;*.pdf;*.png;*.jpg;*.jpeg",CheckFileExists=true}){if(chooser.ShowDialog(this)==DialogResult.OK)await Upload(chooser.FileName);}});attachments.Items.Add("Сводка диагностики без личных данных",null,async delegate{string summary=Path.Combine(directory,"support-diagnostic-summary.json");try{JsonFile.AtomicWrite(summary,System.Text.Encoding.UTF8.GetBytes(SupportSummary.Build(directory)));PrivateFiles.Restrict(summary,false);await Upload(summary);}catch(Exception error){Error(error);}});attach.Click+=delegate{attachments.Show(attach,new Point(0,attach.Height));};FormClosed+=delegate{attachments.Dispose();hints.Dispose();};
  // The jump link appears when history reports new messages, and hides after a click or once the
  // user scrolls back to the bottom.
  newMessages.LinkClicked+=delegate{history.JumpToLatest();newMessages.Visible=false;};history.NewMessages+=delegate{newMessages.Visible=true;};history.Scroll+=delegate{if(history.AtBottom)newMessages.Visible=false;};
  // Closing sets closed before cancelling, so work that resumes after an await sees the flag and
  // leaves controls alone. On resize the history is pinned to the bottom again only if it was
  // there when the resize began.
  retry.LinkClicked+=async delegate{await Open();};human.LinkClicked+=async delegate{try{await System.Threading.Tasks.Task.Run(()=>client.Human(cancellation.Token));}catch(Exception error){Error(error);}};Shown+=async delegate{FitToWorkArea();await Open();input.Focus();};FormClosing+=delegate{closed=true;cancellation.Cancel();if(polling!=null)polling.Cancel();};bool followResize=false;ResizeBegin+=delegate{followResize=history.AtBottom;};ResizeEnd+=delegate{if(followResize)history.JumpToLatest();}; Status("Подключаемся к поддержке…");Theme.EndLayout(this);
 }
 /// <summary>
 /// The offset is formatted from total minutes: 180 gives "UTC+03:00", -330 gives "UTC-05:30", and
 /// 0 gives plain "UTC".
 /// </summary>
 static string ClockOffset(){int minutes=(int)TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.Now).TotalMinutes;return minutes==0?"UTC":"UTC"+(minutes>0?"+":"-")+(Math.Abs(minutes)/60).ToString("00")+":"+(Math.Abs(minutes)%60).ToString("00");}
 /// <summary>
 /// Size is capped at the work area minus 24 px but never below MinimumSize, then the window is
 /// kept 12 px inside the edges; with a 728 px tall work area and height 680, Top is clamped
 /// between 12 and 36.
 /// </summary>
 void FitToWorkArea(){Rectangle work=Screen.FromControl(this).WorkingArea;Width=Math.Min(Width,Math.Max(MinimumSize.Width,work.Width-24));Height=Math.Min(Height,Math.Max(MinimumSize.Height,work.Height-24));Left=Math.Max(work.Left+12,Math.Min(Left,work.Right-Width-12));Top=Math.Max(work.Top+12,Math.Min(Top,work.Bottom-Height-12));}
 /// <summary>
 /// Send needs a ready session, no send in flight and non-blank text; attach needs only a ready
 /// session with no upload running.
 /// </summary>
 void RefreshButtons(){if(closed)return;send.Enabled=ready&&!sending&&!string.IsNullOrWhiteSpace(input.Text);attach.Enabled=ready&&!uploading;}
 void Status(string text){if(!closed)status.Text=text;}
 /// <summary>
 /// Cancellations are silent. IOException messages, such as those from TokenCatalog, are shown as
 /// they are, and any other error gets a generic text.
 /// </summary>
 void Error(Exception error){if(closed||error is OperationCanceledException)return;errorText.Text=error is System.IO.IOException?error.Message:"Не удалось связаться с поддержкой. Повторим попытку автоматически.";errorBanner.Visible=true;Status("Нет соединения · переписка сохранена");}
 /// <summary>
 /// The opening flag stops the retry link and Shown from starting overlapping opens. History and
 /// shown are cleared only after a successful open, so a failed retry keeps the old conversation on
 /// screen and ready unchanged, and a session that was ready goes on polling its dialog.
 /// </summary>
 async System.Threading.Tasks.Task Open(){if(opening||closed)return;opening=true;errorBanner.Visible=false;Status("Подключаемся к поддержке…");try{if(polling!=null){polling.Cancel();polling.Dispose();}polling=System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);var result=await client.Open(authorize,polling.Token);if(closed)return;history.ClearMessages();shown.Clear();Render(result);ready=true;RefreshButtons();Loop(polling.Token);}catch(Exception error){Error(error);if(ready&&!closed)Loop(polling.Token);}finally{opening=false;}}
 /// <summary>
 /// Each pass polls, renders, hides the banner, retries queued messages if any, then waits 100 ms;
 /// after a failure it waits 5 s instead. Cancellation of this session's token ends the loop.
 /// </summary>
 async System.Threading.Tasks.Task Loop(System.Threading.CancellationToken loopCancel){while(!closed&&!loopCancel.IsCancellationRequested){try{var response=await System.Threading.Tasks.Task.Run(()=>client.Poll(loopCancel),loopCancel);if(closed||loopCancel.IsCancellationRequested)break;Render(response);errorBanner.Visible=false;if(client.PendingCount>0)await System.Threading.Tasks.Task.Run(()=>client.RetryPending(loopCancel),loopCancel);await System.Threading.Tasks.Task.Delay(100,loopCancel);}catch(OperationCanceledException){break;}catch(Exception error){Error(error);try{await System.Threading.Tasks.Task.Delay(5000,loopCancel);}catch(OperationCanceledException){break;}}}}
 /// <summary>
 /// The text is captured before any await, so later edits cannot change what is sent.
 /// </summary>
 async System.Threading.Tasks.Task Send(){if(!ready||sending||string.IsNullOrWhiteSpace(input.Text))return;string message=input.Text;sending=true;RefreshButtons();Status("Отправляем сообщение…");
  // The box is cleared only if its text still equals what was sent, which keeps anything typed
  // during the send. If the client kept the message queued after a failure, the status says it
  // will go out later instead of only reporting the error.
  try{await System.Threading.Tasks.Task.Run(()=>client.Send(message,cancellation.Token),cancellation.Token);if(!closed&&input.Text==message)input.Clear();if(!closed){errorBanner.Visible=false;Status("Сообщение отправлено · ждём ответ");input.Focus();}}catch(Exception error){Error(error);if(client.PendingCount>0)Status("Сообщение сохранено · отправим, когда появится связь");}finally{sending=false;RefreshButtons();}
 }
 /// <summary>
 /// Needs an open dialog, whose id and token are taken from client at the moment the upload starts.
 /// </summary>
 async System.Threading.Tasks.Task Upload(string path){if(!ready||uploading||!client.HasDialog)return;uploading=true;RefreshButtons();Status("Прикрепляем файл…");try{await System.Threading.Tasks.Task.Run(()=>api.UploadChatFile(client.DialogId,client.Token,path,cancellation.Token));Status("Файл отправлен");}catch(Exception error){Error(error);}finally{uploading=false;RefreshButtons();}}
 /// <summary>
 /// Passed to the history as the attachment callback; nothing is fetched unless the user confirms a
 /// save path.
 /// </summary>
 async void Download(string id,string filename){using(SaveFileDialog save=new SaveFileDialog{FileName=filename,OverwritePrompt=true}){if(save.ShowDialog(this)==DialogResult.OK)try{await System.Threading.Tasks.Task.Run(()=>api.DownloadChatFile(client.DialogId,client.Token,id,save.FileName,cancellation.Token));Status("Файл сохранён");}catch(Exception error){Error(error);}}}
 /// <summary>
 /// Whether the view was at the bottom is read before adding rows, so FinishBatch can either follow
 /// new messages or raise the new-messages link.
 /// </summary>
 void Render(Dictionary<string,object> response){bool followingBefore=history.AtBottom,hasVisibleMessages=false;history.SuspendLayout();
 // Messages whose id is already in shown are skipped. Status priority is queued, then typing, then
 // the status values human, waiting_human and closed; any other value gets the default text.
 try{foreach(Dictionary<string,object> item in ChatClient.Rows(response,"messages")){long id=Convert.ToInt64(item["id"]);if(!shown.Add(id))continue;history.AddMessage(item,Download);hasVisibleMessages=true;}}finally{history.ResumeLayout(true);}history.FinishBatch(followingBefore,hasVisibleMessages);string state=WireJson.Text(response,"status");object typing,queued;bool writing=response.TryGetValue("typing",out typing)&&Convert.ToBoolean(typing);bool waiting=response.TryGetValue("queued",out queued)&&Convert.ToBoolean(queued);Status(waiting?"Вопрос в очереди · скоро ответим":writing?"Помощник пишет…":state=="human"?"Вам отвечает специалист поддержки":state=="waiting_human"?"Подключаем специалиста · ответ появится здесь":state=="closed"?"Переписка сохранена · можно написать снова":"На связи · задайте свой вопрос");
 }
}
/// <summary>
/// ToString is the display text in token lists, falling back when Name is null.
/// </summary>
[System.Runtime.Serialization.DataContract] internal sealed class TokenChoice{[System.Runtime.Serialization.DataMember] public int Slot;[System.Runtime.Serialization.DataMember] public string Name;public override string ToString(){return Name??"ЭЦП";}}
/// <summary>
/// Built only through Parse, so every stored slot has passed its checks.
/// </summary>
internal sealed class TokenCatalog{
 /// <summary>
 /// The raw state object for each slot is kept as the server sent it and re-encoded on demand.
 /// </summary>
 readonly Dictionary<int,object> states=new Dictionary<int,object>();public readonly List<TokenChoice> Choices=new List<TokenChoice>();
 /// <summary>
 /// The Data entry carries a diagnostic code with key names or types, while the message is the text
 /// shown to the user.
 /// </summary>
 static System.IO.IOException Invalid(string code,string message){return new System.IO.IOException(message){Data={["DorroLixProtocol"]=code}};}
 /// <summary>
 /// A string is IEnumerable too, so it is excluded explicitly; a missing or non-list tokens value
 /// reports the reply's keys.
 /// </summary>
 public static TokenCatalog Parse(Dictionary<string,object> result){object raw;if(!result.TryGetValue("tokens",out raw)||!(raw is IEnumerable)||raw is string)throw Invalid("catalog_missing; reply="+String.Join(",",result.Keys),"Сервер не передал список ЭЦП. Проверьте состояние Ключер Сервер.");TokenCatalog catalog=new TokenCatalog();
  // Convert.ToInt32 turns null into 0, so rawSlot is checked for null separately after conversion.
  // Slots must be 0 to 9999 and unique, and names non-blank with at most 80 characters; one bad
  // entry rejects the whole list. An empty list is an error, and choices are sorted by name with
  // current-culture case-insensitive comparison.
  foreach(object entry in (IEnumerable)raw){Dictionary<string,object> token=entry as Dictionary<string,object>;if(token==null)throw Invalid("catalog_entry_type="+(entry==null?"null":entry.GetType().FullName),"Некорректный список ЭЦП сервера.");object rawSlot,state;if(!token.TryGetValue("slot",out rawSlot)||!token.TryGetValue("state",out state))throw Invalid("catalog_entry_missing; keys="+String.Join(",",token.Keys),"Некорректный список ЭЦП сервера.");if(!(state is Dictionary<string,object>))throw Invalid("catalog_state_type="+(state==null?"null":state.GetType().FullName),"Некорректное состояние ЭЦП сервера.");int slot;try{slot=Convert.ToInt32(rawSlot);}catch{throw new System.IO.IOException("Некорректный идентификатор ЭЦП.");}string name=WireJson.Text(token,"name");if(rawSlot==null||slot<0||slot>=10000||String.IsNullOrWhiteSpace(name)||name.Length>80||catalog.states.ContainsKey(slot))throw Invalid("catalog_entry_values; name="+(name==null?"missing":"present"),"Некорректный список ЭЦП сервера.");catalog.states.Add(slot,state);catalog.Choices.Add(new TokenChoice{Slot=slot,Name=name});}if(catalog.Choices.Count==0)throw new System.IO.IOException("На сервере ещё не добавлены ЭЦП.");catalog.Choices.Sort(delegate(TokenChoice left,TokenChoice right){return StringComparer.CurrentCultureIgnoreCase.Compare(left.Name,right.Name);});return catalog;}
 /// <summary>
 /// A missing slot means the token is gone from the server. Remembered returns the only choice when
 /// there is one; otherwise both slot and name must match, else null.
 /// </summary>
 public string StateFor(int slot){object state;if(!states.TryGetValue(slot,out state))throw new System.IO.IOException("Эта ЭЦП удалена с сервера. Выберите другую по имени.");return WireJson.Encode(state);}public static TokenChoice Remembered(IList<TokenChoice> choices,int slot,string name){if(choices.Count==1)return choices[0];foreach(TokenChoice item in choices)if(item.Slot==slot&&item.Name==name)return item;return null;}
}
/// <summary>
/// SshPort defaults to 22 for new instances.
/// </summary>
[System.Runtime.Serialization.DataContract] public sealed class Profile{[System.Runtime.Serialization.DataMember] public string Host="";[System.Runtime.Serialization.DataMember] public string User="";[System.Runtime.Serialization.DataMember] public int SshPort=22;[System.Runtime.Serialization.DataMember] public string HostKeyAlias="";}
/// <summary>
/// DataMember names map the snake_case wire keys; ManualUntil is nullable, so an absent or null
/// value stays distinct from zero.
/// </summary>
[System.Runtime.Serialization.DataContract] public sealed class State{[System.Runtime.Serialization.DataMember(Name="remote_use")] public bool RemoteUse;[System.Runtime.Serialization.DataMember(Name="automatic_uses")] public int AutomaticUses;[System.Runtime.Serialization.DataMember(Name="manual_until")] public double? ManualUntil;[System.Runtime.Serialization.DataMember(Name="error")] public string Error;[System.Runtime.Serialization.DataMember(Name="usb_busid")] public string Busid;[System.Runtime.Serialization.DataMember(Name="maintenance")] public bool Maintenance;}
/// <summary>
/// DataContractSerializer does not run field initializers, so Defaults resets both flags to true
/// before reading, and settings files without those keys keep them on.
/// </summary>
[System.Runtime.Serialization.DataContract] internal sealed class ClientOptions{[System.Runtime.Serialization.DataMember] public bool AutoUpdates=true;[System.Runtime.Serialization.DataMember] public bool KeepWindowOpen=true;[System.Runtime.Serialization.DataMember] public bool AllowRemoteDiagnostics;[System.Runtime.Serialization.DataMember] public int SelectedTokenSlot;[System.Runtime.Serialization.DataMember] public string SelectedTokenName;[System.Runtime.Serialization.DataMember] public System.Collections.Generic.List<TokenChoice> KnownTokens=new System.Collections.Generic.List<TokenChoice>();[System.Runtime.Serialization.OnDeserializing] void Defaults(System.Runtime.Serialization.StreamingContext context){AutoUpdates=true;KeepWindowOpen=true;}}
}
