/*
 * Tests for the plug-in's jobs. Each test starts the plug-in through the example host, as the
 * loader does, in a scene with the local player, Alice 20 units away and Bob 300 units away, and
 * drives it with frames, key presses and Photon events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TextChatMod.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TextChatMod.Tests
{
    /// <summary>
    /// Each test runs on a fresh instance, because xUnit builds a new class for every fact: a host
    /// over its own temporary config directory, advanced 1.5 seconds in the constructor and torn
    /// down in Dispose. The tests assert only on what the host and engine record: events in
    /// PhotonNetwork.Sent, lines in the chat log, texts and colors in GUI.Drawn, and clips in
    /// AudioSource.Played. The small helpers filter those records by event code or typing flag.
    /// Parallel runs are disabled for the assembly because these records and the ChatConfig entries
    /// are static and shared by every test.
    /// </summary>
    public sealed class ChatTests : IDisposable
    {
        /// <summary>
        /// The Guid keeps each test's config file apart from the others, and Dispose deletes the
        /// whole directory recursively.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "textchatmod-" + Guid.NewGuid());
        /// <summary>
        /// This is not readonly because the loading test replaces it with a second host over the
        /// same directory to read the saved file back.
        /// </summary>
        private ExampleHost host;

        public ChatTests()
        {
            host = new ExampleHost(dir);
            // The mod ping goes out a second after joining; its announcements are cleared away.
            host.Frame(1.5f);
            Lines.Clear();
        }

        public void Dispose()
        {
            // Delete comes last, after the disconnect and reset, and removes the config file
            // written during the test along with the directory.
            PhotonNetwork.Disconnect();
            host.Frame();
            Engine.Reset();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The remotes have actor numbers 2 and 3, in this order, which is why sent-event targets
        /// are compared against {2, 3} and a reply only to Alice against {2}.
        /// </summary>
        private Player Alice => host.Remotes[0];
        private Player Bob => host.Remotes[1];
        private List<string> Lines => host.Log.currentLog;
        private string LastLine => Lines.Last();
        /// <summary>
        /// Only the text is kept here; tests that check a bubble's alpha read GUI.Drawn directly.
        /// </summary>
        private string[] Drawn => GUI.Drawn.Select(d => d.Text).ToArray();

        /// <summary>
        /// The pairs come back in send order, and Target is the receiving actor number.
        /// </summary>
        private List<(int Target, EventData Event)> SentWith(byte code)
        {
            return PhotonNetwork.Sent.Where(s => s.Event.Code == code).ToList();
        }

        private int[] TypingTargets(bool typing)
        {
            // A typing event's payload is an object array whose first element is the boxed bool
            // flag, so Equals picks either the start or the stop notices.
            return SentWith(ExampleHost.TypingEvent).Where(s => ((object[])s.Event.CustomData)[0].Equals(typing)).Select(s => s.Target).ToArray();
        }

        private void Deliver(Player sender, byte code, object content)
        {
            // Running one frame after the injected event lets the plug-in handle it before the
            // test asserts.
            PhotonNetwork.Deliver(sender.ActorNumber, code, content);
            host.Frame();
        }

        [Fact]
        public void Loading_BindsConfigToItsFileAndReadsBackASetValue()
        {
            var file = Path.Combine(dir, "textchatmod.cfg");
            // Loading writes the default value into the file.
            Assert.Contains("ChatCutDistance = 500", File.ReadAllText(file));

            host.Type("/set ChatCutDistance 250");
            Assert.Contains("ChatCutDistance = 250", File.ReadAllText(file));

            // A second host over the same directory must read back 250 rather than the default.
            host = new ExampleHost(dir);
            Assert.Equal(250f, ChatConfig.ChatCutDistance.Value);
        }

        [Fact]
        public void Sending_RaisesChatAndTypingEventsAndLogsOwnLine()
        {
            Input.Press(KeyCode.Return);
            host.Frame();
            // Opening the box sends a typing start to each remote.
            Assert.Equal(new[] { 2, 3 }, TypingTargets(true));
            Input.Type("hellx");
            host.Frame();
            // Backspace removes the x, so the box holds "hello" and the drawn underscore follows
            // the text.
            Input.Press(KeyCode.Backspace);
            Input.Type("o");
            host.Frame();
            Assert.Contains("Say: hello_", Drawn);
            Input.Press(KeyCode.Return);
            host.Frame();

            var chat = SentWith(ExampleHost.ChatEvent);
            Assert.Equal(new[] { 2, 3 }, chat.Select(s => s.Target));
            // The payload is the sender name, the text, the local user id and the flag sent as the
            // string "False".
            Assert.Equal(new object[] { "You", "hello", "user-1", "False" }, (object[])chat[0].Event.CustomData);
            Assert.Equal("<color=#3399FF>You</color><color=#FFFFFF>: hello</color>", LastLine);
            // Own messages are logged in #3399FF but play no sound.
            Assert.Empty(AudioSource.Played);
            Assert.Equal(new[] { 2, 3 }, TypingTargets(false));
            // The Enter that sent did not reopen the box.
            host.Frame();
            // Two starts plus two stops make four, so the extra frame sent nothing and the box
            // stayed shut.
            Assert.Equal(4, SentWith(ExampleHost.TypingEvent).Count);
            Assert.DoesNotContain(Drawn, d => d.StartsWith("Say:"));
        }

        [Fact]
        public void ChatBox_EscapeAndEmptyEnterCloseWithoutSending()
        {
            // Disabling the indicator means opening the box sends nothing, which the empty typing
            // check below relies on.
            ChatConfig.SendTypingIndicator.Value = false;
            Input.Press(KeyCode.Return);
            host.Frame();
            Input.Type("never sent");
            host.Frame();
            Input.Press(KeyCode.Escape);
            host.Frame();
            Assert.DoesNotContain(Drawn, d => d.StartsWith("Say:"));

            // Typing an empty line is Enter on an empty box, which closes it without a chat event
            // or a log line.
            host.Type("");
            Assert.DoesNotContain(Drawn, d => d.StartsWith("Say:"));
            Assert.Empty(SentWith(ExampleHost.ChatEvent));
            Assert.Empty(SentWith(ExampleHost.TypingEvent));
            Assert.Empty(Lines);
        }

        [Fact]
        public void Receiving_LogsInNameColorPlaysSoundAndShowsBubble()
        {
            Deliver(Alice, ExampleHost.TypingEvent, new object[] { true });
            Assert.Equal(new[] { "..." }, Drawn);

            host.Say(Alice, "hi there");
            Assert.Equal("<color=#FF6666>Alice</color><color=#FFFFFF>: hi there</color>", LastLine);
            // A received message plays exactly one clip at volume 0.3.
            Assert.Equal(0.3f, AudioSource.Played.Single().Volume);
            Assert.Equal(new[] { "hi there" }, Drawn);

            // Six seconds later the bubble is no longer drawn.
            host.Frame(6f);
            Assert.Empty(Drawn);
        }

        [Fact]
        public void SlashCommands_HelpConfigSetClearReset()
        {
            host.Type("/help");
            Assert.Contains("/help or /commands - Show this list", LastLine);
            Assert.Contains("- ChatCutDistance value - ", LastLine);
            var help = LastLine;
            host.Type("/commands");
            Assert.Equal(help, LastLine);

            host.Type("/config");
            Assert.Contains("- ChatCutDistance: 500", LastLine);

            // Setting names match case-insensitively, and the reply uses the declared spelling.
            host.Type("/set chatcutdistance 250");
            Assert.Contains("Set ChatCutDistance to 250", LastLine);
            Assert.Equal(250f, ChatConfig.ChatCutDistance.Value);

            host.Type("/clear");
            Assert.Empty(Lines);

            host.Type("/reset");
            Assert.Equal(500f, ChatConfig.ChatCutDistance.Value);
            Assert.Contains("Config reset to default values.", LastLine);
            // No slash command, including the failed ones, is ever sent as chat.
            Assert.Empty(SentWith(ExampleHost.ChatEvent));
        }

        [Fact]
        public void SlashCommands_ReportBadInput()
        {
            host.Type("/set ChatCutDistance abc");
            Assert.Contains("Invalid value 'abc' for ChatCutDistance. Expected value.", LastLine);
            // A value that fails to parse leaves the setting unchanged.
            Assert.Equal(500f, ChatConfig.ChatCutDistance.Value);
            host.Type("/set UseProximityChat maybe");
            Assert.Contains("Expected true/false.", LastLine);
            host.Type("/set NoSuchSetting 1");
            Assert.Contains("Unknown setting: NoSuchSetting.", LastLine);
            host.Type("/set ChatCutDistance");
            Assert.Contains("Usage: /set", LastLine);
            host.Type("/nope");
            Assert.Contains("Unknown command: /nope", LastLine);
            host.Type("/");
            // With an empty command name nothing stands between the slash and the next tag.
            Assert.Contains("Unknown command: /<", LastLine);
            Assert.Empty(SentWith(ExampleHost.ChatEvent));
        }

        [Fact]
        public void ModDetection_PingsAnswersAnnouncesOnceAndForgets()
        {
            int Announced() => Lines.Count(l => l.Contains("installed!"));
            int[] PingTargets() => SentWith(ExampleHost.ModPingEvent).Select(s => s.Target).ToArray();
            Assert.Equal(new[] { 2, 3 }, PingTargets());

            // Leaving forgets the players, and the next room is pinged a second after joining.
            PhotonNetwork.LeaveRoom();
            host.Frame();
            PhotonNetwork.JoinRoom(host.Remotes.ToArray());
            host.Frame();
            // At 0.8 s after joining no new pings have gone out; at 1.1 s both remotes have been
            // pinged again.
            host.Frame(0.8f);
            Assert.Equal(2, PingTargets().Length);
            host.Frame(0.3f);
            Assert.Equal(new[] { 2, 3, 2, 3 }, PingTargets());
            // By now there are two announcements, Alice's first.
            Assert.Equal(2, Announced());
            Assert.Contains("Alice has", Lines[0]);

            var info = new object[] { "Alice", "user-2", "1.0.0" };
            Deliver(Alice, ExampleHost.ModPingEvent, info);
            // A ping from Alice is answered with a pong to Alice alone, and since she is already
            // known the count stays at two.
            Assert.Equal(new[] { 2 }, SentWith(ExampleHost.ModPongEvent).Select(s => s.Target));
            Assert.Equal(2, Announced());

            // The patched Disconnect forgets the players before any frame sees the room left.
            var me = PhotonNetwork.LocalPlayer;
            PhotonNetwork.Disconnect();
            PhotonNetwork.Connect(me);
            PhotonNetwork.JoinRoom(host.Remotes.ToArray());
            Deliver(Alice, ExampleHost.ModPongEvent, info);
            // Because Disconnect forgot Alice with no frame in between, her pong after
            // reconnecting counts as new and raises the total to three.
            Assert.Equal(3, Announced());
        }

        [Fact]
        public void ChatLog_TrimsTimesOutAndEscapes()
        {
            ChatConfig.MaxMessageCount.Value = 2;
            ChatConfig.MessageTimeout.Value = 1f;
            host.Say(Alice, "one");
            host.Frame(0.6f);
            host.Say(Alice, "two");
            host.Say(Alice, "three");
            // With a cap of two, the third message pushes out "one".
            Assert.Equal(2, Lines.Count);
            Assert.Contains(": two<", Lines[0]);

            // The patched routine removes the oldest line after MessageTimeout, not the game's 5 s.
            host.Frame(0.4f);
            // One second after the first message a single line goes, leaving only "three".
            Assert.Contains(": three<", Lines.Single());

            // A player not in the scene's color table is shown in white, #FFFFFF.
            var eve = new Player(4, "<b>Eve", "user-4");
            PhotonNetwork.JoinRoom(host.Remotes.Append(eve).ToArray());
            host.Say(eve, "</color><color=red>x");
            // Each '<' in the name and the text gets a zero-width space after it, so tags are
            // shown as literal text instead of styling the log.
            Assert.Equal("<color=#FFFFFF><\u200Bb>Eve</color><color=#FFFFFF>: <\u200B/color><\u200Bcolor=red>x</color>", LastLine);
        }

        [Fact]
        public void Proximity_CutsDistortsAndShowsOutOfBoundsAsNear()
        {
            host.Far.transform.position = new Vector3(600f, 0f, 0f);
            // At 600 units, beyond the default cut of 500, the message is dropped with no line and
            // no sound.
            host.Say(Bob, "too far");
            Assert.Empty(Lines);
            Assert.Empty(AudioSource.Played);

            host.Far.transform.position = new Vector3(300f, 0f, 0f);
            // Seeding the engine random makes the distortion and its marks repeatable.
            UnityEngine.Random.InitState(1);
            host.Say(Bob, "can you hear me now");
            Assert.StartsWith("<color=#66FF66>Bob</color>", LastLine);
            Assert.Contains("~", LastLine);
            // At 300 units the bubble's alpha is about one third, compared to three decimals.
            Assert.Equal(1f / 3f, GUI.Drawn.Single().Color.a, 3);

            // A position this far out counts as likely out of bounds, so the message is shown
            // undistorted.
            host.Far.transform.position = new Vector3(300f, 0f, 10000f);
            host.Say(Bob, "parked");
            Assert.EndsWith(": parked</color>", LastLine);
        }

        [Fact]
        public void Proximity_AnonymousAboveNinetyFivePercentAndHiddenWhenFull()
        {
            host.Far.transform.position = new Vector3(101f, 0f, 0f);
            UnityEngine.Random.InitState(1);
            // Forty characters with 39 already marked give 39 / 40 = 97.5%, above 95%, so the
            // sender shows as ??? in white, the sound still plays and no bubble is drawn.
            host.Say(Bob, new string(Distortion.Mark, 39) + "a");
            Assert.StartsWith("<color=#FFFFFF>???</color>", LastLine);
            Assert.Single(AudioSource.Played);
            Assert.Empty(Drawn);

            // An all-mark message is fully distorted and adds no line.
            host.Say(Bob, "~~~~");
            Assert.Single(Lines);
        }

        [Fact]
        public void Proximity_DeadListenerSeesAllAndOwnMessagesAreNeverCut()
        {
            host.Far.transform.position = new Vector3(600f, 0f, 0f);
            host.Local.data.dead = true;
            ChatConfig.ShowAllMessagesWhenDead.Value = true;
            host.Say(Bob, "from afar");
            // A dead listener with ShowAllMessagesWhenDead sees a message from 600 units, past the
            // cut.
            Assert.EndsWith(": from afar</color>", LastLine);

            host.Local.data.dead = false;
            // Even a negative cut distance leaves the local player's own line in place.
            ChatConfig.ChatCutDistance.Value = -1f;
            host.Type("me");
            Assert.EndsWith(": me</color>", LastLine);
        }

        [Fact]
        public void Filters_HideMutedAndUnconsciousSenders()
        {
            Muting.IgnoredPlayers.Add(Alice);
            host.Say(Alice, "muted");
            Assert.Empty(Lines);
            // With HideMutedPlayerMessages off, a muted player's message is logged anyway.
            ChatConfig.HideMutedPlayerMessages.Value = false;
            host.Say(Alice, "heard anyway");
            Assert.Single(Lines);

            Muting.IgnoredPlayers.Clear();
            host.Near.data.fullyPassedOut = true;
            host.Say(Alice, "zzz");
            // A fully passed-out sender is hidden.
            Assert.Single(Lines);
            host.Near.data.dead = true;
            host.Say(Alice, "from beyond");
            // Once the same sender is also dead, the message shows again, so being dead outranks
            // being passed out.
            Assert.Equal(2, Lines.Count);
        }

        [Fact]
        public void Typing_DotsOnlyWithinFadeDistanceAndAlwaysCleared()
        {
            Deliver(Bob, ExampleHost.TypingEvent, new object[] { true });
            // Bob at 300 units is beyond the distance where dots appear.
            Assert.Empty(Drawn);

            Deliver(Alice, ExampleHost.TypingEvent, new object[] { true });
            Assert.Equal(new[] { "..." }, Drawn);
            Muting.IgnoredPlayers.Add(Alice);
            // The stop notice clears Alice's dots even after she is muted.
            Deliver(Alice, ExampleHost.TypingEvent, new object[] { false });
            Assert.Empty(Drawn);
        }

        [Fact]
        public void Events_TruncatedAndMalformedOrUnknownIgnored()
        {
            host.Say(Alice, new string('a', 450));
            // The 450-character message is cut to 300 characters.
            Assert.Contains(": " + new string('a', 300) + "</color>", LastLine);

            Deliver(Alice, ExampleHost.ChatEvent, new object[] { "Alice" });
            Deliver(Alice, ExampleHost.ChatEvent, "not an array");
            // Actor 9 has no player, so the event is injected directly; the next Deliver runs the
            // frame that handles it.
            PhotonNetwork.Deliver(9, ExampleHost.ChatEvent, new object[] { "Ghost", "boo" });
            Deliver(Alice, ExampleHost.ModPingEvent, new object[] { "Alice" });
            Deliver(Alice, ExampleHost.TypingEvent, new object[] { "yes" });
            // Each malformed or unknown event is ignored, so the only line is the truncated one.
            Assert.Single(Lines);
            Assert.Empty(SentWith(ExampleHost.ModPongEvent));
            Assert.DoesNotContain("...", Drawn);
        }

        [Fact]
        public void Distort_MarksEachNonSpaceCharacterWithTheRatioProbability()
        {
            // Each non-space character takes one draw and is marked when the draw is below 0.5: a
            // 0.1 marked, b 0.9 kept, c 0.2 marked, d 0.5 kept; the space takes no draw, or the
            // fifth Dequeue would throw on the empty queue.
            var draws = new Queue<float>(new[] { 0.1f, 0.9f, 0.2f, 0.5f });
            Assert.Equal("~b ~d", Distortion.Distort("ab cd", 0.5f, draws.Dequeue));
            // Two of the four non-space characters are marks, giving 0.5, so spaces do not count;
            // counting them would give 2 / 5 = 0.4.
            Assert.Equal(0.5f, Distortion.EffectiveDistortion("~b ~d"));
            Assert.Equal(0f, Distortion.DistortRatio(100f, 100f));
            Assert.False(Distortion.IsLikelyOutOfBounds(300f, 0f, 10f));
        }
    }
}
