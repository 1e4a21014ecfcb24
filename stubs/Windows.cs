// A stand-in for the Windows Runtime speech API, which only Windows has: an operating system
// service and a microphone. Only the types and members that src/Dictate.cs uses are here, and
// its settings come from the environment:
//   SPEECH_LANGUAGES   comma-separated tags of the installed dictation languages (default en-US)
//   SPEECH_MICROPHONE  a text file or FIFO that stands for what the microphone hears, an
//                      utterance a non-blank line
//   SPEECH_PRIVACY     "declined" when the speech privacy policy is not accepted
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Foundation;
using Windows.Globalization;

namespace Windows.Foundation
{
    /// <summary>
    /// Imitates the Windows Runtime speech recognition types using environment variables: each
    /// async call runs on a background thread, and a continuous session reads utterances line by
    /// line from a file. For each utterance it raises growing word-by-word hypotheses, then one
    /// result, and it completes once. AsyncStatus has no Canceled value here, unlike the Windows
    /// Runtime.
    /// </summary>
    public enum AsyncStatus { Started, Completed, Error }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);
    public delegate void AsyncActionCompletedHandler(IAsyncAction asyncInfo, AsyncStatus asyncStatus);
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { set; }
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        TResult GetResults();
    }

    public interface IAsyncAction
    {
        AsyncActionCompletedHandler Completed { set; }
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
    }

    /// Runs its work on another thread. A Completed handler set after the work has finished is
    /// called at once, as the Windows Runtime does.
    internal sealed class AsyncWork<TResult> : IAsyncOperation<TResult>, IAsyncAction
    {
        readonly object gate = new object();
        Action done;
        TResult result;

        public AsyncStatus Status { get; private set; }
        public Exception ErrorCode { get; private set; }

        public AsyncWork(Func<TResult> work)
        {
            new Thread(() =>
            {
                try { result = work(); Finish(AsyncStatus.Completed); }
                catch (Exception e) { ErrorCode = e; Finish(AsyncStatus.Error); }
            }) { IsBackground = true }.Start();
        }

        // The status and the handler are swapped under the lock, so the handler runs exactly once.
        void Finish(AsyncStatus status)
        {
            Action handler;
            lock (gate) { Status = status; handler = done; }
            if (handler != null) handler();
        }

        void OnDone(Action handler)
        {
            bool finished;
            lock (gate) { done = handler; finished = Status != AsyncStatus.Started; }
            if (finished) handler();
        }

        AsyncOperationCompletedHandler<TResult> IAsyncOperation<TResult>.Completed
        {
            set { OnDone(() => value(this, Status)); }
        }

        AsyncActionCompletedHandler IAsyncAction.Completed
        {
            set { OnDone(() => value(this, Status)); }
        }

        public TResult GetResults()
        {
            return result;
        }
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag)
        {
            LanguageTag = languageTag;
        }

        public string LanguageTag { get; private set; }
    }
}

namespace Windows.Media.SpeechRecognition
{
    public enum SpeechRecognitionScenario { Dictation }

    /// <summary>
    /// Only four of the Windows Runtime's result statuses are here; the real enum also has others,
    /// such as NetworkFailure and AudioQualityFailure.
    /// </summary>
    public enum SpeechRecognitionResultStatus { Success, UserCanceled, TimeoutExceeded, MicrophoneUnavailable }

    /// <summary>
    /// The Windows Runtime also has Medium and Low confidence, but this stub only ever gives High
    /// or Rejected.
    /// </summary>
    public enum SpeechRecognitionConfidence { High, Rejected }

    public sealed class SpeechRecognitionTopicConstraint
    {
        /// <summary>
        /// Both arguments are dropped in this stub, while the Windows Runtime class keeps them as
        /// Scenario and TopicHint.
        /// </summary>
        public SpeechRecognitionTopicConstraint(SpeechRecognitionScenario scenario, string topicHint)
        {
        }
    }

    public sealed class SpeechRecognitionCompilationResult
    {
        public SpeechRecognitionResultStatus Status { get; internal set; }
    }

    public sealed class SpeechRecognitionHypothesis
    {
        public string Text { get; internal set; }
    }

    public sealed class SpeechRecognitionResult
    {
        public SpeechRecognitionResultStatus Status { get; internal set; }
        public SpeechRecognitionConfidence Confidence { get; internal set; }
        public string Text { get; internal set; }
    }

    public sealed class SpeechRecognitionHypothesisGeneratedEventArgs
    {
        public SpeechRecognitionHypothesis Hypothesis { get; internal set; }
    }

    public sealed class SpeechContinuousRecognitionResultGeneratedEventArgs
    {
        public SpeechRecognitionResult Result { get; internal set; }
    }

    public sealed class SpeechContinuousRecognitionCompletedEventArgs
    {
        public SpeechRecognitionResultStatus Status { get; internal set; }
    }

    public sealed class SpeechRecognizer
    {
        const int PrivacyNotAccepted = unchecked((int)0x80045509);

        public SpeechRecognizer(Language language)
        {
            CurrentLanguage = language;
            Constraints = new List<SpeechRecognitionTopicConstraint>();
            ContinuousRecognitionSession = new SpeechContinuousRecognitionSession(this);
        }

        public static IReadOnlyList<Language> SupportedTopicLanguages
        {
            get
            {
                var tags = Environment.GetEnvironmentVariable("SPEECH_LANGUAGES") ?? "en-US";
                return tags.Split(',').Select(t => new Language(t.Trim())).ToList();
            }
        }

        // The first installed language stands for the system's.
        public static Language SystemSpeechLanguage
        {
            get { return SupportedTopicLanguages[0]; }
        }

        public Language CurrentLanguage { get; private set; }
        public IList<SpeechRecognitionTopicConstraint> Constraints { get; private set; }
        public SpeechContinuousRecognitionSession ContinuousRecognitionSession { get; private set; }

        public event TypedEventHandler<SpeechRecognizer, SpeechRecognitionHypothesisGeneratedEventArgs> HypothesisGenerated;

        /// <summary>
        /// The stub only checks the privacy setting and then reports Success without looking at
        /// Constraints, whereas the Windows Runtime compiles the constraints that were added.
        /// </summary>
        public IAsyncOperation<SpeechRecognitionCompilationResult> CompileConstraintsAsync()
        {
            return new AsyncWork<SpeechRecognitionCompilationResult>(() =>
            {
                if (Environment.GetEnvironmentVariable("SPEECH_PRIVACY") == "declined")
                    throw new COMException("The speech privacy policy was not accepted.", PrivacyNotAccepted);
                return new SpeechRecognitionCompilationResult { Status = SpeechRecognitionResultStatus.Success };
            });
        }

        internal void Hypothesize(string text)
        {
            var handler = HypothesisGenerated;
            if (handler != null)
                handler(this, new SpeechRecognitionHypothesisGeneratedEventArgs { Hypothesis = new SpeechRecognitionHypothesis { Text = text } });
        }
    }

    public sealed class SpeechContinuousRecognitionSession
    {
        // The pause a speaker makes before each utterance.
        static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(200);

        readonly SpeechRecognizer recognizer;
        readonly ManualResetEvent stopped = new ManualResetEvent(false);
        int ended;

        internal SpeechContinuousRecognitionSession(SpeechRecognizer recognizer)
        {
            this.recognizer = recognizer;
        }

        /// <summary>
        /// Defaults to zero in this stub, so unless a value is set the session times out as soon as
        /// the last line is read; the Windows Runtime defaults to 20 seconds.
        /// </summary>
        public TimeSpan AutoStopSilenceTimeout { get; set; }

        public event TypedEventHandler<SpeechContinuousRecognitionSession, SpeechContinuousRecognitionResultGeneratedEventArgs> ResultGenerated;
        public event TypedEventHandler<SpeechContinuousRecognitionSession, SpeechContinuousRecognitionCompletedEventArgs> Completed;

        public IAsyncAction StartAsync()
        {
            return new AsyncWork<bool>(() =>
            {
                // An unset or missing path is no microphone; one that exists and cannot be read
                // (a folder) fails the start.
                var path = Environment.GetEnvironmentVariable("SPEECH_MICROPHONE");
                TextReader microphone = null;
                if (path != null && (File.Exists(path) || Directory.Exists(path)))
                    microphone = new StreamReader(path);
                new Thread(() => Listen(microphone)) { IsBackground = true }.Start();
                return true;
            });
        }

        public IAsyncAction StopAsync()
        {
            return new AsyncWork<bool>(() =>
            {
                stopped.Set();
                Complete(SpeechRecognitionResultStatus.Success);
                return true;
            });
        }

        void Listen(TextReader microphone)
        {
            if (microphone == null)
            {
                Complete(SpeechRecognitionResultStatus.MicrophoneUnavailable);
                return;
            }
            using (microphone)
            {
                string line;
                while ((line = microphone.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0) continue;
                    if (stopped.WaitOne(Pause)) return;

                    // A line with no letter or digit is noise: it is heard, but rejected.
                    var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    bool speech = line.Any(Char.IsLetterOrDigit);
                    for (int i = 1; speech && i <= words.Length; i++)
                        recognizer.Hypothesize(String.Join(" ", words.Take(i)));

                    var handler = ResultGenerated;
                    if (handler != null)
                        handler(this, new SpeechContinuousRecognitionResultGeneratedEventArgs
                        {
                            Result = new SpeechRecognitionResult
                            {
                                Status = SpeechRecognitionResultStatus.Success,
                                Confidence = speech ? SpeechRecognitionConfidence.High : SpeechRecognitionConfidence.Rejected,
                                Text = line
                            }
                        });
                }
            }
            // After the last utterance the session is silent until a stop or the timeout.
            if (!stopped.WaitOne(AutoStopSilenceTimeout))
                Complete(SpeechRecognitionResultStatus.TimeoutExceeded);
        }

        // The session completes once, by whichever of a stop, the timeout or a missing microphone comes first.
        void Complete(SpeechRecognitionResultStatus status)
        {
            var handler = Completed;
            if (Interlocked.Exchange(ref ended, 1) == 0 && handler != null)
                handler(this, new SpeechContinuousRecognitionCompletedEventArgs { Status = status });
        }
    }
}
