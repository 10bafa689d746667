// The example host: does the mod loader's part and the game's. It adds Plugin to the loader's
// object as the loader does, builds the game scene and spawns the player, then reads one command
// a line from standard input, runs frames and prints what a player would see.
using System;
using System.Globalization;
using System.Linq;
using Calvavex.CameraSuite;
using UnityEngine;
using Terminal = System.Console;

const string Help = "commands: key K [MOD..] | hold K.. [N] | scroll V | mouse DX DY | click X Y | drag X1 Y1 X2 Y2 | frames N | "
    + "damage N | die | spawn | logout | equip bow|sword|helmet | attack | slope DEG | open|close console|textinput|menu|map|maptext|inventory|station|place | show";

// Adding the plugin before Game means its Awake binds the config and applies the patches before
// Game's Awake builds the camera, HUD and inventory and spawns the first player. That first player
// therefore already runs patched code.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
new GameObject("_GameMain").AddComponent<Game>();
Terminal.WriteLine("The player has spawned. " + Help);
// Counts the MessageHud messages printed so far; PrintMessages prints only the ones past this
// count and then raises it.
int messagesSeen = 0;
Settle();
PrintMessages();

string line;
// Runs until standard input ends, so a piped file of commands plays through and the program exits.
while ((line = Terminal.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines starting with # are skipped without an echo, so a command file can
    // carry notes.
    if (words.Length == 0 || words[0].StartsWith("#")) continue;
    Terminal.WriteLine("> " + line.Trim());
    // A bad number, an unknown key, item or thing to open, or a missing word is reported and the
    // loop goes on. Any other exception ends the program.
    try { Run(words); }
    catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException) { Terminal.WriteLine($"cannot read '{line.Trim()}': {e.Message}"); }
    // Runs after a failed command too, so messages raised before the failure are still shown.
    PrintMessages();
}

void Run(string[] w)
{
    // Taken before the switch. The player check below uses Unity's bool test, which is false both
    // for no player and for a destroyed one.
    Player player = Player.m_localPlayer;
    switch (w[0])
    {
        case "key":
            // The first key counts as pressed this frame and the rest as held. For example, key F8
            // LeftControl presses F8 with LeftControl down, for one frame.
            Input.KeysDown.Add(Key(w[1]));
            foreach (string modifier in w.Skip(2)) Input.KeysHeld.Add(Key(modifier));
            Engine.Frame();
            break;
        case "hold":
            // A last word that reads as an integer is the frame count. hold W LeftShift 30 holds
            // both keys for 30 frames, hold W holds it for one frame, and hold 5 runs five frames
            // with no key held.
            bool counted = int.TryParse(w[^1], out int n);
            KeyCode[] keys = w.Skip(1).Take(w.Length - (counted ? 2 : 1)).Select(Key).ToArray();
            // A count of 0 or below runs no frame and holds nothing.
            for (int i = 0; i < (counted ? n : 1); i++) { Input.KeysHeld.UnionWith(keys); Engine.Frame(); }
            break;
        case "scroll": Engine.Scroll(Number(w[1])); break;
        case "mouse":
            // Player.Update adds Mouse X to the yaw and subtracts Mouse Y from the pitch, keeping
            // the pitch within -89 to 89 degrees.
            Input.Axes["Mouse X"] = Number(w[1]);
            Input.Axes["Mouse Y"] = Number(w[2]);
            Engine.Frame();
            break;
        case "click": Engine.Click(Number(w[1]), Number(w[2])); break;
        case "drag": Engine.Drag(Number(w[1]), Number(w[2]), Number(w[3]), Number(w[4])); break;
        // A count of 0 or less runs no frame.
        case "frames": for (int i = int.Parse(w[1]); i > 0; i--) Engine.Frame(); break;
        // Spawning makes the new player m_localPlayer. The ten frames after a spawn or logout let
        // the game and the mod react before the next command.
        case "spawn": Game.instance.SpawnPlayer(); Settle(); break;
        case "logout": Game.instance.Logout(); Settle(); break;
        // Runs no frame, so the new slope is first seen by the next command that runs one.
        case "slope": Physics.GroundSlope = Number(w[1]); break;
        // Open and close only set state and run no frame; the change shows from the next
        // frame-running command.
        case "open": case "close": Open(w[1], w[0] == "open"); break;
        case "show": Show(); break;
        case "damage": case "die": case "equip": case "attack":
            if (!player) { Terminal.WriteLine("there is no player: spawn one first"); break; }
            if (w[0] == "damage") player.Damage(new HitData { m_damage = Number(w[1]) });
            // Damage equal to the current health takes it to exactly 0, which Damage's <= 0 test
            // treats as death. Player.OnDeath then destroys the player, and later commands need
            // spawn.
            if (w[0] == "die") player.Damage(new HitData { m_damage = player.m_health });
            // The word is both the item's name and, through Item, its type. A helmet is attached
            // under the head's Helmet_attach joint; a bow or sword becomes the right-hand weapon.
            if (w[0] == "equip") player.EquipItem(new ItemDrop.ItemData { m_shared = { m_name = w[1], m_itemType = Item(w[1]) } });
            // Player.Update starts an attack when Mouse0 goes down: a projectile with a bow in
            // hand, a horizontal swing otherwise.
            if (w[0] == "attack") Input.KeysDown.Add(KeyCode.Mouse0);
            Engine.Frame();
            break;
        default: Terminal.WriteLine($"unknown command '{w[0]}'; " + Help); break;
    }
}

// Sets the flags and fields that the game's IsVisible, IsOpen, InTextInput, InPlaceMode and
// GetCurrentCraftingStation return. An unknown name throws the ArgumentException that the command
// loop reports.
void Open(string what, bool open)
{
    switch (what)
    {
        case "console": Console.m_visible = open; break;
        case "textinput": TextInput.m_visible = open; break;
        case "menu": Menu.m_visible = open; break;
        case "map": Minimap.m_open = open; break;
        case "maptext": Minimap.m_inTextInput = open; break;
        // The inventory's open state is the Animator's visible bool, not a field.
        case "inventory": InventoryGui.instance.GetComponent<Animator>().SetBool("visible", open); break;
        // Each open gives the player a crafting station on a new Workbench object, and close
        // clears the reference. Without a player, neither does anything.
        case "station": if (Player.m_localPlayer) Player.m_localPlayer.m_currentStation = open ? new GameObject("Workbench").AddComponent<CraftingStation>() : null; break;
        case "place": if (Player.m_localPlayer) Player.m_localPlayer.m_placeMode = open; break;
        default: throw new ArgumentException($"nothing called '{what}' opens");
    }
}

void Show()
{
    GameCamera game = GameCamera.instance;
    Camera camera = game.GetComponent<Camera>();
    Terminal.WriteLine($"mode: {Plugin.CurrentMode} (cycle: {string.Join(", ", Plugin.AllowedModes)})");
    // The distance is read from GameCamera's private m_distance through the field Plugin.Awake
    // looked up. Invariant formatting keeps '.' as the decimal mark.
    Terminal.WriteLine($"camera: {(game.enabled ? "" : "off, ")}position {camera.transform.position} rotation {camera.transform.eulerAngles} "
        + Invariant($"fov {camera.fieldOfView:0.##} near {camera.nearClipPlane:0.###} distance {Plugin.GameCameraDistanceField.GetValue(game):0.###} ")
        + $"(limits {game.m_minDistance} to {game.m_maxDistance}) shoulder offset {game.m_3rdOffset}");
    Terminal.WriteLine($"screen drawn by: {Engine.ScreenImage}");
    Player p = Player.m_localPlayer;
    if (p)
    {
        // Jaw and Helmet_attach are the bones Game.SpawnPlayer puts under the head.
        Transform head = p.m_head, jaw = head.Find("Jaw"), helmetJoint = head.Find("Helmet_attach");
        // Each child of the helmet joint is an attached helmet, so an empty join means none is
        // attached.
        string helmets = string.Join(", ", helmetJoint.Cast<Transform>().Select(h => h.name + (h.gameObject.activeSelf ? " shown" : " hidden")));
        Terminal.WriteLine($"player: position {p.transform.position} health {p.m_health} SetVisible {p.m_visible} "
            + $"body {(p.GetVisual().transform.Find("body").GetComponent<SkinnedMeshRenderer>().enabled ? "shown" : "hidden")} "
            + $"head scale {head.localScale} jaw scale {jaw.localScale} helmet joint at {helmetJoint.position}: {(helmets == "" ? "empty" : helmets)}");
        Terminal.WriteLine($"right hand: {p.m_rightItemTransform.localPosition} weapon {p.GetCurrentWeapon()?.m_shared.m_name ?? "none"}");
        Attack a = p.m_currentAttack;
        // m_currentAttack keeps the last attack started. This prints nothing before the first
        // attack and repeats that attack until the next.
        if (a != null) Terminal.WriteLine($"last attack: {a.m_attackType} height {a.m_attackHeight}"
            + (a.m_meleeOrigin ? $" melee from {a.m_meleeOrigin.name} towards {a.m_meleeDir}" : ""));
    }
    else Terminal.WriteLine("player: none");
    Terminal.WriteLine($"hud: {(Hud.instance.gameObject.activeSelf ? "shown" : "hidden")}, ship controls at {Hud.instance.m_shipControlsRoot.transform.position}; "
        + $"cursor {Cursor.lockState}{(Cursor.visible ? ", visible" : ", hidden")}");
    // These objects are found by name, so the mod must create them under exactly these names. A
    // missing or disabled letterbox prints none.
    Canvas letterbox = GameObject.Find("CameraSuite_Letterbox")?.GetComponent<Canvas>();
    Terminal.WriteLine("letterbox: " + (letterbox && letterbox.enabled ? string.Join(", ", letterbox.transform.Cast<Transform>().Select(bar =>
        $"{bar.name} {bar.GetComponent<RectTransform>().anchorMin} to {bar.GetComponent<RectTransform>().anchorMax} {bar.GetComponent<UnityEngine.UI.Image>().color}")) : "none"));
    Light light = GameObject.Find("CameraSuite_Headlight")?.GetComponent<Light>();
    Terminal.WriteLine("headlight: " + (light ? $"{(light.enabled ? "on" : "off")} at {light.transform.position} intensity {light.intensity} range {light.range} {light.color}" : "none"));
    Camera free = GameObject.Find("CameraSuite_FreeCam")?.GetComponent<Camera>();
    Terminal.WriteLine("free camera: " + (free && free.enabled ? $"on at {free.transform.position} rotation {free.transform.eulerAngles}" : "off"));
    Terminal.WriteLine("settings panel: " + (CameraSuiteGUI.IsOpen ? "open" : "closed"));
    // Centre points are printed because click X Y takes a point; a slider also gets its x range
    // for drag. For example, a slider at x 100, y 40, 200 wide and 20 high prints at 200,50 (x 100
    // to 300).
    foreach (DrawnControl c in GUI.Drawn.Where(c => c.visible))
        Terminal.WriteLine($"  {c.kind,-7} {c.text} {c.value}".TrimEnd() + Invariant($"  at {c.rect.x + c.rect.width / 2:0},{c.rect.y + c.rect.height / 2:0}")
            + (c.kind == "slider" ? Invariant($" (x {c.rect.x:0} to {c.rect.x + c.rect.width:0})") : ""));
    int hidden = GUI.Drawn.Count(c => !c.visible);
    if (hidden > 0) Terminal.WriteLine($"  ({hidden} more controls are scrolled out of view: scroll over the panel to reach them)");
}

// The game runs on for a moment after a spawn, as a player would see it.
static void Settle()
{
    for (int i = 0; i < 10; i++) Engine.Frame();
}

void PrintMessages()
{
    // Skip(messagesSeen) leaves out messages already printed, so each message appears once.
    foreach (string message in MessageHud.Messages.Skip(messagesSeen)) Terminal.WriteLine("[message] " + message);
    messagesSeen = MessageHud.Messages.Count;
}

// Key names match case-insensitively, so leftshift gives LeftShift; an unknown name throws
// ArgumentException.
static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
// Reads in the invariant culture, so 0.5 means the same whatever the system's locale.
static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
static string Invariant(FormattableString text) => FormattableString.Invariant(text);

// sword maps to OneHandedWeapon; any other word throws, which the command loop reports.
static ItemDrop.ItemData.ItemType Item(string name) => name switch
{
    "bow" => ItemDrop.ItemData.ItemType.Bow,
    "helmet" => ItemDrop.ItemData.ItemType.Helmet,
    "sword" => ItemDrop.ItemData.ItemType.OneHandedWeapon,
    _ => throw new ArgumentException($"no item '{name}': bow, sword or helmet"),
};
