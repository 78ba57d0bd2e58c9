/*
 * Rules of the tray client's own data: the server's token catalogue, the device binding and its
 * PIN-sealed pairing secret, the support chat's pending queue and resume, the usbip listing that
 * proves a detach, and the usage errors of the command line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace DorroLix {
    /// <summary>A fresh folder under the temp path, deleted with everything in it.</summary>
    sealed class TempFolder : IDisposable {
        /// <summary>
        /// Each instance gets a unique folder name from a new GUID in "N" form (32 hex digits, no
        /// hyphens), so tests running in parallel never share a folder. The field named Path hides
        /// System.IO.Path inside this class, which is why the initializer spells out the full name.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dorrolix-tests-" + Guid.NewGuid().ToString("N"));
        public TempFolder() { Directory.CreateDirectory(Path); }
        /// <summary>
        /// Any failure to delete is swallowed, so a file still held open cannot turn a passing test
        /// into a failure; the folder may then stay on disk.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
        /// <summary>Decodes JSON written with single quotes, as the wire decoder would.</summary>
        public static Dictionary<string, object> Json(string text) { return WireJson.Decode(text.Replace('\'', '"')); }
    }

    /// <summary>
    /// Parses token catalogues from decoded JSON and looks up a remembered choice by slot and name.
    /// </summary>
    public class TokenCatalogTests {
        [Fact]
        public void ValidCatalogueIsSortedKeepsStatesAndRemembersChoices() {
            // The third entry has slot 9999 and an 80-character Cyrillic name, and both are
            // accepted. The theory below refuses slot 10000 and an 81-character name, so this
            // entry sits exactly on both upper limits.
            var catalog = TokenCatalog.Parse(TempFolder.Json("{'tokens':[{'slot':2,'name':'Beta','state':{'a':1}},{'slot':7,'name':'alpha','state':{'b':[1,2]}},{'slot':9999,'name':'" + new string('я', 80) + "','state':{}}]}"));
            // Case-insensitive order: "alpha" before "Beta" although 'B' < 'a' ordinally.
            Assert.Equal(new[] { 7, 2, 9999 }, catalog.Choices.Select(c => c.Slot));
            // StateFor returns the entry's state object as compact JSON text, here {"b":[1,2]} for
            // slot 7.
            Assert.Equal("{\"b\":[1,2]}", catalog.StateFor(7));
            // Slot 3 is not in the catalogue, so the lookup throws an IOException whose message
            // contains "удалена".
            Assert.Contains("удалена", Assert.Throws<IOException>(() => catalog.StateFor(3)).Message);

            var two = new List<TokenChoice> { new TokenChoice { Slot = 1, Name = "A" }, new TokenChoice { Slot = 2, Name = "B" } };
            // With a single choice, that choice comes back even though neither slot 5 nor the name
            // "other" matches it.
            Assert.Same(two[0], TokenCatalog.Remembered(two.Take(1).ToList(), 5, "other"));
            // With two choices, slot and name must both match. Slot 2 with "B" finds the second
            // choice, while slot 2 with "A" and slot 3 with "B" both give null.
            Assert.Same(two[1], TokenCatalog.Remembered(two, 2, "B"));
            Assert.Null(TokenCatalog.Remembered(two, 2, "A"));
            Assert.Null(TokenCatalog.Remembered(two, 3, "B"));
        }

        /// <summary>A row starting with [ is the tokens list; a null code means the error carries only a message.</summary>
        [Theory]
        [InlineData("{}", "catalog_missing", null)]
        [InlineData("{'tokens':'x'}", "catalog_missing", null)]
        [InlineData("[1]", "catalog_entry_type", null)]
        [InlineData("[{'slot':1,'name':'A'}]", "catalog_entry_missing", null)]
        [InlineData("[{'slot':1,'name':'A','state':'on'}]", "catalog_state_type", null)]
        [InlineData("[{'slot':'abc','name':'A','state':{}}]", null, "идентификатор")]
        [InlineData("[{'slot':null,'name':'A','state':{}}]", "catalog_entry_values", null)]
        [InlineData("[{'slot':-1,'name':'A','state':{}}]", "catalog_entry_values", null)]
        [InlineData("[{'slot':10000,'name':'A','state':{}}]", "catalog_entry_values", null)]
        [InlineData("[{'slot':1,'name':' ','state':{}}]", "catalog_entry_values", null)]
        [InlineData("[{'slot':1,'name':'LONG','state':{}}]", "catalog_entry_values", null)]
        [InlineData("[{'slot':1,'name':'A','state':{}},{'slot':1,'name':'B','state':{}}]", "catalog_entry_values", null)]
        [InlineData("[]", null, "ещё не добавлены")]
        public void InvalidCatalogueIsRefusedWhole(string entries, string code, string message) {
            // Rows that begin with [ become the value of "tokens". Other rows, such as "{}" and
            // "{'tokens':'x'}", are parsed as given, to test a missing list and a list that is not
            // an array.
            string json = entries.StartsWith("[") ? "{'tokens':" + entries + "}" : entries;
            // LONG is replaced by 81 Cyrillic characters, one more than the 80 that the
            // sorted-catalogue test accepts.
            var error = Assert.Throws<IOException>(() => TokenCatalog.Parse(TempFolder.Json(json.Replace("LONG", new string('я', 81)))));
            // The protocol code is read from the exception's Data under "DorroLixProtocol".
            // StartsWith lets the stored value carry more text after the code.
            if (code != null) Assert.StartsWith(code, (string)error.Data["DorroLixProtocol"]);
            else Assert.Contains(message, error.Message);
        }
    }

    /// <summary>
    /// Round-trips the binding file and checks the PIN-sealed pairing secret against its PIN and
    /// key.
    /// </summary>
    public class PairingTests {
        /// <summary>
        /// Derives the Ed25519 public key from a 32-byte seed with BouncyCastle and base64-encodes
        /// it, the form that TokenBinding.PublicKey is compared in.
        /// </summary>
        static string PublicOf(byte[] seed) { return Convert.ToBase64String(new Ed25519PrivateKeyParameters(seed, 0).GeneratePublicKey().GetEncoded()); }
        /// <summary>
        /// Fills all 32 bytes with one value, so Seed(7) and Seed(8) give two different keys that
        /// repeat on every run.
        /// </summary>
        static byte[] Seed(byte fill) { return Enumerable.Repeat(fill, 32).ToArray(); }

        [Fact]
        public void BindingSavesReadsAndReplaces() {
            using (var folder = new TempFolder()) {
                // An empty folder yields null rather than an exception.
                Assert.Null(TokenBinding.Read(folder.Path));
                new TokenBinding { ClientId = "c1", ServerId = "s1", ServerKeyHash = "h", PublicKey = "k", Name = "Офис", TokenSlot = 3, PairingState = "pending" }.Save(folder.Path);
                var read = TokenBinding.Read(folder.Path);
                // Schema 1 and AuthMethod "pin" were never set on the saved object, so
                // TokenBinding itself supplies these values.
                Assert.Equal(new object[] { 1, "c1", "s1", "h", "k", "Офис", 3, "pending", "pin" }, new object[] { read.Schema, read.ClientId, read.ServerId, read.ServerKeyHash, read.PublicKey, read.Name, read.TokenSlot, read.PairingState, read.AuthMethod });
                read.PairingState = "active"; read.Save(folder.Path);
                Assert.Equal("active", TokenBinding.Read(folder.Path).PairingState);
                // After two saves the folder holds only token-binding.json, so replacing a binding
                // leaves no other files behind.
                Assert.Equal(new[] { "token-binding.json" }, Directory.GetFiles(folder.Path).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void PinSealedSecretOpensOnlyWithItsPinAndMatchingKey() {
            // A valid PIN is 6 to 12 digits; the next line shows that 5 or 13 digits, a letter or
            // null are refused.
            Assert.True(PinCipher.ValidPin("123456") && PinCipher.ValidPin("123456789012"));
            Assert.False(PinCipher.ValidPin("12345") || PinCipher.ValidPin("1234567890123") || PinCipher.ValidPin("12345a") || PinCipher.ValidPin(null));

            var seed = Seed(7);
            var binding = new TokenBinding { ClientId = "c1", ServerId = "s1", PublicKey = PublicOf(seed) };
            var sealedSecret = PinCipher.Protect(new PairingSecret { Binding = binding, Seed = seed }.Encode(), "123456");
            var opened = PairingSecret.Decode(PinCipher.Unprotect(sealedSecret, "123456"));
            Assert.Equal(seed, opened.Seed);
            Assert.Equal("c1", opened.Binding.ClientId);
            // A wrong PIN does not throw here. Its output simply decodes to null.
            Assert.Null(PairingSecret.Decode(PinCipher.Unprotect(sealedSecret, "654321")));
            // A 40-byte array that was never sealed gives an empty result instead of an exception.
            Assert.Empty(PinCipher.Unprotect(new byte[40], "123456"));
            // JSON with both fields null decodes to null, while the cases below, where one part is
            // wrong, throw instead.
            Assert.Null(PairingSecret.Decode(Encoding.ASCII.GetBytes("{\"Binding\":null,\"Seed\":null}")));

            // The binding now holds the key of a different seed, so Decode must throw because the
            // seed and the stored key disagree.
            binding.PublicKey = PublicOf(Seed(8));
            Assert.Throws<IOException>(() => PairingSecret.Decode(new PairingSecret { Binding = binding, Seed = seed }.Encode()));
            binding.PublicKey = PublicOf(seed);
            // A 31-byte seed is refused, and so is a missing binding on the next line.
            Assert.Throws<IOException>(() => PairingSecret.Decode(new PairingSecret { Binding = binding, Seed = new byte[31] }.Encode()));
            Assert.Throws<IOException>(() => PairingSecret.Decode(new PairingSecret { Binding = null, Seed = seed }.Encode()));
        }
    }

    /// <summary>
    /// Drives ChatClient against FakeServer. Its storage passes bytes through unchanged (b =&gt; b
    /// both ways), so the saved pending queue is read back as written.
    /// </summary>
    public class ChatClientTests {
        /// <summary>
        /// Both dialog ids are 24 lowercase hex characters. The first test shows the client refuses
        /// the upper-case form of DialogA.
        /// </summary>
        const string DialogA = "0123456789abcdef01234567", DialogB = "fedcba9876543210fedcba98";

        /// <summary>Records every post as decoded JSON and answers by path; Fail throws after recording.</summary>
        sealed class FakeServer {
            /// <summary>
            /// Each body is encoded and then decoded through WireJson before it is stored, so
            /// assertions see the same shape a real post would carry.
            /// </summary>
            public readonly List<Tuple<string, Dictionary<string, object>>> Calls = new List<Tuple<string, Dictionary<string, object>>>();
            public Func<string, Dictionary<string, object>, Dictionary<string, object>> Answer = (path, body) => Opened(DialogA);
            public Exception Fail;
            public Dictionary<string, object> Post(string path, object body, int timeout, CancellationToken cancel) {
                Calls.Add(Tuple.Create(path, WireJson.Decode(WireJson.Encode(body))));
                if (Fail != null) throw Fail;
                return Answer(path, Calls.Last().Item2);
            }
            public List<Dictionary<string, object>> Bodies(string path) { return Calls.Where(c => c.Item1 == path).Select(c => c.Item2).ToList(); }
            /// <summary>
            /// A new client on the same folder and client id reads the same saved queue, which lets
            /// tests check that pending messages persist.
            /// </summary>
            public ChatClient Client(string folder, string id = "c1") { return new ChatClient(folder, id, null, new ChatStorage(folder, b => b, b => b), Post); }
            /// <summary>
            /// Makes exactly one Send throw "down", then clears Fail so that later posts succeed.
            /// </summary>
            public void SendFails(ChatClient client, string text) { Fail = new IOException("down"); Assert.Throws<IOException>(() => client.Send(text, default)); Fail = null; }
        }
        /// <summary>
        /// The reply a successful open returns: a 30-character token and last_id 5.
        /// </summary>
        static Dictionary<string, object> Opened(string dialog) { return new Dictionary<string, object> { { "dialog_id", dialog }, { "token", new string('t', 30) }, { "last_id", 5 } }; }
        static Task<object> Proof() { return Task.FromResult<object>("proof"); }

        [Fact]
        public async Task PendingMessagesAreKeptSavedAndRetriedUnderOneId() {
            using (var folder = new TempFolder()) {
                var server = new FakeServer();
                var client = server.Client(folder.Path);
                // Sending before any dialog is open throws, yet the message is still queued, as
                // the counts on the next line show.
                Assert.Contains("Сначала", Assert.Throws<IOException>(() => client.Send("  hello ", default)).Message);
                // The counts 1, 1, 0 show that the queue survives into a second client on the same
                // folder and is kept per client id, so c2 sees nothing.
                Assert.Equal(new[] { 1, 1, 0 }, new[] { client.PendingCount, server.Client(folder.Path).PendingCount, server.Client(folder.Path, "c2").PendingCount });

                server.Answer = (path, body) => Opened(DialogA.ToUpperInvariant());
                // An open reply with an upper-case dialog id is refused and leaves the client
                // without a dialog.
                await Assert.ThrowsAsync<IOException>(() => client.Open(Proof, default));
                Assert.False(client.HasDialog);
                server.Answer = (path, body) => path == "/api/chat/open" ? Opened(DialogA) : new Dictionary<string, object>();
                await client.Open(Proof, default);
                // A successful open sends the proof in its body, keeps DialogA and still holds the
                // queued message.
                Assert.Equal(new object[] { "proof", DialogA, 1 }, new[] { server.Bodies("/api/chat/open").Last()["proof"], client.DialogId, client.PendingCount });

                server.SendFails(client, "hello");
                // The failed send still leaves exactly one pending message.
                Assert.Equal(1, client.PendingCount);
                client.RetryPending(default);
                var sends = server.Bodies("/api/chat/send");
                // The retry reuses the failed attempt's request_id and sends the text "hello". It
                // empties the queue, and the two send bodies are that one failure plus the retry.
                Assert.Equal(new object[] { 0, 2, "hello", sends[0]["request_id"] }, new[] { client.PendingCount, sends.Count, sends[1]["text"], sends[1]["request_id"] });

                // A poll that echoes the request id counts the message as delivered.
                server.SendFails(client, "second");
                // Takes the request id that the failed "second" send used.
                string id = (string)server.Bodies("/api/chat/send").Last()["request_id"];
                server.Answer = (path, body) => TempFolder.Json("{'messages':[{'id':9,'request_id':'" + id + "'}]}");
                client.Poll(default);
                Assert.Equal(0, client.PendingCount);

                using (var full = new TempFolder()) {
                    client = server.Client(full.Path);
                    // In a fresh folder, 50 failed sends queue 50 messages. The 51st is refused
                    // with "Слишком много", and a new client still counts 50.
                    for (int i = 0; i < 50; i++) Assert.Throws<IOException>(() => client.Send("m" + i, default));
                    Assert.Contains("Слишком много", Assert.Throws<IOException>(() => client.Send("m50", default)).Message);
                    Assert.Equal(50, server.Client(full.Path).PendingCount);
                }
            }
        }

        /// <summary>
        /// Refusals with 403 and 404 when resuming a dialog make the client open a new one; a 500
        /// is passed on to the caller.
        /// </summary>
        [Theory]
        [InlineData(403, true)]
        [InlineData(404, true)]
        [InlineData(500, false)]
        public async Task ResumeRefusalOpensNewDialogOtherFailuresPropagate(int status, bool reopened) {
            using (var folder = new TempFolder()) {
                var server = new FakeServer();
                // The first client opens DialogA and saves it, so the second client on this folder
                // tries to resume it.
                await server.Client(folder.Path).Open(Proof, default);
                var client = server.Client(folder.Path);
                server.SendFails(client, "hello");
                int proofs = 0;
                server.Answer = (path, body) => {
                    // Any body carrying "resume" fails with an IOException holding the status in
                    // Data["httpStatus"]; other posts answer with DialogB.
                    if (body.ContainsKey("resume")) { var refused = new IOException("refused"); refused.Data["httpStatus"] = status; throw refused; }
                    return Opened(DialogB);
                };
                Func<Task<object>> authorize = () => { proofs++; return Proof(); };
                if (reopened) await client.Open(authorize, default);
                else Assert.Equal("refused", (await Assert.ThrowsAsync<IOException>(() => client.Open(authorize, default))).Message);
                // On 403 or 404, one proof is fetched, DialogB is open and the queue is empty. On
                // 500, no proof is fetched, DialogA stays and the message is still pending.
                Assert.Equal(reopened ? new object[] { 1, DialogB, 0 } : new object[] { 0, DialogA, 1 }, new object[] { proofs, client.DialogId, client.PendingCount });
                // Call index 1 is the resume attempt, and it names DialogA in every row.
                Assert.Equal(DialogA, ((Dictionary<string, object>)server.Bodies("/api/chat/open")[1]["resume"])["dialog_id"]);
            }
        }
    }

    public class TransportRulesTests {
        [Theory]
        [InlineData(0, "", "", 2, false)]
        [InlineData(1, "", "", 2, false)]
        [InlineData(0, "", "warning", 2, false)]
        [InlineData(0, "", "", 0, false)]
        [InlineData(0, "Something else", "", 2, false)]
        [InlineData(0, "Imported USB devices\r\n", "", 2, false)]
        [InlineData(0, "Imported USB devices\r\nPort 03: <Port in Use>\r\n", "", 2, true)]
        [InlineData(0, "Imported USB devices\r\nPort 03: <Port in Use>\r\nPort 02: <Port in Use>\r\n", "", 2, false)]
        [InlineData(0, "Imported USB devices\r\nPort 00: <Port in Use>\r\n", "", 2, false)]
        public void ImportAbsentOnlyWhenListingProvesIt(int exit, string output, string error, int port, bool absent) {
            // Only one row yields true: exit code 0, no error text, the header and a single line
            // for port 03 while port 2 is asked for. A header with no port lines, a line for port
            // 02, a line for port 00, asking for port 0, a non-zero exit or any error text all
            // leave absence unproven.
            Assert.Equal(absent, Transport.ImportAbsent(new CommandResult { ExitCode = exit, Output = output, Error = error }, port));
        }

        /// <summary>A shell script standing in for usbip: detach answers with the given code, port prints the listing.</summary>
        static string Tool(string folder, int detachExit, string listing) {
            // A fresh name for each script, so repeated calls within one test never reuse a file.
            string path = Path.Combine(folder, "usbip-" + Guid.NewGuid().ToString("N") + ".sh");
            // For detach, the script prints "detach-output" and exits with the given code. Any
            // other call prints the listing through printf, which turns each \n in it into a
            // newline; that is why the callers below write \\n.
            File.WriteAllText(path, "#!/bin/sh\nif [ \"$1\" = detach ]; then echo detach-output; exit " + detachExit + "; fi\nprintf '" + listing + "'\n");
            // Needs a Unix-like host with sh and chmod, because the script must be executable
            // before it can run.
            using (var chmod = Process.Start(new ProcessStartInfo("chmod", "+x \"" + path + "\"") { UseShellExecute = false })) chmod.WaitForExit();
            return path;
        }

        [Fact]
        public async Task FailedDetachCountsAsDoneOnlyWhenListingProvesAbsence() {
            // A null result never proves absence.
            Assert.False(Transport.ImportAbsent(null, 2));
            using (var folder = new TempFolder()) {
                // Port 0 is refused with an ArgumentException.
                await Assert.ThrowsAsync<ArgumentException>(() => Transport.DetachUsbAsync(Tool(folder.Path, 0, ""), 0));
                var done = await Transport.DetachUsbAsync(Tool(folder.Path, 0, ""), 2);
                Assert.Equal(new object[] { 0, "detach-output" }, new object[] { done.ExitCode, done.Output.Trim() });
                // Detach fails, but the listing has no port 2 line, so the result is turned into
                // success: exit code 0, empty error and output that is no longer the detach
                // output.
                var proven = await Transport.DetachUsbAsync(Tool(folder.Path, 1, "Imported USB devices\\nPort 03: <Port in Use>\\n"), 2);
                Assert.Equal(new object[] { 0, "" }, new object[] { proven.ExitCode, proven.Error });
                Assert.NotEqual("detach-output", proven.Output.Trim());
                // Detach fails and the listing still shows port 02, so the failed result comes
                // back unchanged with exit code 1.
                var unproven = await Transport.DetachUsbAsync(Tool(folder.Path, 1, "Imported USB devices\\nPort 02: <Port in Use>\\n"), 2);
                Assert.Equal(new object[] { 1, "detach-output" }, new object[] { unproven.ExitCode, unproven.Output.Trim() });
            }
        }
    }

    public class ProgramArgumentTests {
        /// <summary>Each row leaves Run on a usage path before any window or service; 7 marks an exit code left unset.</summary>
        [Theory]
        [InlineData(2, "--doctor-remove-browser-policy", "extra")]
        [InlineData(2, "--uninstall-components")]
        [InlineData(2, "--uninstall-components", "--remove-everything")]
        [InlineData(2, "--uninstall-components", "--remove-driver", "--remove-driver")]
        [InlineData(2, "--uninstall-components", "--remove-driver", "--remove-browser-policy", "--remove-driver")]
        [InlineData(2, "--doctor-resume", "--browser", "bogus")]
        [InlineData(2, "--doctor-resume", "extra")]
        [InlineData(2, "--doctor-browser", "bogus", "--doctor")]
        [InlineData(2, "--doctor-browser", "chrome", "--other")]
        [InlineData(2, "--doctor-worker", "reset-card", "x", "--browser", "chrome")]
        [InlineData(2, "--doctor-worker", "system", "x", "--browser", "bogus")]
        [InlineData(2, "--doctor-session", "pipe", "ten", "1", "x")]
        [InlineData(2, "--doctor-session", "pipe", "10", "one", "x")]
        [InlineData(7, "--doctor-worker", "reset-card", "x", "4")]
        [InlineData(7, "--doctor-worker", "install-certificates", "x", "soon")]
        public void UsageErrorsStopBeforeAnyMode(int expected, params string[] args) {
            // Run is private and static, so it is reached through reflection. If Run throws,
            // Invoke wraps the exception in TargetInvocationException, and that row fails.
            var run = typeof(Program).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static);
            try {
                // The exit code is set to 7 before the call so the assertion can tell whether Run
                // changed it. The finally block restores 0 so the test host does not end with 2 or
                // 7.
                Environment.ExitCode = 7;
                run.Invoke(null, new object[] { args });
                Assert.Equal(expected, Environment.ExitCode);
            } finally { Environment.ExitCode = 0; }
        }
    }
}
