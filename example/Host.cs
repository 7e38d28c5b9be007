/*
 * Runs a console session around the plug-in. The constructor resets the shared engine, character,
 * transport and network state, attaches each [BepInPlugin] class from the JalnoNex assembly to its
 * own GameObject, then adds a cursor handler and the local player. Main passes each console line
 * to Do until input ends or a line reads quit. Do either changes game state directly or queues
 * input and runs one Frame so that OnGUI handles it. Unknown names and unparsable numbers print a
 * message instead of ending the session.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

// The host example: plays the mod loader (finds the [BepInPlugin] class and adds it to a
// GameObject), the engine (the frame loop of the engine stand-in) and the game (players, items,
// campfires, deaths) around the plug-in, one typed command at a time.
public sealed class Host
{
    /// <summary>
    /// Next actor number. Join places each player at x = 3 × this value before raising it, so Me is
    /// actor 1 at x = 3 and the next player is actor 2 at x = 6.
    /// </summary>
    int _nextActor = 1;
    int _fires;

    public Host(string root)
    {
        // Engine.Reset clears the scene but not Character.AllCharacters, so that list is cleared
        // too; a second Host then starts from an empty world.
        Engine.Reset();
        Character.AllCharacters.Clear();
        Transport.Sent.Clear();
        PhotonNetwork.IsMasterClient = true;
        GameHandler.IsOnIsland = false;
        // The item database is an asset: made once, like the plug-in's icon cache.
        if (ItemDatabase.Instance.Objects.Count == 0) MakeItems();

        // Must be set before the plug-in is added, because its base constructor builds the config
        // file path from GameRootPath and reads the file there.
        Paths.GameRootPath = root;
        // AddComponent creates the plug-in and runs its Awake at once, which is where the patches
        // are hooked on; each plug-in class gets a GameObject named after it.
        foreach (Type t in Assembly.Load("JalnoNex").GetTypes())
            if (t.IsDefined(typeof(BepInPlugin), false)) new GameObject(t.Name).AddComponent(t);
        foreach (MethodBase m in Harmony.GetAllPatchedMethods()) Console.WriteLine("patched " + m.DeclaringType.Name + "." + m.Name);

        // Frame calls its Update every frame, which locks and hides the cursor; the menu cursor
        // postfix undoes that while the menu is open.
        new GameObject("CursorHandler").AddComponent<CursorHandler>();
        Character me = Join("Me", false);
        me.IsLocal = true;
        me.gameObject.AddComponent<CharacterInput>();
    }

    // Made-up items, with ids and names from the plug-in's own lists.
    static void MakeItems()
    {
        // Every item is a prefab outside the scene, so Frame never updates it and
        // FindObjectsByType never finds it; only Instantiate puts copies into the scene.
        AddItem<Item>(0, "Airline Food", "Airline Food", Item.ItemTags.Consumable, Plain(new Color(0.9f, 0.8f, 0.5f)));
        AddItem<Item>(13, "Secret Item", "Secret Item", 0, null);
        AddItem<Item>(40, "C_Pawn_White", "Pawn", 0, null);
        AddItem<Item>(41, "Torn Page", "Torn Page", 0, null);
        AddItem<Item>(25, "FirstAidKit", "First-Aid Kit", Item.ItemTags.SuppliesHealth, Plain(new Color(0.9f, 0.2f, 0.2f)));
        AddItem<Item>(30, "EnergyDrink", "Energy Drink", Item.ItemTags.ExtendStamina, null);
        AddItem<Item>(35, "Berrynana Blue", "Berrynana", Item.ItemTags.Consumable, null);
        AddItem<Item>(36, "Berrynana Pink", "Berrynana", Item.ItemTags.Consumable, null);
        AddItem<Item>(91, "Berrynana Peel Blue", "Peel", 0, null);
        AddItem<Item>(65, "RopeSpool", "Spool", Item.ItemTags.Gameplay_Item, null);
        AddItem<Item>(1, "Anti-Rope Spool", "Spool", Item.ItemTags.Gameplay_Item, null);
        AddItem<Item>(20, "Warpsketball", "Warpsketball", 0, Ball());
        // Ids run from 6 to 9. The type is k + 1 because BackpackType starts with None, so
        // Backpack gets type 1 with four inner slots and Rocketpack gets type 4 with none.
        string[] packs = { "Backpack", "Fannypack", "Jetpack", "Rocketpack" };
        int[] slots = { 4, 2, 0, 0 };
        for (int k = 0; k < 4; k++)
        {
            Backpack bp = AddItem<Backpack>((ushort)(6 + k), packs[k], packs[k], Item.ItemTags.Gameplay_Item_Equip, k == 0 ? Plain(new Color(0.4f, 0.3f, 0.2f)) : null);
            bp.backpackType = (BackpackSlot.BackpackType)(k + 1);
            bp.slotCount = slots[k];
        }
    }

    /// <summary>
    /// Registers the prefab in Objects, which room instantiation searches by GameObject name, and
    /// in itemLookup by id; a repeated id replaces the lookup entry, but both prefabs stay in
    /// Objects.
    /// </summary>
    static T AddItem<T>(ushort id, string name, string uiName, Item.ItemTags tags, Texture2D icon) where T : Item
    {
        T item = new GameObject(name, false).AddComponent<T>();
        item.itemID = id;
        item.itemTags = tags;
        item.UIData = new ItemUIData { itemName = uiName, icon = icon };
        ItemDatabase.Instance.Objects.Add(item);
        ItemDatabase.Instance.itemLookup[id] = item;
        return item;
    }

    static Texture2D Plain(Color c)
    {
        Texture2D t = new Texture2D(4, 4);
        for (int i = 0; i < 16; i++) t.SetPixel(i % 4, i / 4, c);
        return t;
    }

    // An orange ball with dark seams on a transparent ground.
    static Texture2D Ball()
    {
        Texture2D t = new Texture2D(16, 16);
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
            {
                // Distances are measured from the centre at 7.5, 7.5. Pixels whose squared
                // distance exceeds 64 stay transparent, and those within 1 of the centre row or
                // column form the seams. Corner 0, 0 has 112.5 and is transparent; 7, 3 has dx
                // −0.5 and is a seam.
                float dx = x - 7.5f, dy = y - 7.5f;
                bool seam = Math.Abs(dx) < 1f || Math.Abs(dy) < 1f;
                t.SetPixel(x, y, dx * dx + dy * dy > 64f ? new Color(0f, 0f, 0f, 0f) : seam ? new Color(0.15f, 0.08f, 0.05f) : new Color(0.95f, 0.5f, 0.1f));
            }
        return t;
    }

    Character Join(string name, bool bot)
    {
        GameObject go = new GameObject(name);
        go.transform.position = new Vector3(3f * _nextActor, 0f, 0f);
        Character c = go.AddComponent<Character>();
        c.refs.view = go.AddComponent<PhotonView>();
        c.refs.view.Owner = new Photon.Realtime.Player { NickName = name, ActorNumber = _nextActor++ };
        c.characterName = name;
        c.isBot = bot;
        c.player = go.AddComponent<Player>();
        return c;
    }

    public static Character Find(string name)
    {
        // If names repeat, the first match wins. A miss throws ArgumentException, which Do catches
        // and prints.
        Character c = Character.AllCharacters.Find(x => x.characterName == name);
        if (c == null) throw new ArgumentException("no player named " + name);
        return c;
    }

    static string Name(ItemSlot s) { return s.IsEmpty() ? "-" : s.prefab.gameObject.name; }

    static void Inventory(Character c)
    {
        Player p = c.player;
        string line = c.characterName + ": pockets " + Name(p.itemSlots[0]) + " | " + Name(p.itemSlots[1]) + " | " + Name(p.itemSlots[2]) + "; back " + Name(p.backpackSlot);
        BackpackData bag;
        // Inner slots are listed only when the back item's instance data has a Backpack entry. The
        // prefab's slotCount decides how many of BackpackData's four slots are shown, so a
        // Fannypack shows two.
        if (!p.backpackSlot.IsEmpty() && p.backpackSlot.data.TryGetDataEntry(DataEntryKey.Backpack, out bag))
            for (int k = 0; k < ((Backpack)p.backpackSlot.prefab).slotCount; k++) line += (k == 0 ? ": " : " | ") + Name(bag.itemSlots[k]);
        Console.WriteLine(line);
    }

    // The back item is laid in the world that far ahead; its empty slot keeps the instance data.
    static void Drop(Character c, float metres)
    {
        BackpackSlot slot = c.player.backpackSlot;
        if (slot.IsEmpty()) { Console.WriteLine(c.characterName + " wears no back item"); return; }
        // The copy lands at the character's centre, 1 m above its position, plus metres along
        // world forward. Me at 3, 0, 0 dropping 2 m puts it at 3, 1, 2.
        GameObject go = UnityEngine.Object.Instantiate(slot.prefab.gameObject, c.Center + Vector3.forward * metres, Quaternion.identity);
        go.GetComponent<Item>().data = slot.data;
        slot.prefab = null;
        slot.backpackType = BackpackSlot.BackpackType.None;
        Console.WriteLine(c.characterName + " dropped the back item " + metres + " m away");
    }

    static void Click(string target)
    {
        // A two-word target that is not two numbers, such as a label with a space, falls through
        // to the text search below.
        string[] xy = target.Split(' ');
        float x, y;
        if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
        {
            Engine.Click(new Vector2(x, y));
            return;
        }
        // A button whose text or tooltip matches wins over any other control; otherwise the first
        // match in draw order wins. Only controls from the last Repaint count, and a rect 100, 50,
        // 80 × 20 is clicked at 140, 60.
        Engine.DrawnControl hit = Engine.Drawn.Find(d => d.kind == "button" && (d.text == target || d.tooltip == target))
            ?? Engine.Drawn.Find(d => d.text == target || d.tooltip == target);
        if (hit == null) throw new ArgumentException("nothing on screen shows " + target);
        Engine.Click(new Vector2(hit.rect.x + hit.rect.width / 2f, hit.rect.y + hit.rect.height / 2f));
    }

    // One command; input commands run one frame so that their effect shows.
    public void Do(string line)
    {
        // Splits off the command word at the first space only. a always has at least one element,
        // so an empty arg gives a[0] = "" rather than an index error.
        string[] w = line.Trim().Split(new[] { ' ' }, 2);
        string arg = w.Length > 1 ? w[1].Trim() : "";
        string[] a = arg.Split(' ');
        float metres;
        try
        {
            switch (w[0])
            {
                case "": break;
                case "host": PhotonNetwork.IsMasterClient = true; break;
                case "client": PhotonNetwork.IsMasterClient = false; break;
                case "island": GameHandler.IsOnIsland = true; break;
                case "lobby": GameHandler.IsOnIsland = false; break;
                case "join": Join(a[0], a.Length > 1 && a[1] == "bot"); break;
                // Rounded to whole 0.05 s frames: "wait 1" runs 20 frames and "wait 0.02" runs
                // none.
                case "wait": Engine.Wait(float.Parse(arg, CultureInfo.InvariantCulture)); break;
                // Key names match case-blind, as in "key f1". Press queues the key for the next
                // frame, and the Frame run here handles it and then clears the held keys.
                case "key": Engine.Press((KeyCode)Enum.Parse(typeof(KeyCode), arg, true)); Engine.Frame(); break;
                case "click": Click(arg); Engine.Frame(); break;
                case "type": Engine.Type(arg); Engine.Frame(); break;
                case "screen":
                    foreach (Engine.DrawnControl d in Engine.Drawn) Console.WriteLine(d);
                    Console.WriteLine("cursor " + Cursor.lockState + (Cursor.visible ? ", shown" : ", hidden"));
                    break;
                case "light": new GameObject("Campfire " + ++_fires).AddComponent<Campfire>().Light_Rpc(true); break;
                // Calls the game's methods directly so that any postfix patched onto them sees the
                // change.
                case "die": Find(arg).RPCA_Die(); break;
                case "zombify": Find(arg).RPCA_Zombify(); break;
                // The flags are set back directly with no RPC, so no patched method runs on a
                // revive.
                case "revive":
                    Character r = Find(arg);
                    r.data.dead = r.data.zombified = false;
                    r.data.fullyConscious = true;
                    break;
                // The distance defaults to 1 m when it is missing or not a number.
                case "drop": Drop(Find(a[0]), a.Length > 1 && float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out metres) ? metres : 1f); break;
                case "inv": Inventory(Find(arg)); break;
                default: Console.WriteLine("unknown command: " + w[0]); break;
            }
        }
        catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
        {
            // Only these kinds are printed, and the session goes on; any other exception leaves Do
            // and ends Main.
            Console.WriteLine(e.Message);
        }
    }

    static void Main(string[] args)
    {
        string root = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
        Host host = new Host(root);
        Console.WriteLine("config folder: " + Paths.ConfigPath);
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit") host.Do(line);
    }
}
