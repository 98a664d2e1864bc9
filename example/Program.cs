// The start: loads the built plug-in the way the mod loader does, lets the game load content, starts a run
// with the plug-in's survivor as the local player and runs frames, pressing the keys asked.
// Usage: dotnet run --project example -- [--frames N] [--press KEY@F] [--hold KEY@F-G] [--enemy X,Y,Z] [--mouse X,Y@F] [--damage AMOUNT@F]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using NormeRix.Behemoth.Runtime010;
using RoR2;
using UnityEngine;

int frames = 120;
// Each entry is one key with an inclusive frame span: "--press Space@10" gives (Space, 10, 10) and
// "--hold W@5-40" gives (W, 5, 40). "--hold W@5" takes span[^1] as 5, so it also lasts only frame
// 5.
var held = new List<(KeyCode key, int from, int to)>();
var enemies = new List<Vector3>();
var mouse = new List<(Vector3 at, int frame)>();
var hits = new List<(float amount, int frame)>();
for (int i = 0; i < args.Length; i++)
{
    // Every option takes the next argument as its value, or "" at the end of the list; each case
    // that uses it increments i so the value is not read as an option.
    string value = i + 1 < args.Length ? args[i + 1] : "";
    switch (args[i])
    {
        case "--frames": frames = int.Parse(value); i++; break;
        case "--press":
        case "--hold":
            var parts = value.Split('@');
            var span = parts[1].Split('-').Select(int.Parse).ToArray();
            held.Add((Enum.Parse<KeyCode>(parts[0], true), span[0], args[i] == "--press" ? span[0] : span[^1]));
            i++; break;
        case "--enemy":
            var p = value.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            enemies.Add(new Vector3(p[0], p[1], p[2])); i++; break;
        case "--damage":
            var hit = value.Split('@'); hits.Add((float.Parse(hit[0], CultureInfo.InvariantCulture), int.Parse(hit[1]))); i++; break;
        case "--mouse":
            var m = value.Split('@');
            var xy = m[0].Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            mouse.Add((new Vector3(xy[0], xy[1], 0f), int.Parse(m[1]))); i++; break;
        // An unknown option ends the program with exit code 2 before the plug-in or the game is
        // loaded.
        default: Console.Error.WriteLine("unknown argument " + args[i]); return 2;
    }
}

string location = typeof(BehemothPlugin).Assembly.Location;
// The config file is the plug-in's GUID plus ".cfg", in a "config" folder beside the plug-in
// assembly.
string config = Path.Combine(Path.GetDirectoryName(location), "config", BehemothPlugin.Guid + ".cfg");
var plugin = PluginLoader.Load(typeof(BehemothPlugin), location, config);
HostLoop.Step();
GameHost.LoadContent();
var body = GameHost.StartRun("BehemothBody");
// Unity's bool conversion of an object is false for null or destroyed, so a run without a survivor
// is reported here rather than failing.
Console.WriteLine(body ? $"[game] run started with {body.name} at {body.transform.position}" : "[game] run started without a survivor body");
// Slot 0 is always the player and slots 1 onward are the enemies in "--enemy" order; health below
// is kept at the same indexes.
var watched = new List<CharacterBody> { body };
foreach (var at in enemies) { var enemy = GameHost.SpawnMonster(at); watched.Add(enemy); Console.WriteLine($"[game] enemy {enemy.name} at {at}"); }
var health = watched.Select(b => b.healthComponent.health).ToList();

// Chat lines already logged before the run are counted as seen, so only new lines are printed.
int chatSeen = Chat.Log.Count; string hud = "";
var buffs = new Dictionary<CharacterBody, string>();
for (int frame = 1; frame <= frames; frame++)
{
    // A key is down if any of its spans covers this frame, so overlapping entries for the same key
    // do not release each other: with "--press Space@3 --hold Space@1-5", frame 3 stays down.
    foreach (var key in held.Select(h => h.key).Distinct())
    {
        bool down = held.Any(h => h.key == key && frame >= h.from && frame <= h.to);
        // Mouse0 to Mouse6 become mouse button indexes 0 to 6 (Mouse2 is button 2); every other
        // key goes to the keyboard.
        if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6) Input.SetMouseButton(key - KeyCode.Mouse0, down);
        else Input.SetKey(key, down);
    }
    // Damage is applied before the frame's step, and only while the current body exists and is
    // alive; hits scheduled after death are dropped.
    foreach (var hit in hits.Where(h => h.frame == frame && body && body.healthComponent.alive))
    {
        body.healthComponent.TakeDamage(new DamageInfo { damage = hit.amount, position = body.corePosition });
        Console.WriteLine($"[game] f{frame}: the world hits {body.name} for {hit.amount}; health {body.healthComponent.health:0}/{body.healthComponent.fullHealth:0}");
    }
    // Several positions on the same frame are set in order, so the last one given wins.
    foreach (var move in mouse.Where(m => m.frame == frame)) Input.SetMousePosition(move.at);
    HostLoop.Step();
    var player = LocalUserManager.GetFirstLocalUser().cachedBody;
    // When the local player's body changes, slot 0 switches to the new body and its health
    // baseline is reset, so the swap is not reported as a health drop.
    if (player && player != body) { Console.WriteLine($"[game] f{frame}: the local player is now {player.name}"); body = watched[0] = player; health[0] = player.healthComponent.health; }
    for (; chatSeen < Chat.Log.Count; chatSeen++) Console.WriteLine($"[chat f{frame}] {Chat.Log[chatSeen]}");
    for (int w = 0; w < watched.Count; w++)
    {
        float now = watched[w] ? watched[w].healthComponent.health : 0f;
        // A drop is reported only if it exceeds 0.5 or reaches zero: 100 to 99.7 prints nothing,
        // 100 to 99 prints. A destroyed body reads as 0, and "(dead)" prints once because the
        // stored health is then 0.
        if (now < health[w] - 0.5f || now <= 0f && health[w] > 0f) Console.WriteLine($"[game] f{frame}: #{w} {(w == 0 ? "player" : "enemy")} health {health[w]:0} -> {now:0}{(now <= 0f ? " (dead)" : "")}");
        health[w] = now;
    }
    // The loop runs over a copy of the instance list taken with ToArray.
    foreach (var b in CharacterBody.readOnlyInstancesList.ToArray())
    {
        // The names of every buff the body holds, in catalog index order, joined into one string
        // for comparison.
        string now = string.Join(", ", Enumerable.Range(0, BuffCatalog.buffCount).Where(i => b.GetBuffCount((BuffIndex)i) > 0).Select(i => BuffCatalog.GetBuffDef((BuffIndex)i).name));
        // A body seen for the first time prints only if it has buffs; after that, it prints
        // whenever its buff string changes.
        if (buffs.TryGetValue(b, out var before) ? before != now : now != "") Console.WriteLine($"[game] f{frame}: {b.name} buffs: {(now == "" ? "none" : now)}");
        buffs[b] = now;
    }
    string text = string.Join(" | ", GUI.FrameText);
    // The HUD line prints only when its joined text differs from the last frame's.
    if (text != hud) Console.WriteLine($"[hud f{frame}] {text}");
    hud = text;
}
// The heading is read from the model's base transform when the body has a model locator, and from
// the body's transform otherwise.
if (body) Console.WriteLine($"[game] {body.name} at {body.transform.position}, hull facing {(body.modelLocator ? body.modelLocator.modelBaseTransform : body.transform).eulerAngles.y:0} deg");
// Destroying the object that holds the plug-in shuts the plug-in down before the program exits
// with code 0.
UnityEngine.Object.DestroyImmediate(plugin.gameObject);
Console.WriteLine($"[game] stopped after {frames} frames");
return 0;
