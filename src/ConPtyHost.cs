/*
 * Runs a console login program inside a Windows pseudoconsole and acts as a go-between for it and
 * a controlling interface, which talks to this process through JSON lines on standard input and
 * standard output. Main validates the program path and the account address, then drives a Session
 * through Start, StartInput, Wait and Dispose. The Session's reader thread decodes the child's
 * screen output and feeds it to Observer. Observer strips terminal escapes, detects prompts, a
 * success object and known error lines, and calls back into Session.Prompt, which emits a prompt
 * message. The input thread reads one JSON message per line and writes each accepted value to the
 * child. Session's stateLock guards the prompt state and first error that these threads share.
 * Main ends each path with one result line, and a --self-test mode runs cmd.exe twice to check
 * output capture and timeout cancellation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal static class ConPtyHost {
    /// <summary>
    /// Serializes Emit, because prompt lines are written from the output thread and result lines
    /// from the main thread; each JSON line is therefore written and flushed whole.
    /// </summary>
    private static readonly object OutputLock = new object();
    /// <summary>
    /// Five minutes in total for the login child in normal mode; Session.Wait stops the child once
    /// this much time has passed.
    /// </summary>
    private const int TimeoutMilliseconds = 300000;

    /// <summary>
    /// Carries a message that is shown to the user unchanged; catch blocks pass its Message to
    /// Result or Stop, while any other exception is replaced with fixed text.
    /// </summary>
    private sealed class SafeError : Exception {
        public SafeError(string message) : base(message) { }
    }

    /// <summary>
    /// A streaming scanner over the child's screen text, fed one chunk at a time on the output
    /// thread. It keeps a rolling window for prompt and phrase search, captures brace-balanced JSON
    /// objects to detect success, and classifies each finished line into a diagnostic reason. Main
    /// reads its public fields after Wait.
    /// </summary>
    private sealed class Observer {
        private readonly Session owner;
        private readonly bool selfTest;
        /// <summary>
        /// Rolling copy of recent visible text; once it passes 8192 chars the oldest 4096 are
        /// dropped, so it holds between 4097 and 8192 chars after that.
        /// </summary>
        private readonly StringBuilder window = new StringBuilder();
        private readonly StringBuilder json = new StringBuilder();
        /// <summary>
        /// Current output line for ClassifyDiagnostic; the overflow flag marks a line that passed
        /// 2048 chars, and the rest of that line is ignored until the next CR or LF.
        /// </summary>
        private readonly StringBuilder diagnosticLine = new StringBuilder();
        private bool diagnosticLineOverflow;
        public int? HttpStatus;
        /// <summary>
        /// 0 is plain text, 1 follows ESC, 2 is inside ESC [ until a final char '@'..'~', 3 is
        /// inside ESC ] until BEL or ESC \, and 4 has seen ESC inside state 3.
        /// </summary>
        private int escapeState;
        /// <summary>
        /// Count of open braces outside JSON strings, where 0 means no capture is in progress;
        /// jsonString and jsonEscape keep braces and quotes inside strings from being counted.
        /// </summary>
        private int jsonDepth;
        private bool jsonString;
        private bool jsonEscape;
        /// <summary>
        /// Set on the output thread and read on the main thread after Wait; Success and SaveFailed
        /// are only ever set to true.
        /// </summary>
        public volatile bool Success;
        public volatile bool SaveFailed;
        public volatile bool TestMarker;
        public string ErrorMessage;
        public string ErrorCode;
        public string DiagnosticReason = "unknown";

        public Observer(Session owner, bool selfTest) {
            this.owner = owner;
            this.selfTest = selfTest;
        }

        /// <summary>
        /// Processes a chunk char by char, then searches the window. Example: "\x1b[31mX" sets
        /// state 1 on ESC and 2 on '[', stays in 2 for '3' and '1', returns to 0 on 'm', and only
        /// 'X' reaches the buffers.
        /// </summary>
        public void Feed(char[] chars, int count) {
            for (int i = 0; i < count; i++) {
                char value = chars[i];
                if (escapeState != 0) {
                    // Any char after ESC other than '[' or ']' ends the sequence, and that char is
                    // dropped as well.
                    if (escapeState == 1) escapeState = value == '[' ? 2 : value == ']' ? 3 : 0;
                    else if (escapeState == 2 && value >= '@' && value <= '~') escapeState = 0;
                    else if (escapeState == 3) {
                        if (value == 7) escapeState = 0;
                        else if (value == 27) escapeState = 4;
                    } else if (escapeState == 4) escapeState = value == '\\' ? 0 : 3;
                    continue;
                }
                if (value == 27) { escapeState = 1; continue; }
                // A backspace removes the last char from the window and the diagnostic line, so
                // echoed edits do not leave stray text; a JSON capture in progress is left
                // unchanged.
                if (value == 8) {
                    if (window.Length > 0) window.Length--;
                    if (diagnosticLine.Length > 0) diagnosticLine.Length--;
                    continue;
                }
                // Other control chars are dropped; CR and LF are kept because they end diagnostic
                // lines.
                if (char.IsControl(value) && value != '\r' && value != '\n' && value != '\t') continue;
                FeedDiagnostic(value);
                window.Append(value);
                if (window.Length > 8192) window.Remove(0, 4096);
                // A '{' seen while no capture is open always starts a new capture, even in plain
                // text; an unbalanced capture is abandoned at 8192 chars further down.
                if (jsonDepth == 0 && value == '{') {
                    json.Clear();
                    jsonDepth = 1;
                    jsonString = false;
                    jsonEscape = false;
                    json.Append(value);
                    continue;
                }
                if (jsonDepth == 0) continue;
                json.Append(value);
                if (jsonString) {
                    if (jsonEscape) jsonEscape = false;
                    else if (value == '\\') jsonEscape = true;
                    else if (value == '"') jsonString = false;
                } else if (value == '"') jsonString = true;
                else if (value == '{') jsonDepth++;
                else if (value == '}') jsonDepth--;
                // Fires when the braces balance. Example: {"success":true,"x":"}"} ignores the '}'
                // inside the string, and only the final '}' brings the depth back to 0.
                if (jsonDepth == 0) ParseResult();
                // ParseResult already clears the buffer; this guard drops a capture that never
                // balances and goes back to scanning.
                if (json.Length > 8192) { json.Clear(); jsonDepth = 0; }
            }
            // The phrase checks run on the whole window after every chunk, so a phrase stays
            // matched for as long as it remains in the window. Within one pass, the earliest
            // branch of the chain wins, and ErrorMessage keeps its previous value when no phrase
            // is found.
            string text = window.ToString();
            // Self-test only needs the marker; no prompts or error phrases are handled.
            if (selfTest) {
                if (text.IndexOf("PRIRETEC-CONPTY-OK", StringComparison.Ordinal) >= 0) TestMarker = true;
                return;
            }
            if (text.IndexOf("could not save account", StringComparison.OrdinalIgnoreCase) >= 0) SaveFailed = true;
            if (text.IndexOf("account is disabled", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("account is locked", StringComparison.OrdinalIgnoreCase) >= 0) {
                ErrorMessage = "Apple отклонил вход: аккаунт отключён или заблокирован. Проверьте его состояние через Apple.";
                ErrorCode = null;
            } else if (text.IndexOf("bag key not registered", StringComparison.OrdinalIgnoreCase) >= 0) {
                ErrorMessage = "Программа входа несовместима с текущим ответом Apple. Повторный ввод пароля это не исправит.";
                ErrorCode = null;
            } else if (text.IndexOf("two-factor auth code required", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("2FA code rejected", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Login failed after retry", StringComparison.OrdinalIgnoreCase) >= 0) {
                ErrorMessage = "Apple не принял код подтверждения. Запросите новый код и повторите вход вручную.";
                // Only a rejected-code phrase sets an error code; Main forwards it only when the
                // failure came from the child's output alone.
                ErrorCode = text.IndexOf("2FA code rejected", StringComparison.OrdinalIgnoreCase) >= 0 ? "code_rejected" : null;
            } else if (text.IndexOf("invalid password", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("password was entered incorrectly", StringComparison.OrdinalIgnoreCase) >= 0) {
                ErrorMessage = "Apple не принял данные входа. Проверьте адрес и пароль.";
                ErrorCode = null;
            }

            // Finds the earliest prompt marker in the window, removes the text up to and including
            // it so each prompt fires once, then calls Prompt with kind 1 for a password or 2 for
            // either code prompt. The loop handles several prompts in one chunk. Removing the
            // earlier text also stops phrases printed before the prompt from matching on later
            // chunks.
            string[] markers = { "Enter password:", "Enter 2FA code:", "Enter 2FA code to re-authenticate:" };
            while (true) {
                int found = -1, marker = -1;
                for (int i = 0; i < markers.Length; i++) {
                    int position = text.IndexOf(markers[i], StringComparison.OrdinalIgnoreCase);
                    if (position >= 0 && (found < 0 || position < found)) { found = position; marker = i; }
                }
                if (found < 0) return;
                window.Remove(0, found + markers[marker].Length);
                text = window.ToString();
                owner.Prompt(marker == 0 ? 1 : 2, marker == 0 ? "password" : "code");
            }
        }

        /// <summary>
        /// Deserializes the captured object with a length limit of 8192 and a depth limit of 8, and
        /// swallows any parse error. Example: {"success":"true"} leaves Success unchanged because
        /// the value is a string, not a bool.
        /// </summary>
        private void ParseResult() {
            try {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = 8192;
                serializer.RecursionLimit = 8;
                Dictionary<string, object> values = serializer.Deserialize<Dictionary<string, object>>(json.ToString());
                object value;
                if (values != null && values.TryGetValue("success", out value) && value is bool && (bool)value) Success = true;
            } catch { } finally { json.Clear(); }
        }

        /// <summary>
        /// CR or LF ends the line. When a line ending in ':' matches a prompt, reason and status
        /// are reset and the line is cleared, so the reported reason reflects output after the
        /// latest prompt.
        /// </summary>
        private void FeedDiagnostic(char value) {
            if (value == '\r' || value == '\n') FinishDiagnostic();
            else if (!diagnosticLineOverflow) {
                // At 2048 chars the partial line is discarded; FinishDiagnostic then skips
                // classification for it and clears the flag.
                if (diagnosticLine.Length >= 2048) { diagnosticLine.Clear(); diagnosticLineOverflow = true; }
                else {
                    diagnosticLine.Append(value);
                    if (value == ':') {
                        string prompt = diagnosticLine.ToString();
                        if (prompt.EndsWith("Enter password:", StringComparison.OrdinalIgnoreCase)
                            || prompt.EndsWith("Enter 2FA code:", StringComparison.OrdinalIgnoreCase)
                            || prompt.EndsWith("Enter 2FA code to re-authenticate:", StringComparison.OrdinalIgnoreCase)) {
                            DiagnosticReason = "unknown";
                            HttpStatus = null;
                            diagnosticLine.Clear();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Also called by Main after Wait, so a last line without a trailing newline still gets
        /// classified.
        /// </summary>
        public void FinishDiagnostic() {
            if (!diagnosticLineOverflow && diagnosticLine.Length > 0) ClassifyDiagnostic(diagnosticLine.ToString().Trim());
            diagnosticLine.Clear();
            diagnosticLineOverflow = false;
        }

        /// <summary>
        /// Strips an optional case-insensitive "Login error: " prefix, lowercases the line
        /// invariantly and matches whole-line patterns only. Example: "Login error: Bag request
        /// failed: 503" becomes "bag request failed: 503" and sets HttpStatus 503 with the 5xx
        /// reason. A 200 gives the protocol reason, and any other status from 100 to 599 gives the
        /// generic HTTP reason.
        /// </summary>
        private void ClassifyDiagnostic(string line) {
            const string prefix = "Login error: ";
            bool sanitized = line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            if (sanitized) line = line.Substring(prefix.Length);
            string normalized = line.ToLowerInvariant();
            Match match = Regex.Match(normalized, @"\Abag request failed: ([1-5][0-9]{2})\z");
            if (!match.Success) match = Regex.Match(normalized, @"\Asomething went wrong \(status=([1-5][0-9]{2})\)\z");
            if (match.Success) {
                HttpStatus = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                DiagnosticReason = HttpStatus >= 500 ? "apple_service" : HttpStatus == 200 ? "apple_protocol" : "apple_http";
                return;
            }
            // Only these four codes match, and the line must consist of nothing else: 12007 gives
            // network_dns, 12029 gives network_connection, 12002 gives network_timeout and 12175
            // gives network_tls.
            match = Regex.Match(normalized, @"\Awinhttp(?:sendrequest failed|receiveresponse failed): (12007|12029|12002|12175)\z");
            if (match.Success) {
                string code = match.Groups[1].Value;
                DiagnosticReason = code == "12007" ? "network_dns"
                    : code == "12029" ? "network_connection"
                    : code == "12002" ? "network_timeout"
                    : "network_tls";
                HttpStatus = null;
                return;
            }
            // Exact phrase matches only. A prefixed line that matches none of them resets the
            // reason to unknown; an unprefixed line that matches nothing returns early, so
            // ordinary output never erases a recorded reason or status.
            if (normalized == "account is disabled" || normalized == "account is locked"
                || normalized == "your account is disabled.") DiagnosticReason = "account_locked";
            else if (normalized == "invalid password" || normalized == "password was entered incorrectly"
                || normalized == "your apple id or password was entered incorrectly.") DiagnosticReason = "credentials_rejected";
            else if (normalized == "re-login failed: 2fa code rejected"
                || normalized == "2fa code rejected"
                || Regex.IsMatch(normalized, @"\A2fa code rejected [0-9]{6}\z")
                || normalized == "login failed after retry."
                || normalized == "login failed after retry"
                || normalized == "error: two-factor auth code required. retry with --auth-code code") DiagnosticReason = "verification_rejected";
            else if (normalized == "bag key not registered"
                || normalized == "bag has no usable sap signing configuration; refusing to send an unsigned login request"
                || normalized == "failed to initialize sap signer"
                || normalized.StartsWith("failed to initialize sap signer: ", StringComparison.Ordinal)
                || normalized == "redirect with no location header") DiagnosticReason = "apple_protocol";
            else if (normalized == "warning: could not save account"
                || normalized.StartsWith("warning: could not save account: ", StringComparison.Ordinal)
                || normalized == "error: failed to write account file."
                || normalized.StartsWith("error: failed to encrypt account file: ", StringComparison.Ordinal)) {
                // Storage failures also set SaveFailed, which Main treats as a failure even when a
                // success object was seen.
                SaveFailed = true;
                DiagnosticReason = "session_storage";
            } else if (sanitized) DiagnosticReason = "unknown";
            else return;
            // Each recognized reason other than an HTTP one clears the status, so a status is
            // reported only alongside an HTTP reason.
            HttpStatus = null;
        }
        /// <summary>
        /// Wipes the buffered screen text; called from Dispose.
        /// </summary>
        public void Clear() { window.Clear(); json.Clear(); diagnosticLine.Clear(); }
    }

    /// <summary>
    /// Owns two pipe pairs, the pseudoconsole, the child process and a job object, and is used in
    /// the order Start, StartInput, Wait, Dispose. Three threads share stopped, error and the
    /// prompt fields; stateLock guards the prompt fields, the stage and the first error.
    /// </summary>
    private sealed class Session : IDisposable {
        private IntPtr inputRead, inputWrite, outputRead, outputWrite, console, process, job;
        private Thread outputThread;
        private volatile uint outputThreadId;
        /// <summary>
        /// 0 means no input is accepted, 1 a password and 2 a six-digit code. Prompt sets it and
        /// ReadInput resets it to 0, so each prompt accepts exactly one value.
        /// </summary>
        private int expected;
        /// <summary>
        /// Increases with every prompt and is sent to the interface; an input that carries a
        /// different id is rejected as stale.
        /// </summary>
        private int promptId;
        private bool passwordPrompted;
        private int codePromptCount;
        private volatile bool stopped;
        private volatile bool outputFailed;
        private volatile bool outputFinished;
        /// <summary>
        /// First stop message only; later Stop calls keep it.
        /// </summary>
        private volatile string error;
        private readonly object stateLock = new object();
        /// <summary>
        /// Moves from "initializing" to the name of the latest prompt, then to "finalizing" once a
        /// value for that prompt has been written.
        /// </summary>
        private string diagnosticStage = "initializing";
        public readonly Observer Observer;
        public string Error { get { return error; } }

        public Session(bool selfTest) { Observer = new Observer(this, selfTest); }

        /// <summary>
        /// Creates the pipes and pseudoconsole, starts the reader so output is drained from the
        /// start, builds the attribute list and a kill-on-close job, creates the child suspended,
        /// puts it in the job and only then resumes it, so the child is in the job before it runs
        /// any code. If Start throws, the handles already created stay in their fields for Dispose.
        /// </summary>
        public void Start(string executable, string arguments) {
            if (!Native.CreatePipe(out inputRead, out inputWrite, IntPtr.Zero, 0)
                || !Native.CreatePipe(out outputRead, out outputWrite, IntPtr.Zero, 0)) {
                throw new SafeError("Не удалось создать канал безопасного входа.");
            }
            // The pseudoconsole is 512 columns by 40 rows; it reads keystrokes from inputRead and
            // writes screen output to outputWrite.
            int result = Native.CreatePseudoConsole(new Native.Coord(512, 40), inputRead, outputWrite, 0, out console);
            if (result != 0) throw new SafeError("Не удалось создать скрытую консоль входа.");
            outputThread = new Thread(ReadOutput);
            outputThread.IsBackground = true;
            outputThread.Start();
            IntPtr attributes = IntPtr.Zero;
            IntPtr thread = IntPtr.Zero;
            bool listInitialized = false;
            try {
                IntPtr size = IntPtr.Zero;
                // The first call passes no list and only obtains the required size; its false
                // result is expected and is ignored.
                Native.InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
                attributes = Marshal.AllocHGlobal(size);
                if (!Native.InitializeProcThreadAttributeList(attributes, 1, 0, ref size)) throw new SafeError("Не удалось подготовить скрытый процесс входа.");
                listInitialized = true;
                if (!Native.UpdateProcThreadAttribute(attributes, 0, new IntPtr(Native.AttributePseudoConsole), console, new IntPtr(IntPtr.Size), IntPtr.Zero, IntPtr.Zero)) {
                    throw new SafeError("Не удалось подключить скрытую консоль.");
                }
                job = Native.CreateJobObject(IntPtr.Zero, null);
                Native.JobLimits limits = new Native.JobLimits();
                // With this flag, closing the job handle in Dispose terminates every process still
                // in the job.
                limits.Basic.LimitFlags = Native.KillOnJobClose;
                if (job == IntPtr.Zero || !Native.SetInformationJobObject(job, Native.ExtendedLimitInformation, ref limits, (uint)Marshal.SizeOf(typeof(Native.JobLimits)))) {
                    throw new SafeError("Не удалось настроить безопасное завершение входа.");
                }
                Native.StartupInfoEx startup = new Native.StartupInfoEx();
                startup.StartupInfo.cb = (uint)Marshal.SizeOf(typeof(Native.StartupInfoEx));
                // StdInput, StdOutput and StdError stay zero, so the child does not receive this
                // host's own standard handles and talks only to the pseudoconsole.
                startup.StartupInfo.Flags = Native.UseStdHandles;
                startup.AttributeList = attributes;
                Native.ProcessInfo information;
                // The command line is the quoted executable followed by the arguments; no handles
                // are inherited, and the working directory is the executable's folder.
                if (!Native.CreateProcess(executable, new StringBuilder(Quote(executable) + " " + arguments), IntPtr.Zero, IntPtr.Zero, false, Native.ExtendedStartupInfoPresent | Native.CreateSuspended, IntPtr.Zero, Path.GetDirectoryName(executable), ref startup, out information)) {
                    throw new SafeError("Не удалось запустить программу входа.");
                }
                process = information.Process;
                thread = information.Thread;
                if (!Native.AssignProcessToJobObject(job, process)) {
                    // Kills the still-suspended child before failing, so it never runs outside the
                    // job.
                    Native.TerminateProcess(process, 1);
                    throw new SafeError("Не удалось защитить дочерний процесс входа.");
                }
                // ResumeThread reports failure as 0xFFFFFFFF.
                if (Native.ResumeThread(thread) == 0xFFFFFFFF) throw new SafeError("Не удалось запустить скрытый процесс входа.");
            } finally {
                // The host keeps only inputWrite and outputRead; the pseudoconsole's ends and the
                // setup resources are released on both success and failure.
                Close(ref thread);
                if (listInitialized) Native.DeleteProcThreadAttributeList(attributes);
                if (attributes != IntPtr.Zero) Marshal.FreeHGlobal(attributes);
                Close(ref inputRead);
                Close(ref outputWrite);
            }
        }

        /// <summary>
        /// Runs on the output thread through Observer and is ignored after a stop. codePromptCount
        /// is capped at 100. The emitted line looks like
        /// {"type":"prompt","kind":"password","promptId":1}.
        /// </summary>
        public void Prompt(int kind, string name) {
            lock (stateLock) {
                if (stopped) return;
                expected = kind;
                promptId++;
                diagnosticStage = name;
                if (kind == 1) passwordPrompted = true;
                else codePromptCount = Math.Min(100, codePromptCount + 1);
                Emit(new { type = "prompt", kind = name, promptId = promptId });
            }
        }

        /// <summary>
        /// A background thread, so a read still blocked on standard input does not keep the process
        /// alive after Main returns.
        /// </summary>
        public void StartInput() {
            Thread thread = new Thread(ReadInput);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Reads standard input one byte at a time into an 8192-byte line buffer; each LF ends one
        /// JSON message, for example {"type":"input","value":"123456","promptId":2}. A cancel
        /// message, end of input or any invalid message stops the session. Every buffer that held a
        /// value is zeroed after use.
        /// </summary>
        private void ReadInput() {
            try {
                using (Stream input = Console.OpenStandardInput()) {
                    byte[] bytes = new byte[8192];
                    try {
                        int length = 0;
                        while (!stopped) {
                            int data = input.ReadByte();
                            if (data < 0) { Stop("Вход отменён: интерфейс закрыл канал."); return; }
                            if (data == 10) {
                                // The strict decoder throws on invalid UTF-8, which the generic
                                // catch turns into a fixed message.
                                string json = new UTF8Encoding(false, true).GetString(bytes, 0, length);
                                Array.Clear(bytes, 0, length);
                                length = 0;
                                JavaScriptSerializer serializer = new JavaScriptSerializer();
                                serializer.MaxJsonLength = 8192;
                                serializer.RecursionLimit = 4;
                                Dictionary<string, object> message = serializer.Deserialize<Dictionary<string, object>>(json);
                                json = null;
                                object typeValue;
                                if (message == null || !message.TryGetValue("type", out typeValue) || !(typeValue is string)) {
                                    throw new SafeError("Некорректное сообщение интерфейса.");
                                }
                                string type = (string)typeValue;
                                if (type == "cancel") { message.Clear(); Stop("Вход отменён."); return; }
                                object rawValue; object identifier;
                                if (type != "input" || !message.TryGetValue("value", out rawValue) || !(rawValue is string)) {
                                    throw new SafeError("Некорректное сообщение интерфейса.");
                                }
                                // promptId is optional; when present it must be a positive int
                                // equal to the current prompt id.
                                bool hasIdentifier = message.TryGetValue("promptId", out identifier);
                                string value = (string)rawValue;
                                message.Clear();
                                rawValue = null;
                                int kind;
                                int acceptedPrompt;
                                // Reading and clearing expected under the lock lets exactly one
                                // value answer each prompt. Input that arrives before any prompt
                                // or after a stop is an error.
                                lock (stateLock) {
                                    kind = expected;
                                    if (kind == 0 || stopped) throw new SafeError("Программа ещё не запросила данные входа.");
                                    if (hasIdentifier && (!(identifier is int) || (int)identifier <= 0 || (int)identifier != promptId)) {
                                        throw new SafeError("Этот запрос входа уже устарел. Повторите вход вручную.");
                                    }
                                    acceptedPrompt = promptId;
                                    expected = 0;
                                }
                                // Runs after expected is cleared, so an invalid value still
                                // consumes the prompt, and the throw stops the whole session.
                                // Values must have 1 to 1024 chars with no control chars, and a
                                // code must be exactly six ASCII digits.
                                if (value.Length == 0 || value.Length > 1024 || HasControl(value)) {
                                    throw new SafeError("Недопустимая длина или символы в данных входа.");
                                }
                                if (kind == 2) {
                                    if (value.Length != 6) throw new SafeError("Код подтверждения должен содержать шесть цифр.");
                                    foreach (char item in value) if (item < '0' || item > '9') throw new SafeError("Код подтверждения должен содержать шесть цифр.");
                                }
                                // The trailing CR acts as Enter for the child; the encoded bytes
                                // are zeroed in the finally block whether or not the write
                                // succeeds.
                                byte[] encoded = Encoding.UTF8.GetBytes(value + "\r");
                                value = null;
                                try {
                                    uint written;
                                    if (!Native.WriteFile(inputWrite, encoded, (uint)encoded.Length, out written, IntPtr.Zero) || written != encoded.Length) {
                                        throw new SafeError("Не удалось передать данные программе входа.");
                                    }
                                    // Moves to "finalizing" only if no newer prompt arrived during
                                    // the write, so a newer prompt's stage is not overwritten.
                                    lock (stateLock) {
                                        if (expected == 0 && acceptedPrompt == promptId) diagnosticStage = "finalizing";
                                    }
                                } finally {
                                    Array.Clear(encoded, 0, encoded.Length);
                                }
                                continue;
                            }
                            // A message longer than 8192 bytes without an LF ends the session.
                            if (length == bytes.Length) throw new SafeError("Сообщение интерфейса слишком длинное.");
                            bytes[length++] = (byte)data;
                        }
                    } finally { Array.Clear(bytes, 0, bytes.Length); }
                }
            } catch (SafeError error) {
                // A SafeError message becomes the session error; any other failure adds its fixed
                // message only if the session is not already stopping.
                Stop(error.Message);
            } catch {
                if (!stopped) Stop("Не удалось прочитать данные интерфейса.");
            }
        }

        /// <summary>
        /// Records its native thread id so JoinOutput can cancel a blocked read. Reads until
        /// ReadFile fails or returns 0 bytes. The decoder keeps a partial UTF-8 sequence between
        /// reads because flush is false. After Feed throws once, output is still drained but no
        /// longer parsed, and Wait reacts to outputFailed.
        /// </summary>
        private void ReadOutput() {
            outputThreadId = Native.GetCurrentThreadId();
            byte[] bytes = new byte[4096];
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
            Decoder decoder = Encoding.UTF8.GetDecoder();
            try {
                uint read;
                while (Native.ReadFile(outputRead, bytes, (uint)bytes.Length, out read, IntPtr.Zero) && read != 0) {
                    int count = decoder.GetChars(bytes, 0, (int)read, chars, 0, false);
                    if (!outputFailed) {
                        try { Observer.Feed(chars, count); } catch { outputFailed = true; }
                    }
                    Array.Clear(bytes, 0, (int)read);
                    Array.Clear(chars, 0, count);
                }
            } catch { outputFailed = true; }
            finally {
                Array.Clear(bytes, 0, bytes.Length);
                Array.Clear(chars, 0, chars.Length);
                outputFinished = true;
            }
        }

        /// <summary>
        /// Any thread may call this. The first message wins, and terminating the job ends the child
        /// so that Wait's loop exits.
        /// </summary>
        private void Stop(string message) {
            lock (stateLock) {
                if (error == null) error = message;
                stopped = true;
            }
            if (job != IntPtr.Zero) Native.TerminateJobObject(job, 1);
        }

        /// <summary>
        /// Polls every 100 ms while the wait result is 258 (still running), and stops on a stop
        /// request, an output failure or the timeout. It then allows 2 s for the exit and uses exit
        /// code 1 if none can be read. The self-test relies on this: with a 1000 ms timeout,
        /// "pause" never exits, so Stop sets Error.
        /// </summary>
        public int Wait(int timeout) {
            Stopwatch clock = Stopwatch.StartNew();
            while (Native.WaitForSingleObject(process, 100) == 258) {
                if (stopped) break;
                if (outputFailed) { Stop("Не удалось прочитать ответ программы входа."); break; }
                if (clock.ElapsedMilliseconds > timeout) { Stop("Время ожидания входа истекло. Повторите вход вручную."); break; }
            }
            if (stopped) Native.TerminateJobObject(job, 1);
            Native.WaitForSingleObject(process, 2000);
            uint code;
            if (!Native.GetExitCodeProcess(process, out code)) code = 1;
            stopped = true;
            Close(ref inputWrite);
            // The console is closed before the reader is joined, because the reader's pipe only
            // ends once the pseudoconsole is gone.
            CloseConsole();
            JoinOutput();
            return (int)code;
        }

        /// <summary>
        /// Builds the diagnostic snapshot under stateLock. With no override, a save failure
        /// replaces stage and reason with the storage values. With an override (Main passes
        /// helper_process when the session had its own error), httpStatus is left out. Example: a
        /// timeout after a code prompt yields stage "code", reason helper_process and httpStatus
        /// null.
        /// </summary>
        public object Diagnostic(int? exitCode, string reasonOverride) {
            bool storageOverride;
            lock (stateLock) {
                storageOverride = reasonOverride == null && Observer.SaveFailed;
                return new {
                    schema = 1,
                    stage = storageOverride ? "storage" : diagnosticStage,
                    reason = reasonOverride ?? (storageOverride ? "session_storage" : Observer.DiagnosticReason),
                    passwordPrompted = passwordPrompted,
                    codePromptCount = codePromptCount,
                    exitCode = exitCode,
                    httpStatus = reasonOverride == null ? Observer.HttpStatus : null
                };
            }
        }

        /// <summary>
        /// Zeroes the field first, so the call from Wait and the later one from Dispose close the
        /// console only once.
        /// </summary>
        private void CloseConsole() {
            if (console == IntPtr.Zero) return;
            IntPtr close = console;
            console = IntPtr.Zero;
            // If the reader has already ended, outputRead is closed first so the pseudoconsole's
            // final writes fail rather than wait for a reader; otherwise the running reader keeps
            // draining it.
            if (outputFinished) Close(ref outputRead);
            Native.ClosePseudoConsole(close);
        }

        /// <summary>
        /// Copes with handles that are still zero, as after a failed Start. It kills the job,
        /// closes the pipes and console, joins the reader, closes the remaining handles and wipes
        /// Observer's buffers.
        /// </summary>
        public void Dispose() {
            stopped = true;
            if (job != IntPtr.Zero) Native.TerminateJobObject(job, 1);
            Close(ref inputWrite);
            Close(ref inputRead);
            Close(ref outputWrite);
            CloseConsole();
            JoinOutput();
            Close(ref outputRead);
            Close(ref process);
            Close(ref job);
            Observer.Clear();
        }

        /// <summary>
        /// Waits 2 s for the reader. If it is still blocked, opens it by its recorded id, cancels
        /// its pending synchronous read and waits 1 s more.
        /// </summary>
        private void JoinOutput() {
            if (outputThread == null || outputThread.Join(2000)) return;
            IntPtr thread = Native.OpenThread(1, false, outputThreadId);
            if (thread != IntPtr.Zero) {
                try { Native.CancelSynchronousIo(thread); } finally { Native.CloseHandle(thread); }
            }
            outputThread.Join(1000);
        }

        /// <summary>
        /// Zeroes the field before closing, so repeated calls do nothing; zero and -1 are never
        /// passed to CloseHandle.
        /// </summary>
        private static void Close(ref IntPtr handle) {
            IntPtr value = handle;
            handle = IntPtr.Zero;
            if (value != IntPtr.Zero && value != new IntPtr(-1)) Native.CloseHandle(value);
        }
    }

    /// <summary>
    /// kernel32 declarations used by Session. The structs are passed by ref or by value to native
    /// code, so their field order and types must match the native layouts exactly.
    /// </summary>
    private static class Native {
        public const int AttributePseudoConsole = 0x20016;
        public const uint KillOnJobClose = 0x2000;
        public const int ExtendedLimitInformation = 9;
        public const uint UseStdHandles = 0x100;
        public const uint ExtendedStartupInfoPresent = 0x80000;
        public const uint CreateSuspended = 0x4;

        [StructLayout(LayoutKind.Sequential)] public struct Coord { public short X, Y; public Coord(short x, short y) { X = x; Y = y; } }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] public struct StartupInfo {
            public uint cb; public string Reserved; public string Desktop; public string Title; public uint X; public uint Y; public uint XSize;
            public uint YSize; public uint XCountChars; public uint YCountChars; public uint FillAttribute; public uint Flags; public short ShowWindow;
            public short Reserved2Size; public IntPtr Reserved2; public IntPtr StdInput; public IntPtr StdOutput; public IntPtr StdError;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] public struct StartupInfoEx { public StartupInfo StartupInfo; public IntPtr AttributeList; }
        [StructLayout(LayoutKind.Sequential)] public struct ProcessInfo { public IntPtr Process; public IntPtr Thread; public uint ProcessId; public uint ThreadId; }
        [StructLayout(LayoutKind.Sequential)] public struct BasicLimits {
            public long ProcessTime; public long JobTime; public uint LimitFlags; public UIntPtr MinWorkingSet; public UIntPtr MaxWorkingSet;
            public uint ActiveProcessLimit; public UIntPtr Affinity; public uint PriorityClass; public uint SchedulingClass;
        }
        [StructLayout(LayoutKind.Sequential)] public struct IoCounters {
            public ulong ReadOperations; public ulong WriteOperations; public ulong OtherOperations;
            public ulong ReadBytes; public ulong WriteBytes; public ulong OtherBytes;
        }
        /// <summary>
        /// Its size comes from Marshal.SizeOf, and the UIntPtr fields follow the pointer size, so
        /// the same layout serves both 32-bit and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] public struct JobLimits {
            public BasicLimits Basic; public IoCounters Io; public UIntPtr ProcessMemoryLimit; public UIntPtr JobMemoryLimit;
            public UIntPtr PeakProcessMemory; public UIntPtr PeakJobMemory;
        }
        [DllImport("kernel32.dll", SetLastError=true)] public static extern bool CreatePipe(out IntPtr read, out IntPtr write, IntPtr attributes, uint size);
        [DllImport("kernel32.dll")] public static extern int CreatePseudoConsole(Coord size, IntPtr input, IntPtr output, uint flags, out IntPtr console);
        [DllImport("kernel32.dll")] public static extern void ClosePseudoConsole(IntPtr console);
        [DllImport("kernel32.dll", SetLastError=true)] public static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, uint flags, ref IntPtr size);
        [DllImport("kernel32.dll", SetLastError=true)] public static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returnedSize);
        [DllImport("kernel32.dll")] public static extern void DeleteProcThreadAttributeList(IntPtr list);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] public static extern bool CreateProcess(string application, StringBuilder command, IntPtr processAttributes, IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment, string directory, ref StartupInfoEx startup, out ProcessInfo process);
        [DllImport("kernel32.dll", SetLastError=true)] public static extern uint ResumeThread(IntPtr thread);
        [DllImport("kernel32.dll", SetLastError=true)] public static extern bool ReadFile(IntPtr file, byte[] bytes, uint count, out uint read, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError=true)] public static extern bool WriteFile(IntPtr file, byte[] bytes, uint count, out uint written, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError=true)] public static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
        [DllImport("kernel32.dll", SetLastError=true)] public static extern IntPtr OpenThread(uint access, bool inherit, uint threadId);
        [DllImport("kernel32.dll", SetLastError=true)] public static extern bool CancelSynchronousIo(IntPtr thread);
        [DllImport("kernel32.dll")] public static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError=true)] public static extern bool GetExitCodeProcess(IntPtr process, out uint code);
        [DllImport("kernel32.dll", SetLastError=true)] public static extern bool TerminateProcess(IntPtr process, uint code);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] public static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll", SetLastError=true)] public static extern bool SetInformationJobObject(IntPtr job, int kind, ref JobLimits limits, uint length);
        [DllImport("kernel32.dll", SetLastError=true)] public static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll", SetLastError=true)] public static extern bool TerminateJobObject(IntPtr job, uint code);
    }

    /// <summary>
    /// Standard output is UTF-8 without a BOM. On every path, prompt lines (if any) are followed by
    /// a result line whose diagnostic is null only on success.
    /// </summary>
    private static int Main(string[] args) {
        Console.OutputEncoding = new UTF8Encoding(false);
        try {
            bool selfTest = args.Length == 1 && args[0] == "--self-test";
            if (selfTest) {
                string shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
                using (Session test = new Session(true)) {
                    test.Start(shell, "/d /c echo PRIRETEC-CONPTY-OK");
                    int exitCode = test.Wait(10000);
                    bool success = exitCode == 0 && test.Observer.TestMarker;
                    if (success) {
                        using (Session cancellation = new Session(true)) {
                            cancellation.Start(shell, "/d /c pause");
                            cancellation.Wait(1000);
                            success = cancellation.Error != null;
                        }
                    }
                    Result(success, success ? "Проверка ConPTY выполнена." : "Не удалось проверить ConPTY.");
                    return success ? 0 : 1;
                }
            }
            // Normal mode takes exactly two arguments: the login program path and the account
            // address.
            if (args.Length != 2) throw new SafeError("Не указан путь к программе или адрес Apple Account.");
            string executable = ValidateExecutable(args[0]);
            string email = ValidateEmail(args[1]);
            using (Session session = new Session(false)) {
                // The address was already checked to contain no quote, space, control char or
                // leading '-', and Quote wraps it as one argument.
                session.Start(executable, "--format json auth login -e " + Quote(email));
                session.StartInput();
                int exitCode = session.Wait(TimeoutMilliseconds);
                // Classifies a last output line that had no trailing newline before any reason is
                // read.
                session.Observer.FinishDiagnostic();
                string error = session.Error;
                // Success requires no session error, exit code 0, a success object and no save
                // failure. Example: exit 0 with a success object plus a save-failure line gives a
                // failure with the storage message and stage "storage".
                bool ok = error == null && exitCode == 0 && session.Observer.Success && !session.Observer.SaveFailed;
                // Message priority is session error first, then save failure, then the
                // phrase-based message, then a generic message.
                if (error == null) error = session.Observer.SaveFailed ? "Apple подтвердил вход, но программа не смогла сохранить аккаунт." : session.Observer.ErrorMessage ?? "Не удалось выполнить вход. Проверьте подключение и данные аккаунта.";
                Result(ok, ok ? "Вход выполнен." : error,
                    ok || session.Error != null || session.Observer.SaveFailed ? null : session.Observer.ErrorCode,
                    ok ? null : session.Diagnostic(exitCode, session.Error == null ? null : "helper_process"));
                return ok ? 0 : 1;
            }
        } catch (EntryPointNotFoundException) {
            Result(false, "Для входа требуется Windows 10 версии 1809 или более новая Windows.");
        } catch (SafeError error) {
            Result(false, error.Message);
        } catch {
            Result(false, "Не удалось запустить безопасный помощник входа.");
        }
        return 1;
    }

    /// <summary>
    /// Requires a rooted path of at most 30000 chars with no quote or control char, so Quote can
    /// wrap it. GetFullPath then normalizes it, for example "C:\a\..\b\tool.exe" to
    /// "C:\b\tool.exe", and the result must end in .exe and exist.
    /// </summary>
    private static string ValidateExecutable(string value) {
        if (string.IsNullOrEmpty(value) || value.Length > 30000 || value.IndexOf('"') >= 0 || HasControl(value) || !Path.IsPathRooted(value)) throw new SafeError("Нужен абсолютный путь к программе входа.");
        string path = Path.GetFullPath(value);
        if (!string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) throw new SafeError("Программа входа не найдена.");
        return path;
    }

    /// <summary>
    /// Accepts at most 254 chars with no leading '-' (which would look like an option to the
    /// child), no control char, quote or space. MailAddress must parse it with an Address exactly
    /// equal to the input and '@' after the first char, so display-name forms are rejected.
    /// </summary>
    private static string ValidateEmail(string value) {
        if (string.IsNullOrEmpty(value) || value.Length > 254 || value[0] == '-' || HasControl(value) || value.IndexOf('"') >= 0 || value.IndexOf(' ') >= 0) throw new SafeError("Введите адрес Apple Account.");
        try { MailAddress address = new MailAddress(value); if (!string.Equals(address.Address, value, StringComparison.Ordinal) || value.IndexOf('@') <= 0) throw new FormatException(); }
        catch { throw new SafeError("Проверьте адрес Apple Account."); }
        return value;
    }

    /// <summary>
    /// True for any char.IsControl char, including tab, CR and LF.
    /// </summary>
    private static bool HasControl(string value) { foreach (char item in value) if (char.IsControl(item)) return true; return false; }
    /// <summary>
    /// Wraps a value in quotes, doubling backslashes only where they precede a quote or the closing
    /// quote. Example: a\"b gives "a\\\"b": the pending backslash becomes three before the quote.
    /// C:\dir\ gives "C:\dir\\".
    /// </summary>
    private static string Quote(string value) {
        StringBuilder output = new StringBuilder("\"");
        int pending = 0;
        foreach (char item in value) {
            if (item == '\\') pending++;
            else { if (item == '"') output.Append('\\', pending * 2 + 1); else output.Append('\\', pending); output.Append(item); pending = 0; }
        }
        output.Append('\\', pending * 2).Append('"');
        return output.ToString();
    }
    /// <summary>
    /// Writes each object as one JSON line and flushes at once, so the interface sees a prompt as
    /// soon as it is emitted.
    /// </summary>
    private static void Emit(object value) { lock (OutputLock) { Console.Out.WriteLine(new JavaScriptSerializer().Serialize(value)); Console.Out.Flush(); } }
    private static void Result(bool ok, string message) { Result(ok, message, null); }
    private static void Result(bool ok, string message, string errorCode) { Result(ok, message, errorCode, null); }
    /// <summary>
    /// The diagnostic is forced to null on success; a failure without one gets EmptyDiagnostic, so
    /// every failure line carries a diagnostic object.
    /// </summary>
    private static void Result(bool ok, string message, string errorCode, object diagnostic) { Emit(new { type = "result", ok = ok, message = message, errorCode = errorCode, diagnostic = ok ? null : diagnostic ?? EmptyDiagnostic() }); }
    /// <summary>
    /// Describes a failure with no session data, such as validation, startup or self-test failures,
    /// using stage initializing and reason helper_process.
    /// </summary>
    private static object EmptyDiagnostic() { return new { schema = 1, stage = "initializing", reason = "helper_process", passwordPrompted = false, codePromptCount = 0, exitCode = (int?)null, httpStatus = (int?)null }; }
}
