/*
 * Does the host's part that the game and BepInEx do in play: builds a scene with the game's
 * connection log, a camera, the local player's character and two remote players' characters, one
 * near and one about 300 units away, joins a room with them, loads the plug-in through the
 * loader and runs frames. The remote players' clients have the mod too, so each answers a ping
 * with a pong. The tests drive the plug-in through this same host.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TextChatMod.Example
{
    public sealed class ExampleHost
    {
        // The plug-in's event codes, as a remote client with the mod sends them.
        public const byte ChatEvent = 81, ModPingEvent = 82, ModPongEvent = 83, TypingEvent = 84;
        public const string ModVersion = "1.0.0";

        public readonly PlayerConnectionLog Log;
        public readonly Character Local, Near, Far;
        public readonly List<Player> Remotes = new List<Player>();
        private int answered;

        public ExampleHost(string configPath)
        {
            Engine.Reset();
            Muting.IgnoredPlayers.Clear();
            Paths.ConfigPath = configPath;
            Log = new GameObject("PlayerConnectionLog").AddComponent<PlayerConnectionLog>();
            new GameObject("Main Camera").AddComponent<Camera>();

            var me = new Player(1, "You", "user-1");
            Local = Spawn(me, 0f, new Color(0.2f, 0.6f, 1f, 1f));
            Near = Spawn(new Player(2, "Alice", "user-2"), 20f, new Color(1f, 0.4f, 0.4f, 1f));
            Far = Spawn(new Player(3, "Bob", "user-3"), 300f, new Color(0.4f, 1f, 0.4f, 1f));
            Character.localCharacter = Local;

            PhotonNetwork.Connect(me);
            PhotonNetwork.JoinRoom(Remotes.ToArray());
            Chainloader.Load(Assembly.Load("TextChatMod"));
            Frame();
        }

        private Character Spawn(Player owner, float x, Color color)
        {
            var character = new GameObject(owner.NickName).AddComponent<Character>();
            character.transform.position = new Vector3(x, 0f, 0f);
            character.photonView.Owner = owner;
            character.refs.customization!.PlayerColor = color;
            if (owner.ActorNumber != 1) Remotes.Add(owner);
            return character;
        }

        // Runs one frame, then lets each remote client answer the pings sent to it.
        public void Frame(float seconds = 0.1f)
        {
            Engine.Step(seconds);
            foreach (var (target, ev) in PhotonNetwork.Sent.Skip(answered).ToList())
            {
                var remote = Remotes.FirstOrDefault(p => p.ActorNumber == target);
                if (ev.Code == ModPingEvent && remote != null && PhotonNetwork.InRoom)
                    PhotonNetwork.Deliver(target, ModPongEvent, new object[] { remote.NickName, remote.UserId, ModVersion });
            }
            answered = PhotonNetwork.Sent.Count;
        }

        // Types a line into the chat box as the local player: ChatKey, the text, then Enter.
        public void Type(string line)
        {
            Input.Press(KeyCode.Return);
            Frame();
            Input.Type(line);
            Frame();
            Input.Press(KeyCode.Return);
            Frame();
        }

        // A chat message raised by a remote player's client.
        public void Say(Player remote, string message)
        {
            PhotonNetwork.Deliver(remote.ActorNumber, ChatEvent, new object[] { remote.NickName, message, remote.UserId, "False" });
            Frame();
        }

        public string Screen()
        {
            var lines = new List<string> { "--- connection log ---", Log.text };
            lines.AddRange(GUI.Drawn.Select(d => $"[drawn] \"{d.Text}\" at ({d.Position.x}, {d.Position.y}) opacity {d.Color.a:0.##}"));
            lines.AddRange(AudioSource.Played.Select(p => $"[sound] {p.Clip.name} ({p.Clip.length:0.##} s) at volume {p.Volume:0.##}"));
            AudioSource.Played.Clear();
            return string.Join("\n", lines);
        }
    }
}
