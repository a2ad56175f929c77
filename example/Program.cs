/*
 * Example: loads the plug-in as the game would and reads chat from standard input. Each line is
 * typed into the chat box by the local player, so slash commands work too; a line that starts
 * with a remote player's name and a colon ("Alice: hi") is sent by that player's client instead.
 * After each line it prints the connection log, the speech bubbles drawn and the sounds played.
 */
using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using TextChatMod.Example;

var host = new ExampleHost(Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"));
// The mod ping goes out a second after the room is joined.
host.Frame(1.5f);
host.Frame();
Console.WriteLine(host.Screen());

string? line;
while ((line = Console.ReadLine()) != null)
{
    int colon = line.IndexOf(':');
    var remote = colon > 0 ? host.Remotes.FirstOrDefault(p => p.NickName == line.Substring(0, colon)) : null;
    if (remote != null) host.Say(remote, line.Substring(colon + 1).Trim());
    else host.Type(line);
    Console.WriteLine(host.Screen());
}

PhotonNetwork.Disconnect();
host.Frame();
Console.WriteLine("Disconnected.");
