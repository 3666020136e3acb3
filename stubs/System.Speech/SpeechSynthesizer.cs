// Stand-in for System.Speech (speech synthesis), which Mono does not have. It is not the
// framework's assembly: it holds only the members Dil calls. It walks the text word by word and
// reports each word as the real synthesizer does, but no sound comes out (there is no audio
// device). Off Windows it is compiled into Dil.exe, so that a copy of Dil.exe alone starts; on
// Windows Dil uses the framework's System.Speech.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Speech.Synthesis
{
    public class VoiceInfo
    {
        internal VoiceInfo(string name, CultureInfo culture) { Name = name; Culture = culture; }
        public string Name { get; private set; }
        public CultureInfo Culture { get; private set; }
    }

    public class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo info) { VoiceInfo = info; Enabled = true; }
        public bool Enabled { get; private set; }
        public VoiceInfo VoiceInfo { get; private set; }
    }

    public class SpeakProgressEventArgs : EventArgs
    {
        internal SpeakProgressEventArgs(int position, int count) { CharacterPosition = position; CharacterCount = count; }
        public int CharacterPosition { get; private set; }
        public int CharacterCount { get; private set; }
    }

    public class SpeakCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal SpeakCompletedEventArgs(bool cancelled) : base(null, cancelled, null) { }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        /// <summary>Time one word takes in SpeakAsync (about 180 words a minute).</summary>
        const int WordMs = 330;
        static readonly Regex WordRx = new Regex(@"\w+(['’]\w+)*");

        readonly List<InstalledVoice> voices = new List<InstalledVoice>
        {
            new InstalledVoice(new VoiceInfo("Stand-in Deutsch", new CultureInfo("de-DE"))),
            new InstalledVoice(new VoiceInfo("Stand-in English", new CultureInfo("en-US")))
        };
        // Events reach the thread that made the synthesizer, as with the real one.
        readonly SynchronizationContext context = SynchronizationContext.Current;
        readonly object gate = new object();
        Timer timer;
        List<Match> pending;
        int next;

        public event EventHandler<SpeakProgressEventArgs> SpeakProgress;
        public event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;

        VoiceInfo voice;

        public SpeechSynthesizer() { voice = voices[0].VoiceInfo; }

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices() { return voices.AsReadOnly(); }

        public void SelectVoice(string name)
        {
            InstalledVoice v = voices.Find(x => x.VoiceInfo.Name == name);
            if (v == null) throw new ArgumentException("Voice not installed: " + name, "name");
            voice = v.VoiceInfo;
        }

        public void SetOutputToDefaultAudioDevice() { }
        public void SetOutputToNull() { }

        /// <summary>Reports every word at once, then the end.</summary>
        public void Speak(string text)
        {
            foreach (Match m in WordRx.Matches(text ?? ""))
                Raise(SpeakProgress, new SpeakProgressEventArgs(m.Index, m.Length), false);
            Raise(SpeakCompleted, new SpeakCompletedEventArgs(false), false);
        }

        /// <summary>Reports one word per tick of a background timer, then the end.</summary>
        public void SpeakAsync(string text)
        {
            lock (gate)
            {
                Stop();
                pending = new List<Match>();
                foreach (Match m in WordRx.Matches(text ?? "")) pending.Add(m);
                next = 0;
                timer = new Timer(Tick, null, 0, WordMs);
            }
        }

        void Tick(object state)
        {
            lock (gate)
            {
                if (timer == null) return;
                if (next < pending.Count)
                {
                    Match m = pending[next++];
                    Raise(SpeakProgress, new SpeakProgressEventArgs(m.Index, m.Length), true);
                    return;
                }
                Stop();
            }
            Raise(SpeakCompleted, new SpeakCompletedEventArgs(false), true);
        }

        public void SpeakAsyncCancelAll()
        {
            bool running;
            lock (gate) { running = timer != null; Stop(); }
            if (running) Raise(SpeakCompleted, new SpeakCompletedEventArgs(true), true);
        }

        void Stop()
        {
            if (timer != null) { timer.Dispose(); timer = null; }
        }

        void Raise<T>(EventHandler<T> handler, T args, bool post) where T : EventArgs
        {
            if (handler == null) return;
            if (post && context != null) context.Post(delegate { handler(this, args); }, null);
            else handler(this, args);
        }

        public void Dispose() { lock (gate) Stop(); }
    }
}
