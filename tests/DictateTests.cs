/*
 * Runs Dictate.exe as a child process under mono and checks its JSON output line by line. Start
 * passes settings through environment variables, Read gathers stdout lines up to a marker or the
 * end, Exit waits for the exit code, and Microphone writes the spoken input to a temp file named
 * by SPEECH_MICROPHONE. A test reads up to a marker, then writes "stop" or closes stdin, then
 * reads the rest. ReadLine blocks, so a test that reads to the end before ending input only
 * finishes once the 30-second kill fires.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

/// Each test starts Dictate.exe under mono as a host does: settings in its environment, lines on
/// its stdin, JSON lines and the exit code read back.
public class DictateTests
{
    /// <summary>
    /// Only a prefix: tests append the engine's tag and a closing quote and brace, as in Ready +
    /// "en-US\"}". Passing it as the Read marker stops at whatever ready line appears.
    /// </summary>
    const string Ready = "{\"event\":\"ready\",\"engine\":\"Windows.Media.SpeechRecognition ";
    const string End = "{\"event\":\"end\"}";

    static Process Start(string args, params string[] settings)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dictate.exe");
        // The exe path is quoted so a base directory with spaces stays one argument, while args go
        // in unquoted, so "--lang zh-CN" arrives as two. Output is read as UTF-8 without a BOM so
        // CJK text compares exactly.
        var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = new UTF8Encoding(false)
        };
        // Each setting splits at its first '=', so a value may itself hold '='; a setting with no
        // '=' makes Substring throw ArgumentOutOfRangeException.
        foreach (var s in settings)
            info.EnvironmentVariables[s.Substring(0, s.IndexOf('='))] = s.Substring(s.IndexOf('=') + 1);
        var p = Process.Start(info);
        // A run that hangs is killed, so its test fails instead of waiting forever.
        Task.Delay(30000).ContinueWith(t => { try { p.Kill(); } catch { } });
        return p;
    }

    // Reads JSON lines until one contains `until`, or else to the end of the output.
    static List<string> Read(Process p, string until)
    {
        var lines = new List<string>();
        string line;
        while ((line = p.StandardOutput.ReadLine()) != null)
        {
            lines.Add(line);
            // The matching line is kept as the last element; lines after it stay in the stream for
            // the next Read. A null marker reads to end of output.
            if (until != null && line.Contains(until)) break;
        }
        return lines;
    }

    static int Exit(Process p)
    {
        p.WaitForExit();
        return p.ExitCode;
    }

    // A file that stands for what the microphone hears, an utterance a line.
    static string Microphone(params string[] utterances)
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, utterances);
        return path;
    }

    [Fact]
    public void ListsTheInstalledLanguages()
    {
        // The languages come back in the order given, and the system language is reported as
        // en-US.
        var p = Start("--list", "SPEECH_LANGUAGES=en-US,zh-Hans-CN,de-DE");
        Assert.Equal(new[]
        {
            "{\"event\":\"languages\",\"languages\":[{\"tag\":\"en-US\"},{\"tag\":\"zh-Hans-CN\"},{\"tag\":\"de-DE\"}],\"system\":\"en-US\"}",
            End
        }, Read(p, null));
        Assert.Equal(0, Exit(p));
    }

    [Fact]
    public void DictatesTheRunningTextUntilStop()
    {
        var p = Start("", "SPEECH_MICROPHONE=" + Microphone("hello world", "~~~", "how are you"));
        // "~~~" splits the heard text into two utterances: the expected lines show each word as a
        // non-final partial, a final line at the split and at the end, and the text accumulating
        // across both.
        var lines = Read(p, "\"hello world how are you\",\"final\":true");
        // Sent only after the last final line is read, so no text is lost; the remaining output
        // should be just End.
        p.StandardInput.WriteLine("stop");
        p.StandardInput.Flush();
        lines.AddRange(Read(p, null));
        Assert.Equal(new[]
        {
            Ready + "en-US\"}",
            "{\"event\":\"text\",\"text\":\"hello\",\"final\":false}",
            "{\"event\":\"text\",\"text\":\"hello world\",\"final\":false}",
            "{\"event\":\"text\",\"text\":\"hello world\",\"final\":true}",
            "{\"event\":\"text\",\"text\":\"hello world how\",\"final\":false}",
            "{\"event\":\"text\",\"text\":\"hello world how are\",\"final\":false}",
            "{\"event\":\"text\",\"text\":\"hello world how are you\",\"final\":false}",
            "{\"event\":\"text\",\"text\":\"hello world how are you\",\"final\":true}",
            End
        }, lines);
        Assert.Equal(0, Exit(p));
    }

    [Fact]
    public void DictatesInTheChosenLanguageWithCjkJoinedWithoutSpaces()
    {
        var p = Start("--lang zh-CN", "SPEECH_LANGUAGES=en-US,zh-Hans-CN", "SPEECH_MICROPHONE=" + Microphone("你好", "世界"));
        var lines = Read(p, "\"你好世界\",\"final\":true");
        // Closing stdin ends the run as "stop" does; End is then the only line left.
        p.StandardInput.Close();
        Assert.Equal(Ready + "zh-Hans-CN\"}", lines.First());
        Assert.Equal("{\"event\":\"text\",\"text\":\"你好世界\",\"final\":true}", lines.Last());
        Assert.Equal(new[] { End }, Read(p, null));
    }

    [Fact]
    public void ChoosesTheSameScriptInAnotherRegionOrFailsOnAnUnknownLanguage()
    {
        // An empty microphone file keeps the session idle. With no en-AU installed, the tag is
        // matched to en-GB.
        var p = Start("--lang en-AU", "SPEECH_LANGUAGES=de-DE,en-GB", "SPEECH_MICROPHONE=" + Microphone());
        Assert.Equal(new[] { Ready + "en-GB\"}" }, Read(p, Ready));
        p.StandardInput.Close();
        Assert.Equal(0, Exit(p));

        // No installed language matches fr-FR, so the run errors with code "language" and exits 1.
        p = Start("--lang fr-FR", "SPEECH_LANGUAGES=de-DE,en-GB");
        Assert.Equal(new[] { "{\"event\":\"error\",\"code\":\"language\",\"message\":\"fr-FR\"}", End }, Read(p, null));
        Assert.Equal(1, Exit(p));

        // zh-US also fails when no installed tag has the zh language.
        p = Start("--lang zh-US", "SPEECH_LANGUAGES=de-DE,en-GB");
        Assert.Equal(new[] { "{\"event\":\"error\",\"code\":\"language\",\"message\":\"zh-US\"}", End }, Read(p, null));
        Assert.Equal(1, Exit(p));
    }

    [Fact]
    public void EndsWhenStdinClosesOrWhenTheSessionEndsByItself()
    {
        var p = Start("", "SPEECH_MICROPHONE=" + Microphone());
        Read(p, Ready);
        p.StandardInput.Close();
        Assert.Equal(new[] { End }, Read(p, null));
        Assert.Equal(0, Exit(p));

        // The ready line comes before the denied error, so the microphone path is only opened once
        // the session has started.
        p = Start("", "SPEECH_MICROPHONE=/nonexistent/microphone");
        Assert.Equal(new[]
        {
            Ready + "en-US\"}",
            "{\"event\":\"error\",\"code\":\"denied\",\"message\":\"MicrophoneUnavailable\"}",
            End
        }, Read(p, null));
        Assert.Equal(1, Exit(p));
    }

    [Fact]
    public void ReportsADeclinedPrivacyPolicyAndADeniedMicrophone()
    {
        // With privacy declined, the error is the first line, before any ready line.
        var p = Start("", "SPEECH_PRIVACY=declined");
        Assert.StartsWith("{\"event\":\"error\",\"code\":\"privacy\",", Read(p, null).First());
        Assert.Equal(1, Exit(p));

        // A directory in place of a microphone file is reported as denied.
        p = Start("", "SPEECH_MICROPHONE=" + Path.GetTempPath());
        Assert.StartsWith("{\"event\":\"error\",\"code\":\"denied\",", Read(p, null).First());
        Assert.Equal(1, Exit(p));
    }
}
