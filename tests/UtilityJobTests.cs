/*
 * Checks the player-facing utility features through host commands: names over players, chat read
 * by the bundled voice with fallback to the game's voice, enemy health labels with a guest
 * estimate, and scaled grab scrolling. Synthesis runs on the thread pool, so Await runs frames
 * until the expected output appears. One test starts a separate copy of the host as a child
 * process, with the model file moved aside.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using RepoClientTools.Game;
using Xunit;

namespace Tests;

public sealed class UtilityJobTests : Play
{
    /// <summary>
    /// Printed when a clip plays, followed by its length and volume.
    /// </summary>
    const string Zundamon = "audio: Client Tools Zundamon text chat plays 'VOICEVOX: Zundamon'";

    // Job 11.
    [Fact]
    public void NamesShowOverNearbyPlayersInView()
    {
        // The farther player is placed outside the range the labels use.
        Run("player Bob 0 3", "player Carl 1 8", "frames 1");
        Assert.Contains("game label \"Bob\" RGBA(1.000, 1.000, 1.000, 1.000)", Run("drawn"));
        var screen = Run("key F4", "click 900 490", "key F4", "frames 1");
        Assert.Contains("\"Bob\" 835,409 250x22", screen);
        Assert.DoesNotContain("Carl", screen);
        // With the feature on, the game's own label is drawn fully transparent.
        Assert.Contains("game label \"Bob\" RGBA(0.000, 0.000, 0.000, 0.000)", Run("drawn"));
        Assert.DoesNotContain("Bob", Run("look 2 3", "frames 1"));
        Assert.Contains("Bob", Run("look 0 3", "frames 1"));
        Assert.DoesNotContain("Bob", Run("wall 0 1.5", "frames 1"));
    }

    // Job 12.
    [Fact]
    public void ZundamonReadsChatAtTheSliderSpeedAndVolume()
    {
        Assert.Contains("Ready · VOICEVOX: Zundamon", StartZundamon());
        var heard = Run("key F4", "chat Bob hello there") + Await(Zundamon);
        Assert.Contains("bubble Bob: hello there", heard);
        // At the default settings the clip is 1.52 s long at full volume.
        Assert.Contains(Zundamon + " 1.52s volume 1.00", heard);
        Assert.DoesNotContain("game tts", heard);
        // The length halves from 1.52 to 0.76 s, so the speed chosen is twice the default, and the
        // volume drops to 0.50.
        Run("key F4", "click 1203 571", "click 1219 494", "click 1110 547", "key F4", "chat Bob hello there");
        Assert.Contains(Zundamon + " 0.76s volume 0.50", Await(Zundamon));
    }

    // Job 13.
    [Fact]
    public void EnemyHealthOverVisibleEnemiesInRange()
    {
        Run("enemy Hunter 100 0 5", "enemy Far 50 0 30");
        var screen = Run("key F4", "click 900 630", "key F4", "frames 1");
        // Only the enemy in range gets a label, placed above it.
        Assert.Contains("\"HP 100 / 100\" 908,583 104x22", screen);
        Assert.DoesNotContain("/ 50", screen);
        Assert.Contains("\"HP 70 / 100\"", Run("hurt Hunter 30", "frames 1"));
        // As a guest the value is an estimate, marked "~": 70 - 20 = 50.
        Assert.Contains("\"HP ~50 / 100\"", Run("guest on", "hurt Hunter 20", "frames 1"));
        Assert.DoesNotContain("HP", Run("wall 0 2.5", "frames 1"));
    }

    // Job 14.
    [Fact]
    public void GrabScrollMovesBySliderTimesGameStep()
    {
        Run("item Box melee 0 2", "grab Box");
        Assert.Contains("grab distance 2.20", Run("scroll 1"));
        // Switches grab scrolling on and sets its slider to 3.65, as in the menu test; 2.20 + 0.2
        // × 3.65 = 2.93.
        Run("key F4", "click 1000 700", "click 1203 710", "drag 1010 494 66 0", "key F4");
        // The game's 0.2 step times the slider's 3.65.
        Assert.Contains("grab distance 2.93", Run("scroll 1"));
    }

    [Fact]
    public void QueueLeavesOverflowLongAndFarChatToGameVoice()
    {
        StartZundamon();
        Run("player Far 0 40");
        // A player 40 units away is out of range, so the message goes to the game's voice.
        Assert.Contains("game tts Far: out of range", Run("chat Far out of range"));
        // 241 characters is over the limit, while 240 is accepted.
        Assert.Contains("game tts Bob: aaa", Run("chat Bob " + new string('a', 241)));
        Assert.DoesNotContain("game tts", Run("chat Bob " + new string('b', 240)));
        Assert.DoesNotContain("game tts", Run("chat Bob second"));
        // With a long message in progress and one waiting, a third message overflows to the game's
        // voice.
        Assert.Contains("game tts Bob: third", Run("chat Bob third"));
        var heard = Await(Zundamon + " 0.92s");
        Assert.Contains(Zundamon + " 29.00s", heard);
        Assert.DoesNotContain("game tts", heard);
    }

    [Fact]
    public void ChatThatWaitedPastItsLifetimeGoesToGameVoice()
    {
        StartZundamon();
        // The engine's private static lock, taken here to stall synthesis.
        var gate = typeof(EmbeddedVoicevox).GetField("gate", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        string first, second;
        // Holding the engine keeps the first message in synthesis and the second in the queue past their lifetime.
        Monitor.Enter(gate);
        try
        {
            Run("chat Bob first", "chat Bob second", "frames 250");
            Monitor.Exit(gate);
            first = Await("game tts Bob: first");
            // The expired second one is not synthesized: it reaches the game's voice while the engine is held again.
            Monitor.Enter(gate);
            second = Run("frames 5");
        }
        finally { if (Monitor.IsEntered(gate)) Monitor.Exit(gate); }
        Assert.Contains("game tts Bob: first", first);
        Assert.Contains("game tts Bob: second", first + second);
        // Neither message is ever played by the bundled voice.
        Assert.DoesNotContain("audio:", first + second + Run("frames 5"));
    }

    // EmbeddedVoicevox keeps its loaded engine for the process, so this runs the example in a copy without the model.
    [Fact]
    public void UnavailableEngineBacksOffWarnsOnceAndLeavesChatToGameVoice()
    {
        var copy = Directory.CreateTempSubdirectory("novoice").FullName;
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(copy, Path.GetRelativePath(AppContext.BaseDirectory, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to);
        }
        // Moving the model aside makes the engine fail to load in the copy.
        var model = Path.Combine(copy, "voicevox", "0.vvm");
        File.Move(model, model + ".off");
        using var game = Process.Start(new ProcessStartInfo("dotnet", "Example.dll")
            { WorkingDirectory = copy, RedirectStandardInput = true, RedirectStandardOutput = true })!;
        string Type(params string[] lines)
        {
            // Sends the batch followed by "end"; the output is read until the line that echoes
            // 'end'.
            game.StandardInput.WriteLine(string.Join('\n', lines) + "\nend");
            var said = "";
            for (string line; !(line = game.StandardOutput.ReadLine()!).Contains("'end'");) said += line + "\n";
            return said;
        }
        // The click at 900,560 switches the reader on while the model is missing.
        var failed = Type("player Bob 0 3", "key F4", "click 900 560", "frames 60", "chat Bob hi");
        // The retry 8 s later fails again without a second warning; with the model back it waits for the next one.
        var retried = Type("frames 700");
        File.Move(model + ".off", model);
        var waiting = Type("frames 120");
        var ready = Type("frames 300");
        game.StandardInput.Close();
        game.WaitForExit();
        Directory.Delete(copy, true);
        Assert.Contains("\"Bundled voice unavailable · game TTS\"", retried);
        Assert.Contains("game tts Bob: hi", failed);
        // A split count of 2 means the warning appears exactly once across all three batches.
        Assert.Equal(2, (failed + retried + waiting).Split("Bundled VOICEVOX unavailable").Length);
        Assert.DoesNotContain("Ready", waiting);
        Assert.Contains("Ready · VOICEVOX: Zundamon", ready);
    }

    [Fact]
    public void GuestEstimateStopsAtZeroAndRestartsOnSpawn()
    {
        // The 130 damage exceeds the 100 health, so the guest estimate stops at 0 and the label
        // goes away.
        Run("enemy Hunter 100 0 5", "key F4", "click 900 630", "key F4", "guest on", "hurt Hunter 130");
        var health = EnemyDirector.instance.enemiesSpawned[0].GetComponentInChildren<EnemyHealth>(true);
        Assert.Equal(0, ClientEnemyHealth.Get(health));
        Assert.DoesNotContain("HP", Run("frames 1"));
        // A spawn restarts the estimate at full health.
        health.OnSpawn();
        Assert.Contains("\"HP ~100 / 100\"", Run("frames 1"));
    }

    [Fact]
    public void ScaledGrabMoveStaysWithinTheGrabberRange()
    {
        // The default 3.00 slider gives 0.6 per notch, so the first scroll goes from 2.0 to 2.6.
        Run("item Box melee 0 2", "grab Box", "key F4", "click 1000 700", "key F4", "scroll 1");
        // 2.6 + 0.6 stops at the maximum 3; 1.2 - 0.6 at the minimum 1.
        Assert.Contains("grab distance 3.00", Run("scroll 1"));
        Assert.Contains("grab distance 1.00", Run("scroll -1", "scroll -1", "scroll -1", "scroll -1"));
    }

    string StartZundamon()
    {
        // Enables chat reading with a player nearby and waits for the engine to report ready.
        Run("player Bob 0 3", "key F4", "click 900 560");
        return Await("Ready · VOICEVOX: Zundamon");
    }

    // The voice works on the thread pool: frames run until the text shows (at most 200, under a message's lifetime).
    string Await(string text)
    {
        var seen = "";
        // Adds up each frame's output and stops at the first match or after 200 frames. It returns
        // everything it saw, so a caller's Contains fails if the text never showed.
        for (int i = 0; i < 200 && !seen.Contains(text); i++) seen += Run("frames 1");
        return seen;
    }
}
