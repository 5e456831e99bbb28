/*
 * Runs a sign-in command-line tool inside a hidden pseudo console, relays its password and
 * verification-code prompts to the front end as one JSON object per stdout line, and writes the
 * user's answers back to the tool. Main validates the two arguments, then drives one Session
 * through Start, StartInput and Wait, and finally emits a single result message. Two threads feed
 * the session: an output reader passes console text to an Observer, which detects prompts, the
 * tool's JSON result and error lines, and an input reader parses front-end messages from stdin.
 * They share prompt state under a lock, and any thread can call Stop, which records the first
 * error and kills the child's job. A `--self-test` mode checks that the console plumbing works at
 * all.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal static class ConPtyHost {
    /// <summary>
    /// Serializes Emit, because prompts are written from the output thread while the final result
    /// is written from the main thread. Holding the lock keeps each JSON line whole.
    /// </summary>
    private static readonly object OutputLock = new object();
    /// <summary>
    /// Overall limit for a real sign-in, 300000 ms or five minutes, after which Wait stops the
    /// session.
    /// </summary>
    private const int TimeoutMilliseconds = 300000;

    /// <summary>
    /// Exceptions of this type carry a message that may be shown to the user as is; every other
    /// exception is reported with a generic message.
    /// </summary>
    private sealed class SafeError : Exception {
        public SafeError(string message) : base(message) { }
    }

    private static int Main(string[] args) {
        // UTF-8 without a byte-order mark, so the first JSON line written to stdout does not start
        // with a BOM.
        Console.OutputEncoding = new UTF8Encoding(false);
        try {
            // The self-test first runs a command that echoes the marker, which requires exit code
            // 0 and the marker to reach the Observer. It then runs `pause`, which waits for a key.
            // That Wait(1000) must time out and set Error, which proves the timeout path stops a
            // child that would otherwise hang.
            if (args.Length == 1 && args[0] == "--self-test") {
                string comspec = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
                using (Session session = new Session(true)) {
                    session.Start(comspec, "/d /c echo PRIRETEC-CONPTY-OK");
                    int status = session.Wait(10000);
                    bool ok = status == 0 && session.Observer.TestMarker;
                    if (ok) {
                        using (Session lifetime = new Session(true)) {
                            lifetime.Start(comspec, "/d /c pause");
                            lifetime.Wait(1000);
                            ok = lifetime.Error != null;
                        }
                    }
                    Result(ok, ok ? "Проверка ConPTY выполнена." : "Не удалось проверить ConPTY.");
                    return ok ? 0 : 1;
                }
            }
            // Exactly two arguments: an absolute path to the tool's executable and the account
            // address.
            if (args.Length != 2) throw new SafeError("Не указан путь к программе или адрес Apple Account.");
            string executable = ValidateExecutable(args[0]);
            string appleId = ValidateEmail(args[1]);
            using (Session session = new Session(false)) {
                // Quote keeps the address a single argument, and ValidateEmail has already
                // rejected a leading '-' so it cannot be read as an option.
                session.Start(executable, "--format json auth login -e " + Quote(appleId));
                session.StartInput();
                int status = session.Wait(TimeoutMilliseconds);
                // Classifies a final output line that had no trailing newline before the
                // diagnostic is read.
                session.Observer.FinishDiagnostic();
                string validationError = session.Error;
                // Success needs all four: no helper-side error, exit code 0, a JSON object from
                // the tool with "success": true, and no save failure. For example, a clean exit 0
                // without that JSON object still counts as a failure.
                bool success = validationError == null && status == 0 && session.Observer.Success && !session.Observer.SaveFailed;
                // The message is chosen in priority order: a helper error from Stop, then a save
                // failure, then the text matched in the tool's output, then a generic message.
                if (validationError == null) validationError = session.Observer.SaveFailed ? "Apple подтвердил вход, но программа не смогла сохранить аккаунт." : (session.Observer.ErrorMessage ?? "Не удалось выполнить вход. Проверьте подключение и данные аккаунта.");
                // An errorCode is sent only when the failure came from the tool's own output and
                // not from a save failure. When the helper stopped the session, the diagnostic
                // reason is forced to "helper_process".
                Result(success, success ? "Вход выполнен." : validationError, !success && session.Error == null && !session.Observer.SaveFailed ? session.Observer.ErrorCode : null, success ? (object)null : session.Diagnostic(status, session.Error == null ? null : "helper_process"));
                return success ? 0 : 1;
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

    private static string ValidateExecutable(string value) {
        // Rejects empty, overlong, relative, quoted or control-character paths before any file
        // check, so Quote never has to embed a quote inside the executable path.
        if (string.IsNullOrEmpty(value) || value.Length > 30000 || value.IndexOf('"') >= 0 || HasControl(value) || !Path.IsPathRooted(value)) throw new SafeError("Нужен абсолютный путь к программе входа.");
        // GetFullPath normalizes segments such as "..", so the extension and existence checks
        // apply to the path that is actually launched.
        string full = Path.GetFullPath(value);
        if (!string.Equals(Path.GetExtension(full), ".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) throw new SafeError("Программа входа не найдена.");
        return full;
    }

    private static string ValidateEmail(string value) {
        // A leading '-' is refused because the address follows `-e` on the tool's command line and
        // could otherwise look like an option.
        if (string.IsNullOrEmpty(value) || value.Length > 254 || value[0] == '-' || HasControl(value) || value.IndexOf('"') >= 0 || value.IndexOf(' ') >= 0) throw new SafeError("Введите адрес Apple Account.");
        try {
            MailAddress address = new MailAddress(value);
            if (!string.Equals(address.Address, value, StringComparison.Ordinal) || value.IndexOf('@') <= 0) throw new FormatException();
        } catch { throw new SafeError("Проверьте адрес Apple Account."); }
        return value;
    }

    private static bool HasControl(string value) {
        foreach (char c in value) if (char.IsControl(c)) return true;
        return false;
    }

    /// <summary>
    /// Builds one command-line argument in the usual Windows quoting style. Backslashes are doubled
    /// only when a quote follows them: `a\b"` becomes `"a\b\""`, and a trailing `x\` becomes
    /// `"x\\"` so the closing quote is not escaped.
    /// </summary>
    private static string Quote(string value) {
        StringBuilder result = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in value) {
            if (c == '\\') backslashes++;
            else {
                // Before a quote, n pending backslashes become 2n+1, which escapes each backslash
                // and the quote. Before any other character they stay as they are.
                if (c == '"') result.Append('\\', backslashes * 2 + 1); else result.Append('\\', backslashes);
                result.Append(c); backslashes = 0;
            }
        }
        result.Append('\\', backslashes * 2).Append('"');
        return result.ToString();
    }

    private static void Emit(object value) {
        lock (OutputLock) {
            // Each call writes exactly one JSON line and flushes at once, because the front end
            // waits for each prompt before it replies.
            Console.Out.WriteLine(new JavaScriptSerializer().Serialize(value)); Console.Out.Flush();
        }
    }
    private static void Result(bool ok, string message) { Result(ok, message, null); }
    private static void Result(bool ok, string message, string errorCode) { Result(ok, message, errorCode, null); }
    /// <summary>
    /// Diagnostics go out only on failure. Any failure without a session diagnostic, such as a bad
    /// argument or a startup exception, gets EmptyDiagnostic.
    /// </summary>
    private static void Result(bool ok, string message, string errorCode, object diagnostic) { Emit(new { type="result", ok=ok, message=message, errorCode=errorCode, diagnostic=ok ? null : (diagnostic ?? EmptyDiagnostic()) }); }
    /// <summary>
    /// Failures before a session exists report the "initializing" stage, with no prompts and no
    /// exit code.
    /// </summary>
    private static object EmptyDiagnostic() { return new { schema=1, stage="initializing", reason="helper_process", passwordPrompted=false, codePromptCount=0, cliExitCode=(int?)null, httpStatus=(int?)null }; }

    /// <summary>
    /// Turns the raw console text stream into prompts, result flags, user-facing error text and a
    /// diagnostic reason. Feed runs only on the output thread, so its buffers need no lock.
    /// </summary>
    private sealed class Observer {
        private readonly Session owner;
        private readonly bool selfTest;
        /// <summary>
        /// Rolling window of recent visible text, used for substring searches that may span several
        /// reads.
        /// </summary>
        private readonly StringBuilder window = new StringBuilder();
        /// <summary>
        /// Text of a candidate JSON object from its first '{' to its matching '}'.
        /// </summary>
        private readonly StringBuilder json = new StringBuilder();
        /// <summary>
        /// Escape-sequence parser state: 0 plain text, 1 after ESC, 2 inside a CSI sequence, 3
        /// inside an OSC string, 4 after ESC inside an OSC string.
        /// </summary>
        private int escapeState;
        private int jsonDepth;
        private bool jsonString;
        private bool jsonEscape;
        public volatile bool Success;
        public volatile bool SaveFailed;
        public volatile bool TestMarker;
        public string ErrorMessage;
        public string ErrorCode;
        private readonly StringBuilder diagnosticLine = new StringBuilder();
        private bool diagnosticLineOverflow;
        public string DiagnosticReason = "unknown";
        public int? HttpStatus;
        public Observer(Session owner, bool selfTest) { this.owner = owner; this.selfTest = selfTest; }

        public void Feed(char[] chars, int count) {
            for (int index=0;index<count;index++) {
                char value=chars[index];
                // Escape sequences are dropped so terminal control codes never reach the searches.
                // For example, ESC [ 2 J moves the state 1→2, stays at 2 on '2' because it is
                // below '@', and returns to 0 on 'J'. An OSC title ends on BEL or on ESC followed
                // by '\'.
                if (escapeState != 0) {
                    if (escapeState == 1) escapeState = value == '[' ? 2 : (value == ']' ? 3 : 0);
                    else if (escapeState == 2 && value >= '@' && value <= '~') escapeState = 0;
                    else if (escapeState == 3) { if (value == '\x07') escapeState = 0; else if (value == '\x1B') escapeState = 4; }
                    else if (escapeState == 4) escapeState = value == '\\' ? 0 : 3;
                    continue;
                }
                if (value == '\x1B') { escapeState = 1; continue; }
                // Backspace erases the last visible character, as a terminal would, so re-drawn
                // text still matches the searches.
                if (value == '\b') { if (window.Length > 0) window.Length -= 1; if (diagnosticLine.Length > 0) diagnosticLine.Length -= 1; continue; }
                // Other control characters are dropped. CR, LF and tab are kept because
                // FeedDiagnostic splits lines on CR and LF.
                if (char.IsControl(value) && value != '\r' && value != '\n' && value != '\t') continue;
                FeedDiagnostic(value);
                window.Append(value);
                // Once the window passes 8192 characters its oldest 4096 are discarded, which
                // keeps the cost of the searches bounded.
                if (window.Length > 8192) window.Remove(0, 4096);
                // A '{' outside any object starts a new candidate, so text printed before the JSON
                // object is ignored.
                if (jsonDepth == 0 && value == '{') { json.Clear(); jsonDepth = 1; jsonString = false; jsonEscape = false; json.Append(value); continue; }
                if (jsonDepth == 0) continue;
                json.Append(value);
                // Braces inside JSON strings, including escaped quotes, do not change the depth.
                // In `{"a":"}"}` only the final brace closes the object.
                if (jsonString) { if (jsonEscape) jsonEscape = false; else if (value == '\\') jsonEscape = true; else if (value == '"') jsonString = false; }
                else if (value == '"') jsonString = true; else if (value == '{') jsonDepth++; else if (value == '}') jsonDepth--;
                if (jsonDepth == 0) ParseResult();
                // A candidate longer than 8192 characters is abandoned. ParseResult has usually
                // cleared json already, so a completed object never reaches this check.
                if (json.Length > 8192) { json.Clear(); jsonDepth = 0; }
            }
            // All searches below run over the whole window after every read. Because of that, the
            // last matching rule below decides ErrorMessage.
            string current = window.ToString();
            // In self-test mode only the marker matters, so the prompt and error logic is skipped.
            if (selfTest) { if (current.IndexOf("PRIRETEC-CONPTY-OK", StringComparison.Ordinal) >= 0) TestMarker = true; return; }
            if (current.IndexOf("could not save account", StringComparison.OrdinalIgnoreCase) >= 0) SaveFailed = true;
            if (current.IndexOf("account is disabled", StringComparison.OrdinalIgnoreCase) >= 0 || current.IndexOf("account is locked", StringComparison.OrdinalIgnoreCase) >= 0) { ErrorMessage="Apple отклонил вход: аккаунт отключён или заблокирован. Проверьте его состояние через Apple."; ErrorCode=null; }
            else if (current.IndexOf("bag key not registered", StringComparison.OrdinalIgnoreCase) >= 0) { ErrorMessage="Программа входа несовместима с текущим ответом Apple. Повторный ввод пароля это не исправит."; ErrorCode=null; }
            else if (current.IndexOf("two-factor auth code required", StringComparison.OrdinalIgnoreCase) >= 0 || current.IndexOf("2FA code rejected", StringComparison.OrdinalIgnoreCase) >= 0 || current.IndexOf("Login failed after retry", StringComparison.OrdinalIgnoreCase) >= 0) {
                ErrorMessage="Apple не принял код подтверждения. Запросите новый код и повторите вход вручную.";
                ErrorCode=current.IndexOf("2FA code rejected", StringComparison.OrdinalIgnoreCase) >= 0 ? "code_rejected" : null;
            } else if (current.IndexOf("invalid password", StringComparison.OrdinalIgnoreCase) >= 0 || current.IndexOf("password was entered incorrectly", StringComparison.OrdinalIgnoreCase) >= 0) { ErrorMessage="Apple не принял данные входа. Проверьте адрес и пароль."; ErrorCode=null; }
            // The two code prompts both map to kind 2. Each prompt is reported once, because its
            // text and everything before it are removed from the window.
            string[] markers = {"Enter password:","Enter 2FA code:","Enter 2FA code to re-authenticate:"};
            while (true) {
                int best=-1, bestIndex=-1;
                // The earliest marker is handled first, so two prompts that arrive in a single
                // read are relayed in their printed order.
                for (int index=0;index<markers.Length;index++) { int at=current.IndexOf(markers[index], StringComparison.OrdinalIgnoreCase); if (at>=0 && (best<0 || at<best)) { best=at; bestIndex=index; } }
                if (best<0) break;
                window.Remove(0, best+markers[bestIndex].Length); current=window.ToString();
                owner.Prompt(bestIndex==0?1:2, bestIndex==0 ? "password" : "code");
            }
        }
        /// <summary>
        /// Any malformed object is ignored, and only a boolean true under "success" sets Success.
        /// The size and nesting limits stop an oversized or deeply nested object from reaching the
        /// dictionary.
        /// </summary>
        private void ParseResult() {
            try {
                JavaScriptSerializer serializer=new JavaScriptSerializer();
                serializer.MaxJsonLength=8192; serializer.RecursionLimit=8;
                var result=serializer.Deserialize<Dictionary<string, object>>(json.ToString());
                object value; if (result != null && result.TryGetValue("success", out value) && value is bool && (bool)value) Success=true;
            } catch { } finally { json.Clear(); }
        }
        /// <summary>
        /// Builds the current output line for ClassifyDiagnostic. A line over 2048 characters is
        /// thrown away until the next line break.
        /// </summary>
        private void FeedDiagnostic(char value) {
            if (value=='\r' || value=='\n') { FinishDiagnostic(); return; }
            if (diagnosticLineOverflow) return;
            if (diagnosticLine.Length>=2048) { diagnosticLine.Clear(); diagnosticLineOverflow=true; return; }
            diagnosticLine.Append(value);
            if (value==':') {
                string suffix=diagnosticLine.ToString();
                // Reaching a prompt clears any reason seen before it. This keeps an earlier error
                // from being blamed for a failure after the user answered.
                if (suffix.EndsWith("Enter password:", StringComparison.OrdinalIgnoreCase) || suffix.EndsWith("Enter 2FA code:", StringComparison.OrdinalIgnoreCase) || suffix.EndsWith("Enter 2FA code to re-authenticate:", StringComparison.OrdinalIgnoreCase)) { DiagnosticReason="unknown"; HttpStatus=null; diagnosticLine.Clear(); }
            }
        }
        public void FinishDiagnostic() {
            if (!diagnosticLineOverflow && diagnosticLine.Length>0) ClassifyDiagnostic(diagnosticLine.ToString().Trim());
            diagnosticLine.Clear(); diagnosticLineOverflow=false;
        }
        /// <summary>
        /// Maps one finished line to a reason code. An optional "Login error: " prefix, 13
        /// characters, is stripped and comparison is case-insensitive. For example, "Login error:
        /// bag request failed: 503" gives HttpStatus 503 and "apple_service", status 200 gives
        /// "apple_protocol", and 404 gives "apple_http".
        /// </summary>
        private void ClassifyDiagnostic(string line) {
            bool prefixed=line.StartsWith("Login error: ", StringComparison.OrdinalIgnoreCase);
            if (prefixed) line=line.Substring(13);
            string value=line.ToLowerInvariant();
            Match match=Regex.Match(value, @"\Astore amd provisioning returned http ([1-5][0-9]{2})\z");
            if (match.Success) { HttpStatus=int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture); DiagnosticReason="apple_device_registration"; return; }
            match=Regex.Match(value, @"\Abag request failed: ([1-5][0-9]{2})\z");
            if (!match.Success) match=Regex.Match(value, @"\Asomething went wrong \(status=([1-5][0-9]{2})\)\z");
            if (match.Success) { HttpStatus=int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture); DiagnosticReason=HttpStatus>=500 ? "apple_service" : (HttpStatus==200 ? "apple_protocol" : "apple_http"); return; }
            // Only the four listed WinHTTP error numbers are classified. Any other number falls
            // through to the plain-text checks below.
            Match winHttp=Regex.Match(value, @"\Awinhttp(?:sendrequest failed|receiveresponse failed): (12007|12029|12002|12175)\z");
            if (winHttp.Success) { string code=winHttp.Groups[1].Value; DiagnosticReason=code=="12007" ? "network_dns" : (code=="12029" ? "network_connection" : (code=="12002" ? "network_timeout" : "network_tls")); HttpStatus=null; return; }
            if (value=="http request failed: could not resolve hostname" || value=="http request failed: couldn't resolve host name" || value=="http request failed: couldn't resolve proxy name") DiagnosticReason="network_dns";
            else if (value=="http request failed: could not connect to server" || value=="http request failed: couldn't connect to server") DiagnosticReason="network_connection";
            else if (value=="http request failed: timeout was reached") DiagnosticReason="network_timeout";
            else if (value=="http request failed: ssl peer certificate or ssh remote key was not ok" || value=="http request failed: ssl connect error" || value=="http request failed: problem with the ssl ca cert (path? access rights?)") DiagnosticReason="network_tls";
            else if (value.StartsWith("http request failed: ", StringComparison.Ordinal)) DiagnosticReason="unknown";
            else if (value=="account is disabled" || value=="account is locked" || value=="your account is disabled.") DiagnosticReason="account_locked";
            else if (value=="invalid password" || value=="password was entered incorrectly" || value=="your apple id or password was entered incorrectly.") DiagnosticReason="credentials_rejected";
            else if (value=="re-login failed: 2fa code rejected" || value=="2fa code rejected" || Regex.IsMatch(value, @"\A2fa code rejected [0-9]{6}\z") || value=="login failed after retry." || value=="login failed after retry" || value=="error: two-factor auth code required. retry with --auth-code code") DiagnosticReason="verification_rejected";
            else if (value=="bag key not registered" || value=="bag has no usable sap signing configuration; refusing to send an unsigned login request" || value=="apple did not advertise a supported native store authentication endpoint") DiagnosticReason="apple_bag";
            else if (value=="failed to initialize sap signer" || value.StartsWith("failed to initialize sap signer: ", StringComparison.Ordinal)) DiagnosticReason="sap_initialization";
            else if (value.StartsWith("failed to sign login request: ", StringComparison.Ordinal)) DiagnosticReason="sap_signing";
            else if (value=="redirect with no location header" || value=="native store authentication redirect has no location" || value=="unexpected native store authentication redirect") DiagnosticReason="apple_redirect";
            else if (value=="could not download a verified store adi library from apple") DiagnosticReason="apple_library";
            else if (value.StartsWith("store adi ", StringComparison.Ordinal) || value=="apple returned an empty store amd challenge" || value=="incomplete store amd provisioning response" || value=="invalid store amd provisioning challenge" || value=="could not lock the store amd state" || value=="could not write store amd state" || value=="could not replace store amd state") DiagnosticReason="apple_device_registration";
            else if (value=="warning: could not save account" || value.StartsWith("warning: could not save account: ", StringComparison.Ordinal) || value=="error: failed to write account file." || value.StartsWith("error: failed to encrypt account file: ", StringComparison.Ordinal)) { SaveFailed=true; DiagnosticReason="session_storage"; }
            else if (prefixed) DiagnosticReason="unknown"; else return;
            // Every reason except the HTTP-status ones clears HttpStatus, so the status shown
            // always belongs to the current reason.
            HttpStatus=null;
        }
        /// <summary>
        /// Called from Dispose to drop buffered console text, which may include entered characters
        /// echoed by the console.
        /// </summary>
        public void Clear() { window.Clear(); json.Clear(); diagnosticLine.Clear(); }
    }

    /// <summary>
    /// kernel32 declarations for pipes, the pseudo console, process creation, job objects and
    /// blocking I/O. Struct field order must match the native layouts.
    /// </summary>
    private static class Native {
        [DllImport("kernel32.dll", SetLastError=true)] public static extern bool CreatePipe(out IntPtr read, out IntPtr write, IntPtr attributes, uint size);
        [StructLayout(LayoutKind.Sequential)] public struct Coord { public short X; public short Y; public Coord(short x,short y){X=x;Y=y;} }
        [DllImport("kernel32.dll")] public static extern int CreatePseudoConsole(Coord size, IntPtr input, IntPtr output, uint flags, out IntPtr console);
        [DllImport("kernel32.dll")] public static extern void ClosePseudoConsole(IntPtr console);
        [DllImport("kernel32.dll", SetLastError=true)] public static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, uint flags, ref IntPtr size);
        [DllImport("kernel32.dll", SetLastError=true)] public static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returnedSize);
        [DllImport("kernel32.dll")] public static extern void DeleteProcThreadAttributeList(IntPtr list);
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] public struct StartupInfo { public uint cb; public string Reserved,Desktop,Title; public uint X,Y,XSize,YSize,XCountChars,YCountChars,FillAttribute,Flags; public short ShowWindow,Reserved2Size; public IntPtr Reserved2,StdInput,StdOutput,StdError; }
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] public struct StartupInfoEx { public StartupInfo StartupInfo; public IntPtr AttributeList; }
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] public static extern bool CreateProcess(string application, StringBuilder command, IntPtr processAttributes, IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment, string directory, ref StartupInfoEx startup, out ProcessInfo process);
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
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] public static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll", SetLastError=true)] public static extern bool SetInformationJobObject(IntPtr job, int kind, ref JobLimits limits, uint length);
        [DllImport("kernel32.dll", SetLastError=true)] public static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll", SetLastError=true)] public static extern bool TerminateJobObject(IntPtr job, uint code);
        [StructLayout(LayoutKind.Sequential)] public struct BasicLimits { public long ProcessTime,JobTime; public uint LimitFlags; public UIntPtr MinWorkingSet,MaxWorkingSet; public uint ActiveProcessLimit; public UIntPtr Affinity; public uint PriorityClass,SchedulingClass; }
        [StructLayout(LayoutKind.Sequential)] public struct IoCounters { public ulong ReadOperations,WriteOperations,OtherOperations,ReadBytes,WriteBytes,OtherBytes; }
        [StructLayout(LayoutKind.Sequential)] public struct JobLimits { public BasicLimits Basic; public IoCounters Io; public UIntPtr ProcessMemoryLimit,JobMemoryLimit,PeakProcessMemory,PeakJobMemory; }
        [StructLayout(LayoutKind.Sequential)] public struct ProcessInfo { public IntPtr Process,Thread; public uint ProcessId,ThreadId; }
    }

    /// <summary>
    /// Owns every native handle for one child run. The main thread calls Start, optionally
    /// StartInput, then Wait and Dispose, while the output and input threads call Prompt and Stop
    /// concurrently.
    /// </summary>
    private sealed class Session : IDisposable {
        private IntPtr inputRead, inputWrite, outputRead, outputWrite, console, process, job;
        private Thread outputThread;
        private readonly object stateLock = new object();
        public readonly Observer Observer;
        /// <summary>
        /// expected is the kind of answer now awaited, 0 none, 1 password, 2 code. promptId
        /// identifies the latest prompt so that answers to older prompts can be refused.
        /// </summary>
        private int expected, promptId; private bool passwordPrompted; private int codePromptCount; private volatile bool stopped, inputFailed, outputFinished; private volatile uint outputThreadId;
        private string diagnosticStage="initializing";
        private volatile string error;
        public string Error { get { return error; } }

        public Session(bool selfTest) { Observer=new Observer(this, selfTest); }

        public void Start(string executable, string arguments) {
            // Two anonymous pipes: the console reads the child's input from inputRead and writes
            // its output to outputWrite, while the host keeps inputWrite and outputRead.
            if (!Native.CreatePipe(out inputRead, out inputWrite, IntPtr.Zero, 0) || !Native.CreatePipe(out outputRead, out outputWrite, IntPtr.Zero, 0)) throw new SafeError("Не удалось создать канал безопасного входа.");
            int ptyResult=Native.CreatePseudoConsole(new Native.Coord(512,40), inputRead, outputWrite, 0, out console);
            if (ptyResult != 0) throw new SafeError("Не удалось создать скрытую консоль входа.");
            // The reader is already running before the child is created, so console output is
            // drained from the very start.
            outputThread=new Thread(ReadOutput); outputThread.IsBackground=true; outputThread.Start();
            IntPtr attributes=IntPtr.Zero, thread=IntPtr.Zero;
            bool initialized=false;
            try {
                // The first call only reports the size the attribute list needs, so its result is
                // ignored.
                IntPtr listSize=IntPtr.Zero; Native.InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref listSize);
                attributes=Marshal.AllocHGlobal(listSize);
                if (!Native.InitializeProcThreadAttributeList(attributes, 1, 0, ref listSize)) throw new SafeError("Не удалось подготовить скрытый процесс входа.");
                initialized=true;
                if (!Native.UpdateProcThreadAttribute(attributes, 0, (IntPtr)0x00020016, console, (IntPtr)IntPtr.Size, IntPtr.Zero, IntPtr.Zero)) throw new SafeError("Не удалось подключить скрытую консоль.");
                // Closing this job kills every process in it, which is how Stop and Dispose end
                // the tool.
                job=Native.CreateJobObject(IntPtr.Zero, null);
                Native.JobLimits jobLimits=new Native.JobLimits(); jobLimits.Basic.LimitFlags=0x00002000;
                if (job==IntPtr.Zero || !Native.SetInformationJobObject(job, 9, ref jobLimits, (uint)Marshal.SizeOf(typeof(Native.JobLimits)))) throw new SafeError("Не удалось настроить безопасное завершение входа.");
                Native.StartupInfoEx startup=new Native.StartupInfoEx(); startup.StartupInfo.cb=(uint)Marshal.SizeOf(typeof(Native.StartupInfoEx)); startup.StartupInfo.Flags=0x00000100; startup.AttributeList=attributes;
                Native.ProcessInfo info;
                if (!Native.CreateProcess(executable, new StringBuilder(Quote(executable)+" "+arguments), IntPtr.Zero, IntPtr.Zero, false, 0x00000004 | 0x00080000, IntPtr.Zero, Path.GetDirectoryName(executable), ref startup, out info)) throw new SafeError("Не удалось запустить программу входа.");
                process=info.Process; thread=info.Thread;
                // The child is created suspended and resumed only after it joins the job. It
                // therefore never runs outside the job, and it is killed if it cannot be assigned.
                if (!Native.AssignProcessToJobObject(job, process)) { Native.TerminateProcess(process, 1); throw new SafeError("Не удалось защитить дочерний процесс входа."); }
                if (Native.ResumeThread(thread)==uint.MaxValue) throw new SafeError("Не удалось запустить скрытый процесс входа.");
            } finally {
                Close(ref thread);
                if (initialized) Native.DeleteProcThreadAttributeList(attributes);
                if (attributes != IntPtr.Zero) Marshal.FreeHGlobal(attributes);
                // The pseudo console keeps its own ends of both pipes. Closing the host's copies
                // lets reads on outputRead end once the console is closed.
                Close(ref inputRead); Close(ref outputWrite);
            }
        }

        /// <summary>
        /// Runs on the output thread. The prompt message is emitted under the same lock, so the
        /// promptIds it carries always increase. The code prompt count stops at 100.
        /// </summary>
        public void Prompt(int kind, string name) { lock (stateLock) { if (stopped) return; expected=kind; promptId++; diagnosticStage=name; if (kind==1) passwordPrompted=true; else codePromptCount=Math.Min(100,codePromptCount+1); ConPtyHost.Emit(new {type="prompt",kind=name,promptId=promptId}); } }
        public void StartInput() { Thread thread=new Thread(ReadInput); thread.IsBackground=true; thread.Start(); }
        /// <summary>
        /// Reads stdin byte by byte until '\n', parses each line as a JSON message, and writes a
        /// checked answer to the console. Any bad message stops the whole session and does not wait
        /// for a correction.
        /// </summary>
        private void ReadInput() {
            try {
                using (Stream input=Console.OpenStandardInput()) {
                    byte[] buffer=new byte[8192];
                    try {
                        int length=0;
                        while (!stopped) {
                            int next=input.ReadByte();
                            // End of stdin means the front end closed the channel, so the sign-in
                            // is cancelled.
                            if (next < 0) { Stop("Вход отменён: интерфейс закрыл канал."); return; }
                            if (next == '\n') {
                                // The strict decoder throws on invalid UTF-8, and that exception
                                // ends in the generic catch below. The raw bytes are wiped
                                // straight after decoding.
                                string json=new UTF8Encoding(false, true).GetString(buffer,0,length); Array.Clear(buffer,0,length); length=0;
                                JavaScriptSerializer serializer=new JavaScriptSerializer(); serializer.MaxJsonLength=8192; serializer.RecursionLimit=4;
                                var message=serializer.Deserialize<Dictionary<string, object>>(json); json=null;
                                object rawType; if (message==null || !message.TryGetValue("type", out rawType) || !(rawType is string)) throw new SafeError("Некорректное сообщение интерфейса.");
                                string type=(string)rawType; if (type=="cancel") { message.Clear(); Stop("Вход отменён."); break; }
                                if (type != "input") throw new SafeError("Некорректное сообщение интерфейса.");
                                object rawValue, rawPrompt; bool hasPrompt=message.TryGetValue("promptId", out rawPrompt);
                                if (!message.TryGetValue("value", out rawValue) || !(rawValue is string)) throw new SafeError("Некорректное сообщение интерфейса.");
                                string value=(string)rawValue; message.Clear(); rawValue=null;
                                // The answer is bound to the current prompt under the lock, and
                                // expected is reset to 0. A second answer sent before the next
                                // prompt is therefore refused and stops the session.
                                int kind; int boundPrompt; lock (stateLock) {
                                    kind=expected; if (kind==0 || stopped) throw new SafeError("Программа ещё не запросила данные входа.");
                                    // A promptId is optional, but if one is sent it must be a
                                    // positive integer equal to the latest prompt. An answer meant
                                    // for an older prompt is refused.
                                    if (hasPrompt && (!(rawPrompt is int) || (int)rawPrompt<=0 || (int)rawPrompt!=promptId)) throw new SafeError("Этот запрос входа уже устарел. Повторите вход вручную.");
                                    boundPrompt=promptId;
                                    expected=0;
                                }
                                if (value.Length==0 || value.Length>1024 || ConPtyHost.HasControl(value)) throw new SafeError("Недопустимая длина или символы в данных входа.");
                                // A verification code must be exactly six ASCII digits.
                                if (kind==2) { if (value.Length!=6) throw new SafeError("Код подтверждения должен содержать шесть цифр."); foreach (char codeCharacter in value) if (codeCharacter<'0' || codeCharacter>'9') throw new SafeError("Код подтверждения должен содержать шесть цифр."); }
                                // The trailing CR acts as Enter in the console, which submits the
                                // line to the tool.
                                byte[] bytes=Encoding.UTF8.GetBytes(value+"\r");
                                value=null;
                                try {
                                    uint written;
                                    if (!Native.WriteFile(inputWrite, bytes, (uint)bytes.Length, out written, IntPtr.Zero) || written != bytes.Length) throw new SafeError("Не удалось передать данные программе входа.");
                                    // The stage moves to "finalizing" only if no new prompt
                                    // arrived while writing. Otherwise the newer prompt's stage is
                                    // kept.
                                    lock (stateLock) if (expected==0 && boundPrompt==promptId) diagnosticStage="finalizing";
                                } finally { Array.Clear(bytes,0,bytes.Length); }
                            } else {
                                // A line longer than 8192 bytes is refused instead of growing the
                                // buffer.
                                if (length==buffer.Length) throw new SafeError("Сообщение интерфейса слишком длинное.");
                                buffer[length++]=(byte)next;
                            }
                        }
                    } finally { Array.Clear(buffer, 0, buffer.Length); }
                }
            } catch (SafeError error) { Stop(error.Message); } catch { if (!stopped) Stop("Не удалось прочитать данные интерфейса."); }
        }

        /// <summary>
        /// Reads console output until the pipe breaks or ends. The stateful decoder keeps a
        /// multibyte UTF-8 character that is split across two reads.
        /// </summary>
        private void ReadOutput() {
            // The native thread id lets JoinOutput cancel a ReadFile that is blocked on this
            // thread.
            outputThreadId=Native.GetCurrentThreadId();
            byte[] bytes=new byte[4096];
            char[] chars=new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
            Decoder decoder=Encoding.UTF8.GetDecoder();
            try {
                uint read;
                while (Native.ReadFile(outputRead, bytes, (uint)bytes.Length, out read, IntPtr.Zero) && read != 0) {
                    int characters=decoder.GetChars(bytes, 0, (int)read, chars, 0);
                    // An exception inside Feed disables further feeding and sets inputFailed,
                    // which makes Wait stop the session.
                    if (!inputFailed) { try { Observer.Feed(chars, characters); } catch { inputFailed=true; } }
                    Array.Clear(bytes, 0, (int)read); Array.Clear(chars, 0, characters);
                }
            } catch {
                inputFailed=true;
            } finally { Array.Clear(bytes, 0, bytes.Length); Array.Clear(chars, 0, chars.Length); outputFinished=true; }
        }
        /// <summary>
        /// Only the first error message is kept, so a later failure caused by the kill does not
        /// replace the reason the user sees.
        /// </summary>
        private void Stop(string message) { lock (stateLock) { if (error==null) error=message; stopped=true; } if (job != IntPtr.Zero) Native.TerminateJobObject(job, 1); }

        /// <summary>
        /// Polls the child in 100 ms slices, leaving early on Stop, on a reader failure or on
        /// timeout. The pipes, the console and the reader thread are closed before the exit code is
        /// returned.
        /// </summary>
        public int Wait(int timeout) {
            Stopwatch clock=Stopwatch.StartNew();
            while (Native.WaitForSingleObject(process, 100) == 0x102) {
                if (stopped) break;
                if (inputFailed) { Stop("Не удалось прочитать ответ программы входа."); break; }
                if (clock.ElapsedMilliseconds>timeout) { Stop("Время ожидания входа истекло. Повторите вход вручную."); break; }
            }
            // Kills the child after a stop or timeout, then gives it up to 2 s to exit before its
            // code is read. A failed read of the exit code counts as 1.
            if (stopped) Native.TerminateJobObject(job, 1);
            Native.WaitForSingleObject(process, 2000);
            uint status; if (!Native.GetExitCodeProcess(process, out status)) status=1;
            stopped=true;
            Close(ref inputWrite); CloseConsole(); JoinOutput();
            return (int)status;
        }
        /// <summary>
        /// Snapshots the prompt counters under the lock. When a reason override is given, the
        /// save-failure mapping and the HTTP status are left out.
        /// </summary>
        public object Diagnostic(int? exitCode, string reasonOverride) {
            bool saveFailed; lock (stateLock) {
                saveFailed=reasonOverride==null && Observer.SaveFailed;
                return new {schema=1,stage=saveFailed ? "storage" : diagnosticStage,reason=reasonOverride ?? (saveFailed?"session_storage":Observer.DiagnosticReason),passwordPrompted=passwordPrompted,codePromptCount=codePromptCount,cliExitCode=exitCode,httpStatus=reasonOverride==null ? Observer.HttpStatus : (int?)null};
            }
        }
        /// <summary>
        /// The read end is closed here only once the reader has finished. Otherwise it stays open
        /// until JoinOutput has dealt with the thread.
        /// </summary>
        private void CloseConsole() { if (console==IntPtr.Zero) return; IntPtr hpc=console; console=IntPtr.Zero; if (outputFinished) Close(ref outputRead); Native.ClosePseudoConsole(hpc); }
        /// <summary>
        /// Works after a partial Start or a completed Wait. It kills the job first so no child
        /// outlives the helper, closes each handle once, and wipes the Observer's buffers.
        /// </summary>
        public void Dispose() {
            stopped=true;
            if (job != IntPtr.Zero) Native.TerminateJobObject(job, 1);
            Close(ref inputWrite); Close(ref inputRead); Close(ref outputWrite); CloseConsole(); JoinOutput(); Close(ref outputRead); Close(ref process); Close(ref job); Observer.Clear();
        }
        /// <summary>
        /// Waits 2 s for the reader. If it is still blocked in ReadFile, its synchronous I/O is
        /// cancelled and it gets 1 s more.
        /// </summary>
        private void JoinOutput() {
            if (outputThread == null || outputThread.Join(2000)) return;
            IntPtr thread=Native.OpenThread(0x0001, false, outputThreadId);
            if (thread != IntPtr.Zero) { try { Native.CancelSynchronousIo(thread); } finally { Native.CloseHandle(thread); } }
            outputThread.Join(1000);
        }
        /// <summary>
        /// The field is zeroed before closing, so a second call for the same handle does nothing.
        /// The values zero and -1 are never passed to CloseHandle.
        /// </summary>
        private static void Close(ref IntPtr handle) { IntPtr value=handle; handle=IntPtr.Zero; if (value != IntPtr.Zero && value != new IntPtr(-1)) Native.CloseHandle(value); }
    }
}
