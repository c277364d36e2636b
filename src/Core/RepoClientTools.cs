/*
 * Provides a per-feature toggle framework for a BepInEx plugin and a feature that reads text chat
 * aloud with a bundled voice synthesizer. Each Feature subclass supplies config keys, labels,
 * optional sliders and Tick/Draw/Reset hooks. FeatureRegistry binds each feature's enabled flag to
 * the config file, runs Tick and Draw only for enabled features, and calls Reset whenever a
 * feature is switched off or throws. MenuPreferences binds the menu language and full-map key.
 * ZundamonTextChat intercepts the game's chat speech with a Harmony prefix, queues accepted
 * messages, synthesizes them one at a time in coroutines, and plays each clip on a new AudioSource
 * at the speaker, handing anything it cannot voice back to the game's own TTS.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace RepoClientTools.Core
{
    /// <summary>
    /// Category and Key become the config section and key in FeatureRegistry.Add, and Label becomes
    /// that entry's description. The registry calls Tick and Draw only while the feature is
    /// enabled, and it calls Reset when stopping the feature, so Reset must undo everything Tick
    /// set up.
    /// </summary>
    internal abstract class Feature
    {
        public abstract string Category { get; }
        public abstract string Key { get; }
        public abstract string Label { get; }
        public virtual string JapaneseLabel => Label;
        public virtual FeatureOption Option => null;
        public virtual string Status(bool japanese) => null;
        public virtual string SettingsHint => null;
        public virtual string JapaneseSettingsHint => SettingsHint;
        public virtual IReadOnlyList<FeatureSlider> Sliders => Array.Empty<FeatureSlider>();
        public virtual void Tick() { }
        public virtual void Draw() { }
        public virtual void Reset() { }
    }

    internal sealed class FeatureOption
    {
        public readonly ConfigEntry<bool> Value;
        public readonly string Label;
        public readonly string JapaneseLabel;

        public FeatureOption(string label, string japaneseLabel, ConfigEntry<bool> value)
        {
            Label = label;
            JapaneseLabel = japaneseLabel;
            Value = value;
        }
    }

    /// <summary>
    /// Couples a float config entry with the range a menu should offer and a formatter for its
    /// current value.
    /// </summary>
    internal sealed class FeatureSlider
    {
        public readonly ConfigEntry<float> Value;
        public readonly string Label;
        public readonly string JapaneseLabel;
        public readonly float Min;
        public readonly float Max;
        readonly Func<float, string> format;

        public FeatureSlider(string label, string japaneseLabel, ConfigEntry<float> value, float min, float max, Func<float, string> format)
        {
            Value = value;
            Label = label;
            JapaneseLabel = japaneseLabel;
            Min = min;
            Max = max;
            this.format = format;
        }

        /// <summary>
        /// With the formatter value =&gt; $"{value:0.00}×" and a stored value of 1.5, this returns
        /// "1.50×".
        /// </summary>
        public string FormatValue() => format(Value.Value);
    }


    internal sealed class FeatureRegistry
    {
        readonly ConfigFile config;
        readonly ManualLogSource log;
        readonly List<Entry> entries = new List<Entry>();

        public FeatureRegistry(ConfigFile config, ManualLogSource log)
        {
            this.config = config;
            this.log = log;
        }

        public IReadOnlyList<Entry> Entries => entries;

        /// <summary>
        /// New features default to disabled. The returned entry lets the caller read or watch the
        /// same toggle the registry checks.
        /// </summary>
        public ConfigEntry<bool> Add(Feature feature)
        {
            var enabled = config.Bind(feature.Category, feature.Key, false, feature.Label);
            entries.Add(new Entry { Feature = feature, Enabled = enabled });
            return enabled;
        }

        /// <summary>
        /// The order matters: a disabled entry is stopped and its fault cleared, so switching a
        /// failed feature off and on again retries it. An enabled but faulted entry stays idle
        /// until then.
        /// </summary>
        public void Tick()
        {
            foreach (var entry in entries)
            {
                if (!entry.Enabled.Value)
                {
                    if (entry.Running)
                        Stop(entry);
                    entry.Faulted = false;
                    continue;
                }
                if (entry.Faulted)
                    continue;
                try
                {
                    // Running is set before Tick so that if the first Tick throws, Fail's Stop
                    // still sees a running feature and calls its Reset.
                    entry.Running = true;
                    entry.Feature.Tick();
                }
                catch (Exception e)
                {
                    Fail(entry, e);
                }
            }
        }

        /// <summary>
        /// A feature is drawn only after it has ticked at least once since being enabled. An
        /// exception here faults it just like one from Tick.
        /// </summary>
        public void Draw()
        {
            foreach (var entry in entries)
                if (entry.Running && entry.Enabled.Value)
                {
                    try
                    {
                        entry.Feature.Draw();
                    }
                    catch (Exception e)
                    {
                        Fail(entry, e);
                    }
                }
        }

        /// <summary>
        /// Stops every running feature and clears faults but leaves the Enabled toggles alone, so
        /// enabled features start again on the next Tick.
        /// </summary>
        public void Reset()
        {
            foreach (var entry in entries)
            {
                if (entry.Running)
                    Stop(entry);
                entry.Faulted = false;
            }
        }

        /// <summary>
        /// Faulted is set first so Tick skips this entry from the next frame on. The log line is
        /// prefixed with the feature key.
        /// </summary>
        void Fail(Entry entry, Exception error)
        {
            entry.Faulted = true;
            log.LogError($"{entry.Feature.Key}: {error}");
            Stop(entry);
        }

        /// <summary>
        /// Running is cleared before Reset runs, so the entry counts as stopped even if Reset
        /// throws. A cleanup exception is logged and not rethrown, so one feature cannot break the
        /// registry loop.
        /// </summary>
        void Stop(Entry entry)
        {
            entry.Running = false;
            try
            {
                entry.Feature.Reset();
            }
            catch (Exception e)
            {
                log.LogError($"{entry.Feature.Key} cleanup: {e}");
            }
        }

        internal sealed class Entry
        {
            public Feature Feature;
            public ConfigEntry<bool> Enabled;
            public bool Running;
            public bool Faulted;
        }
    }


    internal enum MenuLanguage
    {
        English,
        Japanese
    }

    internal sealed class MenuPreferences
    {
        public ConfigEntry<MenuLanguage> Language { get; }
        public ConfigEntry<Key> FullMapKey { get; }

        public bool Japanese => Language.Value == MenuLanguage.Japanese;

        public MenuPreferences(ConfigFile config)
        {
            // The system language only picks the default for a new config file. A saved Language
            // value takes precedence.
            var inferred = Application.systemLanguage == SystemLanguage.Japanese
                ? MenuLanguage.Japanese
                : MenuLanguage.English;
            FullMapKey = config.Bind("Interface", "FullMapKey", Key.M,
                "Keyboard shortcut for the full-screen map.");
            Language = config.Bind("Interface", "Language", inferred, "F4 menu language.");
        }
    }
}

namespace RepoClientTools.Features
{
    using RepoClientTools.Core;
    using RepoClientTools.Game;

    /// <summary>
    /// Voices chat messages through EmbeddedVoicevox when its warm-up probe has succeeded. At most
    /// one probe or synthesis coroutine runs at a time, and on failure it retries the probe every 8
    /// seconds while the game's TTS speaks instead.
    /// </summary>
    internal sealed class ZundamonTextChat : Feature
    {
        /// <summary>
        /// Reads PlayerAvatar's non-public voiceChat field, which holds the TTS voice and audio
        /// source used below.
        /// </summary>
        static readonly AccessTools.FieldRef<PlayerAvatar, PlayerVoiceChat> Chat =
            AccessTools.FieldRefAccess<PlayerAvatar, PlayerVoiceChat>("voiceChat");

        [HarmonyPatch(typeof(PlayerAvatar), "ChatMessageSpeak")]
        static class GameTts
        {
            /// <summary>
            /// Returning false skips the game's ChatMessageSpeak. With no listener, the expression
            /// is null != true, which is true, so the game speaks as usual. The same happens
            /// whenever Queue refuses a message.
            /// </summary>
            static bool Prefix(PlayerAvatar __instance, string _message, bool crouching, string _localeCode)
                => listener?.Queue(__instance, _message, crouching, _localeCode) != true;
        }

        sealed class Message
        {
            public PlayerAvatar Sender;
            public string Text;
            public bool Crouching;
            public string Locale;
            public float Expires;
        }

        sealed class Playback
        {
            public AudioSource Source;
            public AudioClip Clip;
        }

        /// <summary>
        /// A message older than this is read by game TTS instead of being synthesized or played.
        /// The world-space label is shown for one second less.
        /// </summary>
        const float MessageLifetime = 4f;
        /// <summary>
        /// The field is static because the Harmony prefix is static. Tick sets it and Reset clears
        /// it, so messages reach this instance only while the feature is running.
        /// </summary>
        static ZundamonTextChat listener;
        readonly MonoBehaviour runner;
        readonly ManualLogSource log;
        readonly ConfigEntry<float> speed;
        readonly ConfigEntry<float> volume;
        readonly Dictionary<PlayerAvatar, Playback> playing = new Dictionary<PlayerAvatar, Playback>();
        /// <summary>
        /// Scratch list that lets finished playbacks be removed after the dictionary loop rather
        /// than during it.
        /// </summary>
        readonly List<PlayerAvatar> finished = new List<PlayerAvatar>();
        readonly Queue<Message> messages = new Queue<Message>();
        /// <summary>
        /// A non-null operation marks a probe or synthesis as in flight and blocks any new one.
        /// Cancellation belongs to that operation.
        /// </summary>
        Coroutine operation;
        CancellationTokenSource cancellation;
        bool ready;
        bool warned;
        /// <summary>
        /// Unscaled time before which the probe is not retried. Zero means probe right away.
        /// </summary>
        float nextProbe;

        public override string Category => "Utility";
        public override string Key => "ZundamonTextChat";
        public override string Label => "Zundamon text chat TTS";
        public override string JapaneseLabel => "テキストチャットをずんだもんで読み上げ";
        public override IReadOnlyList<FeatureSlider> Sliders { get; }

        public ZundamonTextChat(MonoBehaviour runner, ManualLogSource log, ConfigFile config)
        {
            this.runner = runner;
            this.log = log;
            speed = config.Bind("Zundamon", "Speed", 1f,
                new ConfigDescription("Speaking speed.", new AcceptableValueRange<float>(0.5f, 2f)));
            volume = config.Bind("Zundamon", "Volume", 1f,
                new ConfigDescription("Playback volume.", new AcceptableValueRange<float>(0f, 1f)));
            Sliders = new[]
            {
                new FeatureSlider("Reading speed", "読み上げ速度", speed, .5f, 2f, value => $"{value:0.00}×"),
                new FeatureSlider("Reading volume", "読み上げ音量", volume, 0f, 1f, value => $"{value:P0}")
            };
        }

        /// <summary>
        /// Three states: ready after a successful probe, warned after a failure (game TTS in use),
        /// and otherwise still loading.
        /// </summary>
        public override string Status(bool japanese) => ready
            ? (japanese ? "準備完了 · VOICEVOX: ずんだもん" : "Ready · VOICEVOX: Zundamon")
            : warned ? (japanese ? "内蔵音声を使えません · 標準の読み上げ" : "Bundled voice unavailable · game TTS")
            : (japanese ? "内蔵の音声合成を準備" : "Loading bundled VOICEVOX");

        public override void Tick()
        {
            listener = this;
            finished.Clear();
            // A playback ends when its source is gone or silent, or when its sender is no longer
            // audible to the local player.
            foreach (var item in playing)
                if (!item.Value.Source || !item.Value.Source.isPlaying || !TrySource(item.Key, out _))
                    finished.Add(item.Key);
            foreach (var sender in finished)
                StopPlayback(sender);
            if (operation != null)
                return;
            if (!ready)
            {
                if (Time.unscaledTime >= nextProbe)
                    operation = runner.StartCoroutine(Probe());
                return;
            }
            // Messages from senders that are no longer audible are dropped, and expired ones go to
            // game TTS. The first valid message starts Speak and stops the loop until that
            // operation finishes.
            while (messages.Count != 0)
            {
                var message = messages.Dequeue();
                if (!TrySource(message.Sender, out _))
                    continue;
                if (message.Expires < Time.unscaledTime)
                {
                    ReadNormally(message);
                    continue;
                }
                operation = runner.StartCoroutine(Speak(message));
                return;
            }
        }

        /// <summary>
        /// The local player always passes, even without a voice chat, in which case source stays
        /// null. A remote sender needs a voice and an unmuted TTS source within range of the main
        /// camera, or of the local player if there is no camera. A mostly 3D source with
        /// maxDistance 10 gets a range of 10, so the squared distance is checked against 100. A 2D
        /// source, or one with maxDistance 40, gets 24.
        /// </summary>
        static bool TrySource(PlayerAvatar sender, out AudioSource source)
        {
            source = null;
            var local = LocalGame.Player;
            if (!sender || !local)
                return false;
            var chat = Chat(sender);
            if (sender == local)
            {
                source = chat ? chat.ttsAudioSource : null;
                return true;
            }
            if (!chat || !chat.ttsVoice || !chat.ttsAudioSource || chat.ttsAudioSource.mute)
                return false;
            var candidate = chat.ttsAudioSource;
            var camera = Camera.main;
            var origin = camera ? camera.transform.position : local.transform.position;
            float range = candidate.spatialBlend > .5f
                ? Mathf.Min(candidate.maxDistance, 24f)
                : 24f;
            if ((candidate.transform.position - origin).sqrMagnitude > range * range)
                return false;
            source = candidate;
            return true;
        }

        /// <summary>
        /// The message is refused when the engine is not ready, when two messages are already
        /// waiting, when the text is blank or over 240 characters, or when the sender is not
        /// audible. A refusal lets the game speak the message itself.
        /// </summary>
        bool Queue(PlayerAvatar sender, string text, bool crouching, string locale)
        {
            if (!ready || messages.Count >= 2 || string.IsNullOrWhiteSpace(text) || text.Length > 240 ||
                !TrySource(sender, out _))
                return false;
            messages.Enqueue(new Message
            {
                Sender = sender,
                Text = text,
                Crouching = crouching,
                Locale = locale,
                Expires = Time.unscaledTime + MessageLifetime
            });
            // Angle brackets are swapped for fullwidth forms so chat text is not parsed as
            // TextMeshPro rich-text tags in the floating label.
            if (GameDirector.instance && WorldSpaceUIParent.instance && sender.playerAvatarVisuals)
                WorldSpaceUIParent.instance.TTS(sender,
                    text.Replace("<", "＜").Replace(">", "＞"), MessageLifetime - 1f);
            return true;
        }

        /// <summary>
        /// Waits one frame, then polls the warm-up task each frame. Success sets ready and clears
        /// warned, while a fault or cancellation schedules a retry through Backoff.
        /// </summary>
        IEnumerator Probe()
        {
            yield return null;
            cancellation = new CancellationTokenSource();
            var probe = EmbeddedVoicevox.WarmUp(cancellation.Token);
            while (!probe.IsCompleted)
                yield return null;
            if (probe.Status == TaskStatus.RanToCompletion)
            {
                ready = true;
                warned = false;
            }
            else
                Backoff(probe.Exception?.GetBaseException());
            FinishOperation();
        }

        /// <summary>
        /// The task is polled each frame, and a failed or empty synthesis goes to Fallback, which
        /// also ends the operation. If the message expired during synthesis or its sender left
        /// range, the new clip is destroyed and game TTS reads the text.
        /// </summary>
        IEnumerator Speak(Message message)
        {
            yield return null;
            cancellation = new CancellationTokenSource();
            var task = EmbeddedVoicevox.Speak(message.Text, cancellation.Token, speed.Value);
            while (!task.IsCompleted)
                yield return null;
            var clip = task.Status == TaskStatus.RanToCompletion ? PcmWave.ToClip(task.Result) : null;
            if (!clip)
            {
                Fallback(message, task.Exception?.GetBaseException());
                yield break;
            }
            if (message.Expires >= Time.unscaledTime && TrySource(message.Sender, out var source))
                Play(message, source, clip);
            else
            {
                UnityEngine.Object.Destroy(clip);
                ReadNormally(message);
            }
            FinishOperation();
        }

        /// <summary>
        /// Clearing operation lets the next Tick start the next probe or message.
        /// </summary>
        void FinishOperation()
        {
            cancellation?.Dispose();
            cancellation = null;
            operation = null;
        }

        /// <summary>
        /// Any clip already playing for this sender is stopped first, which keeps a sender to one
        /// voice and keeps playing.Add from meeting a duplicate key. The player's own messages, or
        /// a null source, play in 2D at slider volume. Remote messages copy the game source's mixer
        /// group and rolloff, with maxDistance capped at 24 to match TrySource. With the slider at
        /// 0.8 and a source volume of 0.5, the clip plays at 0.4.
        /// </summary>
        void Play(Message message, AudioSource source, AudioClip audio)
        {
            StopPlayback(message.Sender);
            var owner = source ? source.transform : message.Sender.transform;
            var observerMessage = message.Sender != LocalGame.Player;
            var voice = new GameObject("Client Tools Zundamon text chat");
            // Parenting to the speaker's source keeps the voice following that player.
            voice.transform.SetParent(owner, false);
            var player = voice.AddComponent<AudioSource>();
            player.clip = audio;
            player.playOnAwake = false;
            player.dopplerLevel = 0f;
            player.spatialBlend = observerMessage && source ? source.spatialBlend : 0f;
            player.volume = volume.Value * (observerMessage && source ? source.volume : 1f);
            if (observerMessage && source)
            {
                player.outputAudioMixerGroup = source.outputAudioMixerGroup;
                player.rolloffMode = source.rolloffMode;
                player.minDistance = source.minDistance;
                player.maxDistance = Mathf.Min(source.maxDistance, 24f);
                var curve = source.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
                if (curve != null)
                    player.SetCustomCurve(AudioSourceCurveType.CustomRolloff, curve);
            }
            player.Play();
            playing.Add(message.Sender, new Playback { Source = player, Clip = audio });
        }

        /// <summary>
        /// The failed message and every queued one go to game TTS, so nothing waits on a
        /// synthesizer that is no longer marked ready.
        /// </summary>
        void Fallback(Message message, Exception error)
        {
            ReadNormally(message);
            while (messages.Count != 0)
                ReadNormally(messages.Dequeue());
            Backoff(error);
            FinishOperation();
        }

        /// <summary>
        /// A message is dropped silently if its sender is out of range or has no TTS voice.
        /// </summary>
        static void ReadNormally(Message message)
        {
            if (TrySource(message.Sender, out _) && Chat(message.Sender) && Chat(message.Sender).ttsVoice)
                Chat(message.Sender).ttsVoice.TTSSpeakNow(message.Text, message.Crouching,
                    message.Locale);
        }

        /// <summary>
        /// Each failure delays the next probe by 8 seconds. The warning is logged only once until a
        /// successful probe or Reset clears warned.
        /// </summary>
        void Backoff(Exception error)
        {
            ready = false;
            nextProbe = Time.unscaledTime + 8f;
            if (warned)
                return;
            warned = true;
            log.LogWarning("Bundled VOICEVOX unavailable; using game TTS. " + error?.Message);
        }

        void StopPlayback(PlayerAvatar speaker)
        {
            if (!playing.TryGetValue(speaker, out var playback))
                return;
            DisposePlayback(playback);
            playing.Remove(speaker);
        }

        /// <summary>
        /// Both the player object and its clip are destroyed, because a clip is created for every
        /// message.
        /// </summary>
        static void DisposePlayback(Playback playback)
        {
            if (playback.Source)
            {
                playback.Source.Stop();
                UnityEngine.Object.Destroy(playback.Source.gameObject);
            }
            if (playback.Clip)
                UnityEngine.Object.Destroy(playback.Clip);
        }

        /// <summary>
        /// The token is cancelled before the coroutine is stopped, so pending synthesis can abort.
        /// Clearing listener sends chat straight back to game TTS. Resetting nextProbe makes the
        /// next enable probe immediately.
        /// </summary>
        public override void Reset()
        {
            if (listener == this)
                listener = null;
            cancellation?.Cancel();
            if (operation != null && runner)
                runner.StopCoroutine(operation);
            FinishOperation();
            messages.Clear();
            foreach (var value in playing.Values)
                DisposePlayback(value);
            playing.Clear();
            finished.Clear();
            ready = false;
            warned = false;
            nextProbe = 0f;
        }
    }

}
