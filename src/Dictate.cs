/*
 * Runs a command-line dictation process that streams Windows continuous speech recognition output
 * as newline-delimited JSON on stdout. Main reads the arguments and either lists the supported
 * languages or passes the resolved language to Run. Run builds a recognizer with a dictation
 * constraint, compiles it and starts the session, then blocks until stdin asks to stop or the
 * session completes. The hypothesis and result handlers share the committed text under one lock
 * and emit the whole transcript so far. Run's exits and caught exceptions finish with an "end"
 * event, preceded by an "error" event whose code comes from CodeOf.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Media.SpeechRecognition;

/// Native dictation through the Windows continuous speech recognition session,
/// using a dictation topic constraint.
///
/// Protocol on stdout: {"event":"ready"|"text"|"languages"|"error"|"end"}.
/// Type "stop" on stdin, or close stdin, to end the session.
internal static class Dictate
{
    /// <summary>
    /// Compared as unsigned values against the exception HResult in CodeOf, which maps them to the
    /// "privacy" and "denied" codes.
    /// </summary>
    const uint PrivacyNotAccepted = 0x80045509;
    const uint AccessDenied = 0x80070005;

    /// <summary>
    /// Assigned at the start of Main, before anything can call Emit.
    /// </summary>
    static TextWriter Out;
    static readonly object OutLock = new object();

    static void Emit(string json)
    {
        // Recognizer events can fire on other threads, so the lock keeps JSON lines from
        // interleaving. Flushing after each line lets a reader act on every event as soon as it is
        // written.
        lock (OutLock) { Out.Write(json + "\n"); Out.Flush(); }
    }

    static string Q(string s)
    {
        var b = new StringBuilder("\"");
        foreach (var c in s ?? "")
        {
            switch (c)
            {
                case '"':  b.Append("\\\""); break;
                case '\\': b.Append("\\\\"); break;
                case '\n': b.Append("\\n");  break;
                case '\r': b.Append("\\r");  break;
                case '\t': b.Append("\\t");  break;
                default:
                    if (c < 0x20) b.Append("\\u" + ((int)c).ToString("x4"));
                    else b.Append(c);
                    break;
            }
        }
        return b.Append('"').ToString();
    }

    /// <summary>
    /// Returns 1 so that callers can return its result directly as the process exit code.
    /// </summary>
    static int Fail(string code, string message)
    {
        Emit("{\"event\":\"error\",\"code\":" + Q(code) + ",\"message\":" + Q(message) + "}");
        Emit("{\"event\":\"end\"}");
        return 1;
    }

    [MTAThread]
    static int Main(string[] args)
    {
        // UTF8Encoding(false) writes no byte order mark, so the first output line starts with "{".
        Out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
        Console.InputEncoding = new UTF8Encoding(false);

        var lang = "en-US";
        // The loop stops one short of the end so that args[i + 1] always exists. A trailing
        // "--lang" with no value is ignored, and when "--lang" appears more than once the last
        // pair wins.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "--lang")
                lang = args[i + 1];

        // "--list" wins over dictation wherever it appears among the arguments.
        if (Array.IndexOf(args, "--list") >= 0)
            return List();

        try
        {
            return Run(lang);
        }
        catch (Exception e)
        {
            return Fail(CodeOf(e), e.Message);
        }
    }

    /// Engine names use region suffixes — "Chinese (Mainland China)" is zh-hans-cn
    /// — so the runtime's own tags ("zh-CN") are reconciled by script and region.
    static Language Resolve(string tag)
    {
        // Lowercases the tag and rewrites the Chinese region tags into script-and-region form. Any
        // other tag passes through lowercased only.
        Func<string, string> key = x =>
        {
            x = (x ?? "").ToLowerInvariant();
            if (x == "zh-cn" || x == "zh-sg" || x == "zh") return "zh-hans-cn";
            if (x == "zh-tw") return "zh-hant-tw";
            if (x == "zh-hk" || x == "zh-mo") return "zh-hant-hk";
            return x;
        };

        var wanted = key(tag);
        var supported = SpeechRecognizer.SupportedTopicLanguages;

        foreach (var l in supported)
            if (key(l.LanguageTag) == wanted)
                return l;

        // Same script, different region. A Chinese tag too short to name a script keeps all of it.
        string script = wanted.StartsWith("zh-") ? wanted.Substring(0, Math.Min(7, wanted.Length)) : wanted.Split('-')[0];
        // For example, "en-au" with no exact match gives the prefix "en" and returns the first
        // supported tag starting with "en". "zh-tw" becomes "zh-hant-tw", so the prefix is
        // "zh-hant".
        foreach (var l in supported)
            if (key(l.LanguageTag).StartsWith(script))
                return l;

        // A null result makes Run fail with the "language" code.
        return null;
    }

    static int List()
    {
        var b = new StringBuilder();
        foreach (var l in SpeechRecognizer.SupportedTopicLanguages)
            b.Append(b.Length > 0 ? "," : "").Append("{\"tag\":" + Q(l.LanguageTag) + "}");
        Emit("{\"event\":\"languages\",\"languages\":[" + b + "],\"system\":" + Q(SpeechRecognizer.SystemSpeechLanguage.LanguageTag) + "}");
        Emit("{\"event\":\"end\"}");
        return 0;
    }

    static int Run(string lang)
    {
        var language = Resolve(lang);
        if (language == null)
            return Fail("language", lang);

        SpeechRecognizer recognizer;
        try { recognizer = new SpeechRecognizer(language); }
        catch (Exception e)
        {
            var code = CodeOf(e);
            // An unsupported language tag is not a machine fault.
            return Fail(code == "failed" ? "unavailable" : code, lang + ": " + e.Message);
        }

        // A dictation constraint makes the session report recognized text
        // rather than app commands.
        recognizer.Constraints.Add(
            new SpeechRecognitionTopicConstraint(SpeechRecognitionScenario.Dictation, "dictation"));

        SpeechRecognitionCompilationResult compiled;
        // Wait blocks until compilation ends and rethrows its error. The constraints must compile
        // before the session can start.
        try { compiled = Wait(recognizer.CompileConstraintsAsync()); }
        catch (Exception e) { return Fail(CodeOf(e), e.Message); }
        if (compiled.Status != SpeechRecognitionResultStatus.Success)
            return Fail("unavailable", compiled.Status.ToString());

        var session = recognizer.ContinuousRecognitionSession;
        // The long timeout stops the session from ending itself during ordinary pauses in speech.
        session.AutoStopSilenceTimeout = TimeSpan.FromMinutes(30);

        // The gate guards finalText and last, which both event handlers read and write.
        var gate = new object();
        string finalText = "";
        string last = "";

        Action<string, bool> text = (t, isFinal) =>
        {
            lock (gate)
            {
                // Repeated hypothesis text is dropped, but final results are always emitted, even
                // when unchanged.
                if (t == last && !isFinal) return;
                last = t;
            }
            Emit("{\"event\":\"text\",\"text\":" + Q(t) + ",\"final\":" + (isFinal ? "true" : "false") + "}");
        };

        // Each hypothesis event carries the committed text plus the live guess, not a delta. For
        // example, committed "hello" and hypothesis "world" emit "hello world" with final set to
        // false.
        recognizer.HypothesisGenerated += (s, e) =>
        {
            string committed;
            lock (gate) { committed = finalText; }
            text(Join(committed, e.Hypothesis.Text), false);
        };

        session.ResultGenerated += (s, e) =>
        {
            var r = e.Result;
            // Failed or rejected results leave finalText untouched and emit nothing.
            if (r.Status != SpeechRecognitionResultStatus.Success || r.Confidence == SpeechRecognitionConfidence.Rejected)
                return;

            string full;
            lock (gate) { finalText = Join(finalText, r.Text); full = finalText; }
            text(full, true);
        };

        var completedStatus = SpeechRecognitionResultStatus.Success;
        var completed = new ManualResetEvent(false);
        // The status is stored before Set, so the main thread reads it only after WaitAny has seen
        // the signal.
        session.Completed += (s, e) => { completedStatus = e.Status; completed.Set(); };

        try { Wait(session.StartAsync()); }
        catch (Exception e) { return Fail(CodeOf(e), e.Message); }

        Emit("{\"event\":\"ready\",\"engine\":" + Q("Windows.Media.SpeechRecognition " + recognizer.CurrentLanguage.LanguageTag) + "}");

        var stop = new ManualResetEvent(false);
        // IsBackground keeps a blocked ReadLine from holding the process open. End of input or a
        // read error also sets stop.
        var reader = new Thread(() =>
        {
            try
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                    if (line.Trim() == "stop") break;
            }
            catch { }
            stop.Set();
        }) { IsBackground = true };
        reader.Start();

        // Index 0 means stop was signalled first. Each stop step waits at most 3 seconds, failures
        // are ignored, and "end" is still emitted.
        if (WaitHandle.WaitAny(new WaitHandle[] { stop, completed }) == 0)
        {
            try { Wait(session.StopAsync(), 3000); } catch { }
            completed.WaitOne(3000);
        }
        else
        {
            // Success, user cancel and timeout count as normal endings, and a missing microphone
            // maps to "denied".
            switch (completedStatus)
            {
                case SpeechRecognitionResultStatus.Success:
                case SpeechRecognitionResultStatus.UserCanceled:
                case SpeechRecognitionResultStatus.TimeoutExceeded:
                    break;
                case SpeechRecognitionResultStatus.MicrophoneUnavailable:
                    return Fail("denied", completedStatus.ToString());
                default:
                    return Fail("failed", completedStatus.ToString());
            }
        }

        Emit("{\"event\":\"end\"}");
        return 0;
    }

    /// The live hypothesis is shown after the text already committed, so the
    /// two have to be joined rather than shown raw.
    static string Join(string a, string b)
    {
        b = (b ?? "").Trim();
        if (b.Length == 0) return a ?? "";
        if (String.IsNullOrWhiteSpace(a)) return b;
        // A space is added only when neither boundary character is CJK and a does not already end
        // in whitespace. For example, "你好" + "世界" gives "你好世界", while "hello" + "world" gives
        // "hello world".
        bool spaced = !(Cjk(a[a.Length - 1]) || Cjk(b[0])) && !Char.IsWhiteSpace(a[a.Length - 1]);
        return a + (spaced ? " " : "") + b;
    }

    static bool Cjk(char c)
    {
        // The ranges cover CJK symbols, kana and unified ideographs, then Hangul syllables, then
        // halfwidth and fullwidth forms.
        return (c >= 0x3000 && c <= 0x9FFF)
            || (c >= 0xAC00 && c <= 0xD7AF)
            || (c >= 0xFF00 && c <= 0xFFEF);
    }

    static string CodeOf(Exception e)
    {
        uint hr = (uint)e.HResult;
        if (hr == PrivacyNotAccepted) return "privacy";
        // An UnauthorizedAccessException counts as "denied" whatever its HResult.
        if (hr == AccessDenied || e is UnauthorizedAccessException) return "denied";
        return "failed";
    }

    static T Wait<T>(IAsyncOperation<T> op)
    {
        var done = new ManualResetEvent(false);
        // The completion handler only signals the event, and WaitOne then blocks the caller
        // without any timeout.
        op.Completed = new AsyncOperationCompletedHandler<T>((o, s) => done.Set());
        done.WaitOne();
        if (op.Status == AsyncStatus.Error) throw op.ErrorCode;
        return op.GetResults();
    }

    static void Wait(IAsyncAction op, int ms = Timeout.Infinite)
    {
        var done = new ManualResetEvent(false);
        op.Completed = new AsyncActionCompletedHandler((o, s) => done.Set());
        // On timeout the method returns silently without checking the status, which lets the stop
        // path move on past a StopAsync that hangs.
        if (!done.WaitOne(ms)) return;
        if (op.Status == AsyncStatus.Error) throw op.ErrorCode;
    }
}
