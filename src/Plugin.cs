using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

namespace JalnoNex
{
    // Hands a chosen starter kit + a back item to players when the run starts.
    // Everything visible lives in the F5 window: toggle the kit, pick what it
    // contains, and hand it to a chosen player.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "jalnonex.peak.kit";
        public const string PluginName = "JalnoNex";
        public const string PluginVersion = "1.0.0";

        internal static Plugin Instance;

        ConfigEntry<KeyCode> _menuKey;
        ConfigEntry<bool> _kitEnabled, _giveBackpack, _repeatCampfire, _rekitRevive;
        ConfigEntry<int> _backpackKind;
        readonly ConfigEntry<int>[] _pocketCfg = new ConfigEntry<int>[3];
        readonly ConfigEntry<int>[] _packCfg = new ConfigEntry<int>[4];

        const int CFG_ID0 = -1; // cfg value for item id 0

        static ConfigDescription Hidden(string text)
        {
            return new ConfigDescription(text, null, "Hidden");
        }

        KeyCode MenuKey
        {
            // KeyCode.None or an unbound entry falls back to F5.
            get { return _menuKey != null && _menuKey.Value != KeyCode.None ? _menuKey.Value : KeyCode.F5; }
        }

        internal bool MenuOpen
        {
            get { return _show; }
        }

        void Hook(Harmony h, MethodInfo target, Type prefixType, Type postfixType)
        {
            // A missing target only disables that hook, and the others are still patched.
            if (target == null) { Logger.LogWarning("hook target missing - that part is off, everything else runs"); return; }
            try
            {
                // Looks up methods named Prefix and Postfix on the given types. One type may
                // supply both.
                HarmonyMethod pre = prefixType != null ? new HarmonyMethod(prefixType.GetMethod("Prefix")) : null;
                HarmonyMethod post = postfixType != null ? new HarmonyMethod(postfixType.GetMethod("Postfix")) : null;
                h.Patch(target, pre, post);
            }
            catch (Exception e) { Logger.LogWarning("hook " + target.Name + " failed: " + e.Message); }
        }

        void Awake()
        {
            Instance = this;
            _menuKey = Config.Bind("Hotkey", "Menu Key", KeyCode.F5, "Opens and closes the JalnoNex menu.");
            _kitEnabled = Config.Bind("StarterKit", "KitEnabled", true, Hidden("Hand out the starter kit (host only)."));
            _giveBackpack = Config.Bind("StarterKit", "GiveBackpack", true, Hidden("Give and equip a back item. If false, the backpack slots are ignored."));
            // The range keeps the value within 1..4, and PackType clamps it again.
            _backpackKind = Config.Bind("StarterKit", "BackpackKind", 1, new ConfigDescription("Which back item: 1 = Backpack, 2 = Fannypack, 3 = Jetpack, 4 = Rocketpack. Jetpack and Rocketpack carry no items.", new AcceptableValueRange<int>(1, 4), "Hidden"));
            _repeatCampfire = Config.Bind("StarterKit", "RepeatOnCampfire", false, Hidden("Hand the kit out again whenever a campfire is lit."));
            _rekitRevive = Config.Bind("StarterKit", "AutoRekitRevive", false, Hidden("Hand the kit out again after a revive, once the player is awake."));
            for (int i = 0; i < 3; i++)
                _pocketCfg[i] = Config.Bind("StarterKit", "PocketSlot" + (i + 1) + "ItemID", 0, Hidden("Item id for pocket slot " + (i + 1) + " (0 = empty, -1 = Airline Food, whose real id is 0)."));
            for (int k = 0; k < 4; k++)
                _packCfg[k] = Config.Bind("StarterKit", "BackpackSlot" + (k + 1) + "ItemID", 0, Hidden("Item id for backpack slot " + (k + 1) + " (0 = empty, -1 = Airline Food, whose real id is 0)."));
            Harmony h = new Harmony(PluginGuid);
            Hook(h, AccessTools.Method(typeof(Campfire), "Light_Rpc"), null, typeof(CampfirePatch));
            foreach (string m in new string[] { "RPCA_Die", "RPCA_SetDead", "RPCA_Zombify" })
                Hook(h, AccessTools.Method(typeof(Character), m), null, typeof(DownPatch));
            Hook(h, AccessTools.Method(typeof(CharacterInput), "Sample", new Type[] { typeof(bool) }), typeof(MenuInputPatch), typeof(MenuInputPatch));
            Hook(h, AccessTools.Method(typeof(CursorHandler), "Update"), null, typeof(MenuCursorPatch));
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded. Menu key: " + MenuKey);
        }

        // ------------------------------------------------------------------
        // Starter kit - shortly after a run begins the host hands every
        // awake, conscious player the chosen items. The host keeps scanning
        // all run (late joiners), remembering who was served so nobody gets
        // dealt twice.
        // ------------------------------------------------------------------

        const float SCAN_INTERVAL = 5f;
        const float FRAME_BUDGET = 0.08f;
        const float BACKPACK_NEARBY = 10f;
        const int PER_TICK = 4;
        const int PER_TICK_REKIT = 2;
        const float JOIN_DELAY = 5f;   // grace period before a player is served
        const float BACKLOG_INTERVAL = 0.5f; // drip between players after a fire/revive rearm

        readonly HashSet<int> _served = new HashSet<int>();
        readonly Dictionary<int, float> _eligibleSince = new Dictionary<int, float>();
        readonly HashSet<int> _awaitRevive = new HashSet<int>();
        const float CAMPFIRE_DELAY = 5f;
        readonly List<Campfire> _litFires = new List<Campfire>();
        readonly HashSet<Guid> _bpSkipSeen = new HashSet<Guid>();
        float _toggleAt = -10f; // some input rigs fire twice, which would open+close in one frame

        float _nextScan, _rearmAt;
        bool _wasOnIsland, _dripping;

        void Update()
        {
            if (Input.GetKeyDown(MenuKey))
                ToggleMenu();

            // Real time, so the scan clock is not affected by Time.timeScale.
            float now = Time.realtimeSinceStartup;
            if (now >= _nextScan)
            {
                // This is set before KitScan so that KitScan can overwrite it with the shorter
                // backlog interval.
                _nextScan = now + SCAN_INTERVAL;
                KitScan(now);
            }
        }

        void KitScan(float now)
        {
            try
            {
                if (_kitEnabled == null || !_kitEnabled.Value) return;
                // Only the master client hands out kits. Other clients keep their scan clock but
                // do nothing.
                if (!PhotonNetwork.IsMasterClient) return;
                // A throw here counts as being off the island.
                bool onIsland = false; try { onIsland = GameHandler.IsOnIsland; } catch { onIsland = false; }
                // Clearing the flag makes the next island arrival count as a new run.
                if (!onIsland) { _wasOnIsland = false; return; }
                // Entering the island starts a new run, so earlier servings and pending revives
                // are forgotten. Join timestamps are kept.
                if (!_wasOnIsland) { _wasOnIsland = true; _served.Clear(); _awaitRevive.Clear(); Logger.LogInfo("run started - starter kit is available to everyone"); }
                // When the grace window ends, every actor becomes unserved again and the drip
                // starts, handing out PER_TICK_REKIT kits per scan.
                if (_rearmAt > 0f && now >= _rearmAt) { _rearmAt = 0f; _dripping = true; _served.Clear(); }
                if (_rearmAt > 0f) return; // campfire/revive grace window

                List<Character> all = Character.AllCharacters;
                if (all == null) return;

                // While dripping, wait out frames that are already slow.
                if (_dripping && Time.unscaledDeltaTime > FRAME_BUDGET) { _nextScan = now + BACKLOG_INTERVAL; return; }

                int budget = _dripping ? PER_TICK_REKIT : PER_TICK, given = 0;
                bool pending = false;
                for (int i = 0; i < all.Count; i++)
                {
                    Character c = all[i];
                    if (c == null || c.isBot || c.data == null || c.data.dead || !c.data.fullyConscious) continue;
                    if (c.refs == null || c.refs.view == null) continue;
                    try
                    {
                        // Players who carry someone or are being carried are skipped. If this
                        // check throws, the player is not skipped.
                        if (c.data.carrier != null || c.data.carriedPlayer != null) continue;
                    }
                    catch { }
                    int actor = c.refs.view.OwnerActorNr;
                    if (_served.Contains(actor)) continue;
                    pending = true;
                    // During a drip everyone except revived players is served at once. Revived
                    // players, and everyone on ordinary scans, wait JOIN_DELAY from when they were
                    // first seen eligible.
                    if (!_dripping || _awaitRevive.Contains(actor))
                    {
                        float since;
                        // The timestamp map is capped at 200 actors. Clearing it restarts the
                        // JOIN_DELAY wait for everyone still unserved.
                        if (!_eligibleSince.TryGetValue(actor, out since)) { if (_eligibleSince.Count > 200) _eligibleSince.Clear(); _eligibleSince[actor] = now; since = now; }
                        if (now - since < JOIN_DELAY) continue;
                    }
                    // Only a successful hand-out marks the actor served. A false result leaves
                    // them for the next scan.
                    if (GiveKit(c)) { _served.Add(actor); _awaitRevive.Remove(actor); }
                    // Failed hand-outs count against the budget too. The next scan is pulled in to
                    // BACKLOG_INTERVAL, so the rest follow after 0.5 s instead of 5 s.
                    if (++given >= budget) { _nextScan = now + BACKLOG_INTERVAL; return; }
                }
                // Whole roster served: the drip is over.
                if (!pending) _dripping = false;
            }
            catch (Exception e) { Logger.LogError("KitScan failed: " + e.Message); }
        }

        internal void OnCampfireLit(Campfire fire, bool updateSegment)
        {
            try
            {
                // Each fire rearms once. Only the last 16 lit fires are remembered, and the oldest
                // is dropped first.
                if (fire == null || _litFires.Contains(fire)) return;
                _litFires.Add(fire);
                if (_litFires.Count > 16) _litFires.RemoveAt(0);
                // Only the host rearms, with both options on, and only when the caller passes
                // updateSegment. Another fire lit within the delay pushes the rearm back by a
                // further 5 s.
                if (updateSegment && _repeatCampfire.Value && _kitEnabled.Value && PhotonNetwork.IsMasterClient)
                    _rearmAt = Time.realtimeSinceStartup + CAMPFIRE_DELAY;
            }
            catch { }
        }

        internal void OnCharacterDown(Character c)
        {
            try
            {
                if (_rekitRevive == null || !_rekitRevive.Value || !_kitEnabled.Value) return;
                if (!PhotonNetwork.IsMasterClient || c == null) return;
                try { if (c.isBot || c.isZombie || c.isScoutmaster) return; } catch { return; } // only real players revive
                if (c.data == null || (!c.data.dead && !c.data.zombified)) return; // a downed player is not dead/zombie, so this misses those
                if (c.refs == null || c.refs.view == null) return;
                int actor = c.refs.view.OwnerActorNr;
                // Dropping the timestamp makes the JOIN_DELAY wait start fresh once the player is
                // next seen awake and conscious.
                _eligibleSince.Remove(actor);
                // Marks the actor so the wait still applies during a drip.
                _awaitRevive.Add(actor);
                // Unserving lets the next scan hand the kit out again.
                _served.Remove(actor);
                // KitScan hands the kit out again once the player is awake and conscious.
            }
            catch (Exception e) { Logger.LogError("OnCharacterDown failed: " + e.Message); }
        }

        /// <summary>
        /// Hands the kit to one player: equips the back item if wanted, adds
        /// the rest to the three pockets and the back item's slots, syncs the
        /// inventory and places whatever did not fit in front of the player.
        /// Returns false when the character has no player.
        /// </summary>
        bool GiveKit(Character c)
        {
            try
            {
                Player p = c != null ? c.player : null;
                if (p == null) return false;
                bool wantBack = _giveBackpack.Value;

                // Everything whose slot already held something else.
                List<Item> spill = new List<Item>();
                // The back item goes on first because AddBackpackItems returns early while the
                // back slot is empty.
                if (wantBack) EquipBackpack(p, c);
                AddPockets(p, spill);
                if (wantBack) AddBackpackItems(p, spill);
                // The inventory is synced once, after all slots have changed and before the spill
                // is spawned as separate world items.
                Sync(p);
                PlaceInFront(c, spill);

                string spilled = spill.Count > 0 ? " (" + spill.Count + " placed in front - their slot held something else)" : "";
                Logger.LogInfo("handed the starter kit to " + PlainName(SafeName(c)) + spilled);
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError("GiveKit failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Back item for a player with an empty back slot. If the last one is
        /// still lying nearby, none is handed out, so the player picks the old
        /// one up instead of ending up with a duplicate.
        /// </summary>
        void EquipBackpack(Player p, Character c)
        {
            try
            {
                // A worn back item is kept, and only an empty back slot gets a new one.
                // AddBackpackItems still fills the worn item's slots.
                if (p.backpackSlot == null || p.backpackSlot.backpackType != BackpackSlot.BackpackType.None) return;

                Guid oldGuid = Guid.Empty;
                // The guid left in the empty slot's data is matched against loose items in the
                // world.
                try { if (p.backpackSlot.data != null) oldGuid = p.backpackSlot.data.guid; } catch { }
                if (oldGuid != Guid.Empty)
                {
                    Item loose = WorldItemWithGuid(oldGuid);
                    if (loose != null)
                    {
                        float dist = float.MaxValue;
                        try { dist = Vector3.Distance(loose.transform.position, c.Center); } catch { }
                        // Within BACKPACK_NEARBY (10 m) nothing is equipped. The pocket step still
                        // runs and the player still counts as served.
                        if (dist <= BACKPACK_NEARBY)
                        {
                            // This logs once per guid while the item stays nearby.
                            if (_bpSkipSeen.Add(oldGuid))
                                Logger.LogInfo("no backpack handed out - the last one is lying " + dist.ToString("F0") + " m away");
                            return; // walk over and grab it
                        }
                        // Once the item is farther than 10 m, the log can fire again if it comes
                        // back within range.
                        _bpSkipSeen.Remove(oldGuid);
                    }
                }

                // The instance data is registered with the handler before it is put in the slot.
                ItemInstanceData bpData = new ItemInstanceData(Guid.NewGuid());
                ItemInstanceDataHandler.AddInstanceData(bpData);

                BackpackSlot.BackpackType want = PackType();
                Backpack bpPrefab = PackPrefab(want);
                if (bpPrefab != null)
                {
                    p.backpackSlot.backpackType = bpPrefab.backpackType;
                    p.backpackSlot.SetItem(bpPrefab, bpData);
                }
                else if (SlotDataSetter != null)
                {
                    try { SlotDataSetter.Invoke(p.backpackSlot, new object[] { bpData }); }
                    catch { return; }
                    p.backpackSlot.backpackType = BackpackSlot.BackpackType.Backpack;
                }
                else
                {
                    // With no prefab and no setter, the back slot stays empty.
                    return;
                }

                // AddBackpackItems reads the item slots from this Backpack data entry and returns
                // without it.
                BackpackData bpDataEntry;
                if (!p.backpackSlot.data.TryGetDataEntry(DataEntryKey.Backpack, out bpDataEntry) || bpDataEntry == null)
                    p.backpackSlot.data.RegisterNewEntry<BackpackData>(DataEntryKey.Backpack);
            }
            catch (Exception e) { Logger.LogError("EquipBackpack failed: " + e.Message); }
        }

        /// <summary>Loose world instance of an item, matched by its save guid,
        /// or null.</summary>
        static Item WorldItemWithGuid(Guid g)
        {
            try
            {
                if (g == Guid.Empty) return null;
                // This scans every Item object in the scene on each call.
                Item[] items = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None);
                for (int i = 0; i < items.Length; i++)
                {
                    Item x = items[i];
                    if (x == null) continue;
                    try { if (x.data != null && x.data.guid == g) return x; } catch { }
                }
            }
            catch { }
            return null;
        }

        // Cached back-item prefab per kind (1..4).
        readonly Backpack[] _packPrefab = new Backpack[5];
        readonly bool[] _packProbed = new bool[5];

        Backpack PackPrefab(BackpackSlot.BackpackType want)
        {
            int wi = (int)want;
            if (wi <= 0 || wi >= _packProbed.Length) return null;
            if (_packProbed[wi]) return _packPrefab[wi];
            try
            {
                // Ids 0..1000 are probed, and the first Backpack of the wanted kind wins. The kind
                // counts as probed once the database holds an item, so a miss is cached as null
                // only after the database has loaded.
                for (int id = 0; id <= 1000; id++)
                {
                    Item item = null;
                    if (!ItemDatabase.TryGetItem((ushort)id, out item) || item == null) continue;
                    _packProbed[wi] = true;
                    Backpack bp = item as Backpack;
                    if (bp != null && bp.backpackType == want)
                    {
                        _packPrefab[wi] = bp;
                        break;
                    }
                }
            }
            catch (Exception e) { Logger.LogError("back item lookup failed (" + want + "): " + e.Message); }
            return _packPrefab[wi];
        }

        /// <summary>Chosen back item, clamped to the 1..4 kinds the game has.</summary>
        BackpackSlot.BackpackType PackType()
        {
            int k = _backpackKind != null ? _backpackKind.Value : 1;
            if (k < 1 || k > 4) k = 1;
            return (BackpackSlot.BackpackType)k;
        }

        /// <summary>Slots the chosen back item carries (Jetpack/Rocketpack: none).</summary>
        int PackSlots()
        {
            try
            {
                Backpack pb = PackPrefab(PackType());
                // An unknown prefab is treated as carrying four slots.
                return pb != null ? Mathf.Clamp(pb.slotCount, 0, 4) : 4;
            }
            catch { return 4; }
        }

        /// <summary>
        /// Zeroes the backpack slot settings the chosen kind can't carry. For example, a kind with
        /// 2 slots clears slots 3 and 4, and one with none clears all four.
        /// </summary>
        void ClearPackSlotsBeyondCapacity()
        {
            int cap = PackSlots();
            for (int k = cap; k < 4; k++)
            {
                if (_packCfg[k] != null && _packCfg[k].Value != 0) _packCfg[k].Value = 0;
            }
        }

        /// <summary>
        /// cfg value -> item id. 0 = nothing, positive = item id, -1 = Airline
        /// Food (the item with the real id 0). False for anything else.
        /// </summary>
        static bool CfgItem(int cfgValue, out ushort itemId)
        {
            // Examples: -1 gives id 0 (true), 0 gives false, 25 gives 25, and 70000 or -5 give
            // false.
            itemId = 0;
            if (cfgValue == CFG_ID0) return true;
            if (cfgValue <= 0 || cfgValue > ushort.MaxValue) return false;
            itemId = (ushort)cfgValue;
            return true;
        }

        /// <summary>Item id -> cfg value (0 only ever means empty, so id 0 is -1).</summary>
        static int ItemToCfg(int itemId)
        {
            // Example: id 0 becomes -1, and id 25 stays 25.
            return itemId == 0 ? CFG_ID0 : itemId;
        }

        static bool SameItem(ItemSlot slot, ushort itemId)
        {
            // Compares the prefab's item id. A throw counts as a different item.
            try { return slot != null && slot.prefab != null && slot.prefab.itemID == itemId; }
            catch { return false; }
        }

        void AddPockets(Player p, List<Item> spill)
        {
            try
            {
                if (p.itemSlots == null) return;
                for (int i = 0; i < 3; i++)
                {
                    if (_pocketCfg[i] == null) continue;
                    ushort id;
                    if (!CfgItem(_pocketCfg[i].Value, out id)) continue;
                    Item prefab = null;
                    if (!ItemDatabase.TryGetItem(id, out prefab) || prefab == null) continue;
                    if (i >= p.itemSlots.Length) continue;
                    // An occupied slot is left alone. If it holds the same item nothing is added;
                    // anything else sends the kit item to the spill.
                    if (!p.itemSlots[i].IsEmpty()) { if (!SameItem(p.itemSlots[i], id)) spill.Add(prefab); continue; }
                    ItemInstanceData inst = new ItemInstanceData(Guid.NewGuid());
                    ItemInstanceDataHandler.AddInstanceData(inst);
                    p.itemSlots[i].SetItem(prefab, inst);
                }
            }
            catch (Exception e) { Logger.LogError("AddPockets failed: " + e.Message); }
        }

        void AddBackpackItems(Player p, List<Item> spill)
        {
            try
            {
                if (p.backpackSlot == null || p.backpackSlot.backpackType == BackpackSlot.BackpackType.None) return;
                if (p.backpackSlot.data == null) return;
                BackpackData bpData;
                if (!p.backpackSlot.data.TryGetDataEntry(DataEntryKey.Backpack, out bpData) || bpData == null
                    || bpData.itemSlots == null) return;
                // kitSlots is what the chosen kind carries, and bpCap is what the worn item
                // carries. Example: if the chosen kind has 4 slots and the worn item has 2, kit
                // slots 3 and 4 spill.
                int kitSlots = PackSlots();
                int bpCap = kitSlots;
                // An existing back item may hold a different number of slots than the chosen kit.
                try { if (p.backpackSlot.prefab is Backpack ep) bpCap = Mathf.Clamp(ep.slotCount, 0, 4); } catch { }
                for (byte k = 0; k < 4; k++)
                {
                    // Settings beyond the chosen kind's capacity are ignored, not spilled.
                    if (k >= kitSlots || _packCfg[k] == null) continue;
                    ushort id;
                    if (!CfgItem(_packCfg[k].Value, out id)) continue;
                    Item prefab = null;
                    if (!ItemDatabase.TryGetItem(id, out prefab) || prefab == null) continue;
                    if (k >= bpCap || k >= bpData.itemSlots.Length) { spill.Add(prefab); continue; } // fewer slots than chosen
                    if (!bpData.itemSlots[k].IsEmpty()) { if (!SameItem(bpData.itemSlots[k], id)) spill.Add(prefab); continue; }
                    ItemInstanceData inst = new ItemInstanceData(Guid.NewGuid());
                    ItemInstanceDataHandler.AddInstanceData(inst);
                    bpData.AddItem(prefab, inst, k);
                }
            }
            catch (Exception e) { Logger.LogError("AddBackpackItems failed: " + e.Message); }
        }

        void PlaceInFront(Character c, List<Item> prefabs)
        {
            // Only the master client spawns room items.
            if (c == null || prefabs == null || prefabs.Count == 0 || !PhotonNetwork.IsMasterClient) return;
            Vector3 fwd = Vector3.forward;
            try { fwd = c.data.lookDirection; } catch { }
            // The direction is flattened onto the ground plane. Looking almost straight up or down
            // leaves too short a vector, so plain forward is used instead.
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, fwd).normalized;
            // 1.2 m in front of the body centre and 0.3 m up.
            Vector3 basePos = c.Center + fwd * 1.2f + Vector3.up * 0.3f;
            // Items face back toward the player.
            Quaternion look = Quaternion.LookRotation(-fwd);
            for (int i = 0; i < prefabs.Count; i++)
            {
                try
                {
                    // A centred spread 0.45 m apart: 3 items sit at -0.45, 0 and +0.45, and 2
                    // items at -0.225 and +0.225.
                    Vector3 pos = basePos + side * ((i - (prefabs.Count - 1) * 0.5f) * 0.45f);
                    GameObject obj = PhotonNetwork.InstantiateItemRoom(prefabs[i].gameObject.name, pos, look);
                    PhotonView iv = obj != null ? obj.GetComponent<PhotonView>() : null;
                    // Buffered, so players who join later also receive the kinematic state,
                    // position and rotation.
                    if (iv != null) iv.RPC("SetKinematicRPC", RpcTarget.AllBuffered, true, pos, look);
                }
                catch (Exception e) { Logger.LogError("PlaceInFront failed: " + e.Message); }
            }
        }

        void Sync(Player p)
        {
            try
            {
                // Pockets, back slot and temp slot are serialized together.
                byte[] data = IBinarySerializable.ToManagedArray<InventorySyncData>(new InventorySyncData(p.itemSlots, p.backpackSlot, p.tempFullSlot));
                // Sent to the other clients only, because the host changed its own copy directly.
                p.photonView.RPC("SyncInventoryRPC", RpcTarget.Others, data, false);
            }
            catch (Exception e)
            {
                Logger.LogWarning("Sync failed: " + e.Message);
            }
        }

        static string SafeName(Character c)
        {
            try
            {
                string name = c.characterName;
                if (!string.IsNullOrEmpty(name)) return name;
                // Fall back to the Photon player, then the actor number.
                Photon.Realtime.Player owner = null;
                try { if (c.photonView != null) owner = c.photonView.Owner; } catch { }
                if (owner != null) return !string.IsNullOrEmpty(owner.NickName) ? owner.NickName : "Actor " + owner.ActorNumber;
                return "Player";
            }
            catch { return "Player"; }
        }

        /// <summary>Strips the in-game color tags ("&lt;#6666aa&gt;Name&lt;/color&gt;") from a name.</summary>
        static string PlainName(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            // Everything from '<' to the next '>' is dropped. After an unclosed '<', the rest of
            // the name is dropped.
            bool inTag = false;
            foreach (char ch in s)
            {
                if (ch == '<') { inTag = true; continue; }
                if (ch == '>') { inTag = false; continue; }
                if (inTag) continue;
                sb.Append(ch);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// This is null when ItemSlot has no settable data property. EquipBackpack then has no
        /// fallback.
        /// </summary>
        static readonly MethodInfo SlotDataSetter = AccessTools.PropertySetter(typeof(ItemSlot), "data");

        // ------------------------------------------------------------------
        // The menu - plain ungrouped lists, F5 default
        // ------------------------------------------------------------------

        // Item ids never offered in the menu.
        static readonly HashSet<int> HiddenIds = new HashSet<int> { 13, 14, 31, 34, 59, 78, 95, 106, 111, 116, 124, 125, 126, 139, 153, 156, 163, 164 };

        /// <summary>
        /// Display names that replace the game's own item name for these ids.
        /// </summary>
        static readonly Dictionary<int, string> Renames = new Dictionary<int, string>
        {
            {115, "Book of Bones"}, {180, "Clone Amulet"}, {182, "Healing Amulet"}, {179, "Stamina Amulet"},
            {170, "Double Jump Amulet"}, {192, "Void Launcher"}, {184, "Early Worm"}, {176, "Auto Parachute"},
            {191, "Scoutmaster Soul"}, {165, "Snowball"}, {173, "Ritual Dagger"}, {183, "Scout's Honor"}, {185, "Frog Legs"},
            {63, "Rope Cannon"}, {65, "Rope Spool"}, {1, "Anti-Rope Spool"}, {64, "Anti-Rope Cannon"},
            {88, "Cluster Shroom"}, {84, "Cluster Shroom (Poison)"}, {93, "Bugle Shroom"}, {89, "Bugle Shroom (Poison)"},
            {102, "Button Shroom"}, {97, "Button Shroom (Poison)"}, {66, "Scout Cookies"}, {157, "Scout Cookies (Vanilla)"},
            {100, "Rescue Claw"}, {167, "Rescue Claw (Infinite)"}, {113, "Cheat Compass"}, {193, "Cheat Compass 2"},
            {177, "Raven Egg"}, {91, "Blue Berrynana Peel"}, {92, "Brown Berrynana Peel"}, {39, "Pink Berrynana Peel"},
            {94, "Yellow Berrynana Peel"},
        };

        /// <summary>
        /// A fixed id, so GUI.Window tracks the same window every frame. It must not collide with
        /// other IMGUI window ids.
        /// </summary>
        const int KitWindowId = 1263225172;

        const float SLOT_PX = 56f, SLOT_GAP = 8f, BADGE_PX = 18f;
        const int PLAYER_COLS = 10;   // players per row under the kit box
        const float PLAYER_GAP = 4f;  // gap between player buttons
        const float PLAYER_H = 26f;

        // Picker: PICK_COLS icons per row, one button per item.
        const int PICK_COLS = 14;
        /// <summary>
        /// 54 px, three badge widths.
        /// </summary>
        const float PICK_TILE = BADGE_PX * 3f;
        const float PICK_GAP = 4f;
        const float SCROLLBAR_W = 18f;

        /// <summary>
        /// Indexed by BackpackType value, with 0 = None.
        /// </summary>
        static readonly string[] PackKindLabels = new[] { "None", "Backpack", "Fannypack", "Jetpack", "Rocketpack" };

        // Colors - the app's greeny/brownish card look
        static readonly Color BgWindow = new Color(0.847f, 0.820f, 0.722f, 1f);   // #D8D1B8 card fill
        static readonly Color BgTitle = new Color(0.36f, 0.53f, 0.37f, 1f);       // #5C8760 green header
        static readonly Color TxtTitle = new Color(0.94f, 0.93f, 0.85f, 1f);
        static readonly Color BgRow = new Color(0.900f, 0.880f, 0.790f, 1f);      // #E6E0C9 lighter card
        static readonly Color BgSlot = new Color(0.78f, 0.75f, 0.66f, 1f);        // slot box
        static readonly Color BgSlotEmpty = new Color(0.86f, 0.84f, 0.76f, 1f);   // empty slot
        static readonly Color TxtLabel = new Color(0.16f, 0.17f, 0.13f, 1f);
        static readonly Color TxtHeader = new Color(0.22f, 0.42f, 0.26f, 1f);     // dark green heading
        static readonly Color TxtButton = new Color(0.97f, 0.97f, 0.95f, 1f);

        static readonly Color ColOn = new Color(0.26f, 0.68f, 0.40f);
        static readonly Color ColOff = new Color(0.47f, 0.44f, 0.39f);
        static readonly Color ColActive = new Color(0.30f, 0.50f, 0.33f);       // picked slot highlight
        static readonly Color ColWarn = new Color(0.75f, 0.28f, 0.24f, 1f);

        GUIStyle _windowStyle, _titleStyle, _labelStyle, _headerStyle, _warnStyle, _buttonStyle;
        GUIStyle _rowStyle, _iconStyle, _iconEmptyStyle, _numStyle, _playerStyle, _fieldStyle, _dimStyle;
        bool _stylesReady;

        const float WIN_W = 768f;
        const float BOTTOM_H = 48f; // close button + status line
        const float EXTRA_H = 120f; // room for whatever is open under the player list
        bool _show;
        bool _winPlaced;
        Rect _win = new Rect(80, 60, WIN_W, 600);
        Vector2 _scroll, _pickScroll;
        int _target = -1;
        string _filter = "";
        bool _backOpen;
        float _listW;
        float _listH = 420f, _listTop = 40f;

        static Texture2D MakeTex(Color c)
        {
            Texture2D t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        void InitStyles()
        {
            // Set first, so if creating a style throws, InitStyles is not retried.
            _stylesReady = true;
            // A plain white background lets GUI.backgroundColor alone set each button's colour.
            Texture2D white = MakeTex(Color.white);
            _windowStyle = new GUIStyle(GUI.skin.window);
            _windowStyle.normal.background = MakeTex(BgWindow);
            _windowStyle.onNormal.background = _windowStyle.normal.background;
            _windowStyle.border = new RectOffset(8, 8, 8, 8);
            _windowStyle.padding = new RectOffset(10, 10, 8, 10);
            _titleStyle = new GUIStyle(GUI.skin.label);
            _titleStyle.normal.background = MakeTex(BgTitle);
            _titleStyle.normal.textColor = TxtTitle;
            _titleStyle.fontStyle = FontStyle.Bold;
            _titleStyle.fontSize = 15;
            _titleStyle.alignment = TextAnchor.MiddleCenter;
            _labelStyle = new GUIStyle(GUI.skin.label);
            _labelStyle.normal.textColor = TxtLabel;
            _labelStyle.fontStyle = FontStyle.Bold;
            _labelStyle.fontSize = 14;
            _labelStyle.alignment = TextAnchor.MiddleLeft;
            _labelStyle.clipping = TextClipping.Clip;
            _headerStyle = new GUIStyle(_labelStyle);
            _headerStyle.normal.textColor = TxtHeader;
            _warnStyle = new GUIStyle(_labelStyle);
            _warnStyle.normal.textColor = ColWarn;
            _dimStyle = new GUIStyle(_labelStyle);
            _dimStyle.fontSize = 12;
            _dimStyle.normal.textColor = new Color(TxtLabel.r, TxtLabel.g, TxtLabel.b, 0.75f);
            _buttonStyle = new GUIStyle(GUI.skin.button);
            _buttonStyle.normal.background = white;
            _buttonStyle.hover.background = white;
            _buttonStyle.active.background = white;
            _buttonStyle.normal.textColor = TxtButton;
            _buttonStyle.hover.textColor = TxtButton;
            _buttonStyle.active.textColor = TxtButton;
            _buttonStyle.fontStyle = FontStyle.Bold;
            _buttonStyle.fontSize = 12;
            _buttonStyle.alignment = TextAnchor.MiddleCenter;
            _buttonStyle.margin = new RectOffset(3, 3, 2, 2);
            _buttonStyle.padding = new RectOffset(4, 4, 4, 4);
            _playerStyle = new GUIStyle(_buttonStyle);
            _playerStyle.fontSize = 11;
            _playerStyle.padding = new RectOffset(4, 4, 2, 2);
            _playerStyle.wordWrap = false;
            _playerStyle.clipping = TextClipping.Clip;
            _rowStyle = new GUIStyle(GUI.skin.box);
            _rowStyle.normal.background = MakeTex(BgRow);
            _rowStyle.margin = new RectOffset(0, 0, 2, 2);
            _rowStyle.padding = new RectOffset(6, 6, 3, 3);
            // Slot tile: icon fills nearly the whole box.
            _iconStyle = new GUIStyle(GUI.skin.box);
            _iconStyle.normal.background = MakeTex(BgSlot);
            _iconStyle.margin = new RectOffset(2, 2, 2, 2);
            _iconStyle.padding = new RectOffset(3, 3, 3, 3);
            _iconStyle.alignment = TextAnchor.MiddleCenter;
            _iconStyle.fontSize = 10;
            _iconStyle.normal.textColor = TxtLabel;
            _iconEmptyStyle = new GUIStyle(_iconStyle);
            _iconEmptyStyle.normal.background = MakeTex(BgSlotEmpty);
            foreach (GUIStyle s in new GUIStyle[] { _iconStyle, _iconEmptyStyle })
            {
                s.hover.background = s.normal.background;
                s.active.background = s.normal.background;
                s.hover.textColor = TxtLabel;
                s.active.textColor = TxtLabel;
            }
            // Slot number badge in the top-left corner, overlaid on the tile.
            _numStyle = new GUIStyle(_labelStyle);
            _numStyle.fontSize = 10;
            _numStyle.alignment = TextAnchor.UpperLeft;
            _numStyle.padding = new RectOffset(0, 0, 0, 0);
            _numStyle.margin = new RectOffset(0, 0, 0, 0);
            _numStyle.wordWrap = false;
            _numStyle.normal.textColor = new Color(TxtLabel.r, TxtLabel.g, TxtLabel.b, 0.65f);
            _fieldStyle = new GUIStyle(GUI.skin.textField);
            _fieldStyle.fontSize = 13;
            // Fitted names depend on the player style's font, so they are dropped together with
            // the old styles.
            _fitCache.Clear();
            _fitW = -1f;
        }

        /// <summary>The window height every mode shares - rows never jump between tabs.</summary>
        static float WindowH()
        {
            // Example: a 1080 px screen gives 1020, and the result is never below 400.
            return Mathf.Max(400f, Screen.height - 60f);
        }

        void ToggleMenu()
        {
            float now = Time.realtimeSinceStartup;
            // Update polls the key, and DrawWindow also sees the KeyDown event while the window
            // has focus, so one press can arrive twice. The 0.2 s gap drops the second call.
            if (now - _toggleAt < 0.2f) return;
            _toggleAt = now;
            _show = !_show;
            if (!_show)
            {
                GUIUtility.keyboardControl = 0;
                _target = -1;
                _backOpen = false;
            }
        }

        void OnGUI()
        {
            if (!_show) return;
            if (!_stylesReady) InitStyles();
            // One window for every mode; the picker gets a wider one.
            float w = _target >= 0 ? PickerW() : WIN_W;
            // Fits its content but never pokes past the screen.
            float h = _target >= 0 ? WindowH() : Mathf.Clamp(_listTop + _listH + BOTTOM_H + EXTRA_H, 240f, WindowH());
            // The window is centred horizontally only on first open. After that the dragged
            // position is kept.
            if (!_winPlaced)
            {
                _win.x = Mathf.Max(0f, (Screen.width - w) * 0.5f);
                _win.y = 60f;
                _winPlaced = true;
            }
            _win.width = w;
            _win.height = h;
            // Keeps the window on screen. y may go down to 40 px above the bottom, so the title
            // stays grabbable.
            _win.x = Mathf.Clamp(_win.x, 0f, Mathf.Max(0f, Screen.width - w));
            _win.y = Mathf.Clamp(_win.y, 0f, Mathf.Max(0f, Screen.height - 40f));
            _win = GUI.Window(KitWindowId, _win, DrawWindow, GUIContent.none, _windowStyle);
        }

        void DrawWindow(int id)
        {
            Event e = Event.current;
            // While the window has focus this also sees the menu key. Use() keeps the key from
            // reaching the filter field, and ToggleMenu's debounce drops the duplicate from
            // Update.
            if (e != null && e.type == EventType.KeyDown && e.keyCode == MenuKey)
            {
                ToggleMenu();
                e.Use();
            }
            GUILayout.Box(PluginName, _titleStyle, GUILayout.Height(28), GUILayout.ExpandWidth(true));
            GUILayout.Space(6);
            DrawKit();
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            GUILayout.Label(!string.IsNullOrEmpty(_status) && Time.realtimeSinceStartup < _statusUntil ? _status : "", _dimStyle, GUILayout.Height(24));
            GUILayout.FlexibleSpace();
            // EXTRA_H doubles as the button width (120 px).
            if (Btn("Close", ColOff, EXTRA_H)) { _show = false; GUIUtility.keyboardControl = 0; _target = -1; _backOpen = false; }
            GUILayout.EndHorizontal();
            // Only the top 34 px drag the window, which covers the 28 px title.
            GUI.DragWindow(new Rect(0, 0, 10000, 34));
        }

        string _status;
        float _statusUntil;

        bool Btn(string label, Color col, float width)
        {
            Color old = GUI.backgroundColor;
            GUI.backgroundColor = col;
            bool r = GUILayout.Button(label, _buttonStyle, GUILayout.Width(width), GUILayout.Height(24));
            GUI.backgroundColor = old;
            return r;
        }

        static void FillRect(Rect r, Color c)
        {
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
        }

        static readonly Dictionary<string, Texture2D> IconCache = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        float PickerW()
        {
            return 860f; // fits a full picker row of icons
        }

        int SlotCfg(int slot)
        {
            // Slots 0-2 are pockets, and slots 3-6 are back item slots 1-4.
            ConfigEntry<int> e = slot < 3 ? _pocketCfg[slot] : _packCfg[slot - 3];
            return e != null ? e.Value : 0;
        }

        void SetSlotCfg(int slot, int value)
        {
            ConfigEntry<int> e = slot < 3 ? _pocketCfg[slot] : _packCfg[slot - 3];
            if (e != null) e.Value = value;
        }

        string PackHeader()
        {
            return "In the " + PackKindLabels[(int)PackType()].ToLowerInvariant();
        }

        void DrawKit()
        {
            bool give = _giveBackpack.Value;
            int cap = give ? PackSlots() : 0;
            if (_target >= 3 && _target - 3 >= cap) _target = -1; // capacity shrank under an open picker

            // Picker mode swaps the whole content; the window keeps one size
            // (see OnGUI).
            if (_target >= 0)
            {
                GUILayout.Label(_target < 3 ? "Pockets" : PackHeader(), _headerStyle);
                SlotRow(_target < 3 ? 0 : 3, _target < 3 ? 3 : cap);
                DrawPicker();
                return;
            }

            // The default layout fits the window (OnGUI sizes it to the
            // content), so the scroll is normally dormant - it only kicks in
            // when the game window is too small to show everything.
            bool fits = _listTop + _listH + BOTTOM_H <= WindowH();
            // Example: with WindowH 600 and top 40, the height is 600 - 48 - 40 = 512, never under
            // 120.
            float h = fits ? _listH : Mathf.Max(EXTRA_H, WindowH() - BOTTOM_H - _listTop); // always room for what can open under it
            _scroll = GUILayout.BeginScrollView(_scroll, false, false, GUIStyle.none, fits ? GUIStyle.none : GUI.skin.verticalScrollbar, GUILayout.Height(h));
            GUILayout.BeginVertical();
            GUILayout.Label("Pockets", _headerStyle);
            SlotRow(0, 3);

            GUILayout.Space(6);
            GUILayout.Label("Back item", _headerStyle);
            BackRow(give);
            if (_backOpen) BackChooser(give);

            if (give && cap > 0)
            {
                GUILayout.Space(6);
                GUILayout.Label(PackHeader(), _headerStyle);
                SlotRow(3, cap);
            }

            GUILayout.Space(6);
            GUILayout.Label("Rekit", _headerStyle);
            ToggleRow("Hand out again at every lit campfire", _repeatCampfire);
            ToggleRow("Auto Rekit Revive", _rekitRevive);

            GUILayout.Space(6);
            GUILayout.Label("Give kit to a player", _headerStyle);
            bool isMaster = PhotonNetwork.IsMasterClient;
            if (!isMaster) GUILayout.Label("Only the host can hand out kits.", _warnStyle);
            PlayerGrid(isMaster);

            GUILayout.EndVertical();
            // Measured on Repaint only, where layout rects are final. OnGUI and PlayerGrid use the
            // values on the next frame.
            if (Event.current.type == EventType.Repaint)
            {
                Rect lr = GUILayoutUtility.GetLastRect();
                _listH = lr.height;
                _listW = lr.width;
            }
            GUILayout.EndScrollView();
            if (Event.current.type == EventType.Repaint)
                _listTop = GUILayoutUtility.GetLastRect().y;
        }

        void ToggleRow(string label, ConfigEntry<bool> entry)
        {
            bool on = entry.Value;
            GUILayout.BeginHorizontal(_rowStyle);
            GUILayout.Label(label, _labelStyle, GUILayout.Width(300));
            GUILayout.FlexibleSpace();
            if (Btn(on ? "ON" : "OFF", on ? ColOn : ColOff, 80)) entry.Value = !on;
            GUILayout.EndHorizontal();
        }

        /// <summary>One row of slot tiles.</summary>
        void SlotRow(int first, int count)
        {
            GUILayout.BeginHorizontal();
            for (int s = 0; s < count; s++)
            {
                if (s > 0) GUILayout.Space(SLOT_GAP);
                int slot = first + s;
                ushort id;
                bool filled = CfgItem(SlotCfg(slot), out id);
                KitItem found = filled ? ItemById(id) : null;
                string name = filled ? (found != null ? found.display : "id " + id) : "empty";
                GUIContent gc = (found != null && found.icon != null) ? new GUIContent(found.icon, name) : new GUIContent(filled ? Shorten(name) : "", name);
                bool picked = _target == slot;
                int r = Tile(gc, filled, picked, s + 1, false, true);
                // 2 means the badge was hit: clear the slot and close its picker. 1 means a click:
                // open this slot's picker, or close it if it is already open.
                if (r == 2) { SetSlotCfg(slot, 0); if (picked) _target = -1; }
                else if (r == 1) { _target = picked ? -1 : slot; _filter = ""; _backOpen = false; }
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        void BackRow(bool give)
        {
            GUIContent gc = give ? PackContent((int)PackType()) : new GUIContent("", "no back item");
            GUILayout.BeginHorizontal();
            int r = Tile(gc, give, _backOpen, 0, false, true);
            // The clear badge on the back tile turns the back item off.
            if (r == 2) { _giveBackpack.Value = false; _backOpen = false; }
            else if (r == 1) _backOpen = !_backOpen;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        /// <summary>Icon row for the shipped back items.</summary>
        void BackChooser(bool give)
        {
            int cur = (int)PackType();
            GUILayout.BeginHorizontal(_rowStyle);
            for (int k = 1; k <= 4; k++)
            {
                if (k > 1) GUILayout.Space(SLOT_GAP);
                bool picked = give && cur == k;
                // The picked kind shows a highlighted background instead of the frame, and these
                // tiles have no clear badge.
                int r = Tile(PackContent(k), true, false, 0, picked, false);
                if (r == 1)
                {
                    // Choosing a kind also turns the back item on.
                    if (!give) _giveBackpack.Value = true;
                    if (cur != k)
                    {
                        _backpackKind.Value = k;
                        // Drops backpack slot settings the new kind cannot hold.
                        ClearPackSlotsBeyondCapacity();
                    }
                    _backOpen = false;
                }
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        /// <summary>Icon (and kind name as tooltip) for a back-item kind.</summary>
        GUIContent PackContent(int k)
        {
            Texture2D icon = null;
            try
            {
                Backpack pb = PackPrefab((BackpackSlot.BackpackType)k);
                if (pb != null)
                {
                    KitItem found = ItemById(pb.itemID);
                    if (found != null) icon = found.icon;
                }
            }
            catch { }
            return icon != null
                ? new GUIContent(icon, PackKindLabels[k])
                : new GUIContent(Shorten(PackKindLabels[k]), PackKindLabels[k]);
        }

        static string Shorten(string s)
        {
            if (string.IsNullOrEmpty(s)) return "?";
            return s.Length > 6 ? s.Substring(0, 6) : s;
        }

        // --- badge geometry (shared by one-frame hit test and render step) ---
        const float BADGE_M = 3f;

        /// <summary>0 nothing, 1 clicked, 2 badge. Own Layout call per step - OnGUI has two passes.</summary>
        int Tile(GUIContent gc, bool filled, bool picked, int number, bool activeBg, bool canClear)
        {
            Rect r = GUILayoutUtility.GetRect(SLOT_PX, SLOT_PX, GUILayout.Width(SLOT_PX), GUILayout.Height(SLOT_PX));
            Event e = Event.current;
            bool hover = GUI.enabled && r.Contains(e.mousePosition);
            bool showBadge = canClear && filled && hover;
            // Top-right corner, inset 3 px. On a 56 px tile it spans x 35..53 from the tile's left
            // edge.
            Rect badge = new Rect(r.xMax - BADGE_PX - BADGE_M, r.y + BADGE_M, BADGE_PX, BADGE_PX);
            // Checked before GUI.Button, and the event is used, so a badge click does not also
            // count as a tile click.
            if (showBadge && e.type == EventType.MouseDown && e.button == 0 && badge.Contains(e.mousePosition))
            {
                e.Use();
                return 2;
            }
            int hit = 0;
            Color oldBg = GUI.backgroundColor;
            if (activeBg) GUI.backgroundColor = ColActive;
            if (GUI.Button(r, gc, filled ? _iconStyle : _iconEmptyStyle)) hit = 1;
            GUI.backgroundColor = oldBg;
            if (e.type == EventType.Repaint)
            {
                if (hover && !activeBg) FillRect(r, new Color(1f, 1f, 1f, 0.18f));
                if (number > 0) GUI.Label(new Rect(r.x + 4f, r.y + 2f, 18f, 14f), number.ToString(), _numStyle);
                if (picked)
                {
                    FillRect(new Rect(r.x - 3f, r.y - 3f, r.width + 6f, 3f), ColActive);
                    FillRect(new Rect(r.x - 3f, r.yMax, r.width + 6f, 3f), ColActive);
                    FillRect(new Rect(r.x - 3f, r.y, 3f, r.height), ColActive);
                    FillRect(new Rect(r.xMax, r.y, 3f, r.height), ColActive);
                }
                if (showBadge)
                {
                    // Built once on first use and shared by all tiles.
                    if (_badgeTex == null)
                    {
                        int px = Mathf.RoundToInt(BADGE_PX);
                        // A disc of radius 0.96 in the -1..1 square.
                        _badgeTex = RenderShape(px, (x, y) => x * x + y * y <= 0.96f * 0.96f);
                        // The X is two bars at ±45°, each with half-length 0.5, half-thickness
                        // 0.12 and corner radius 0.06.
                        _badgeXTex = RenderShape(px, (x, y) => RotBox(x, y, 0.50f, 0.12f, 45f, 0.06f) || RotBox(x, y, 0.50f, 0.12f, -45f, 0.06f));
                    }
                    Color oldCol = GUI.color;
                    GUI.color = new Color(0.2f, 0.18f, 0.15f, 0.95f);
                    GUI.DrawTexture(badge, _badgeTex);
                    GUI.color = Color.white;
                    GUI.DrawTexture(badge, _badgeXTex);
                    GUI.color = oldCol;
                }
            }
            return hit;
        }

        static Texture2D _badgeTex, _badgeXTex;

        /// <summary>4x4 supersample - smooth at badge scale.</summary>
        static Texture2D RenderShape(int size, Func<float, float, bool> inside)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.ARGB32, false);
            for (int py = 0; py < size; py++)
            {
                for (int px = 0; px < size; px++)
                {
                    float cov = 0f;
                    for (int sy = 0; sy < 4; sy++)
                        for (int sx = 0; sx < 4; sx++)
                        {
                            // Sample centres in -1..1 space. For size 18, pixel 0, sample 0:
                            // (0.125 / 18) * 2 - 1 ≈ -0.986.
                            float x = ((px + (sx + 0.5f) * 0.25f) / size) * 2f - 1f;
                            float y = ((py + (sy + 0.5f) * 0.25f) / size) * 2f - 1f;
                            // Each of the 16 samples adds 1/16 alpha, so a pixel half inside gets
                            // 0.5.
                            if (inside(x, y)) cov += 1f / 16f;
                        }
                    tex.SetPixel(px, py, new Color(1f, 1f, 1f, cov));
                }
            }
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        // --- rotated rounded box in unit-pixel space (extents measured before rotation) ---
        static bool RotBox(float x, float y, float hl, float hh, float deg, float rad)
        {
            float t = deg * Mathf.Deg2Rad;
            float c = Mathf.Cos(t), s = Mathf.Sin(t);
            // Rotates the point into the box's own axes.
            float lx = x * c + y * s;     // rotated point
            float ly = -x * s + y * c;
            // A rounded box: the extents are shrunk by rad, and a point is inside if it lies
            // within rad of that smaller box.
            float dx = Mathf.Max(Mathf.Abs(lx) - (hl - rad), 0f);
            float dy = Mathf.Max(Mathf.Abs(ly) - (hh - rad), 0f);
            return dx * dx + dy * dy <= rad * rad;
        }

        /// <summary>Filter box plus an icon grid; a click puts the item in the open slot.</summary>
        void DrawPicker()
        {
            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Filter", _labelStyle, GUILayout.Width(45));
            _filter = GUILayout.TextField(_filter ?? "", _fieldStyle, GUILayout.Width(260));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            List<KitItem> all = Items();
            if (all.Count == 0)
            {
                GUILayout.Label("The item list is not ready yet - open this again once you are in a lobby.", _warnStyle);
                return;
            }
            string f = (_filter ?? "").Trim();
            List<KitItem> shown = new List<KitItem>();
            for (int i = 0; i < all.Count; i++)
            {
                if (f.Length == 0 || all[i].display.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0) shown.Add(all[i]);
            }
            GUILayout.Label(shown.Count + " item(s) - click one to put it in the slot", _labelStyle);

            // The row count is rounded up. 30 items / 14 gives 3 rows, so 3 * 58 + 8 = 182 px.
            float contentH = ((shown.Count + PICK_COLS - 1) / PICK_COLS) * (PICK_TILE + PICK_GAP) + 8f;
            // At most the content height. The cap is WindowH() - 320, but never under 200.
            _pickScroll = GUILayout.BeginScrollView(_pickScroll, GUILayout.Height(Mathf.Min(contentH, Mathf.Max(200f, WindowH() - 320f))));
            for (int row = 0; row < shown.Count; row += PICK_COLS)
            {
                GUILayout.BeginHorizontal();
                for (int col = 0; col < PICK_COLS && row + col < shown.Count; col++)
                {
                    KitItem it = shown[row + col];
                    GUIContent gc = it.icon != null ? new GUIContent(it.icon, it.display) : new GUIContent(Shorten(it.display), it.display);
                    if (GUILayout.Button(gc, _iconStyle, GUILayout.Width(PICK_TILE), GUILayout.Height(PICK_TILE)))
                    {
                        // Stored through ItemToCfg, so item id 0 is saved as -1.
                        SetSlotCfg(_target, ItemToCfg(it.id));
                        _target = -1;
                    }
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            // Shows the hovered icon's item name.
            if (!string.IsNullOrEmpty(GUI.tooltip)) GUILayout.Label(GUI.tooltip, _labelStyle);
        }

        /// <summary>One button per player; a click hands that player the kit (host only).</summary>
        void PlayerGrid(bool host)
        {
            // Width per button: (728 - 9 * 4) / 10 = 69.2, floored to 69 px. 728 is used until a
            // list width over 200 has been measured.
            float w = Mathf.Floor(((_listW > 200f ? _listW : 728f) - (PLAYER_COLS - 1) * PLAYER_GAP) / PLAYER_COLS);
            int col = 0;
            List<Character> all = Character.AllCharacters;
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    Character c = all[i];
                    if (c == null || c.isBot) continue;
                    bool down = false, carried = false;
                    // Missing data counts as down.
                    try { down = c.data == null || c.data.dead || !c.data.fullyConscious; } catch { }
                    try { carried = c.data != null && (c.data.carrier != null || c.data.carriedPlayer != null); } catch { }
                    if (col == 0) GUILayout.BeginHorizontal();
                    else GUILayout.Space(PLAYER_GAP);
                    Rect r = GUILayoutUtility.GetRect(w, PLAYER_H, GUILayout.Width(w), GUILayout.Height(PLAYER_H));
                    string name = c.IsLocal ? "Me" : PlainName(SafeName(c));
                    // Disabled for non-hosts and for players who are down or carried. It is reset
                    // right after, so later controls stay enabled.
                    GUI.enabled = host && !down && !carried;
                    Color oldBg = GUI.backgroundColor;
                    GUI.backgroundColor = ColOn;
                    bool clicked = GUI.Button(r, FitName(name, w), _playerStyle);
                    GUI.backgroundColor = oldBg;
                    GUI.enabled = true;
                    if (clicked)
                    {
                        bool ok = GiveKit(c);
                        if (ok)
                        {
                            // Marked served so the automatic scan doesn't hand out a second kit.
                            try { _served.Add(c.refs.view.OwnerActorNr); } catch { }
                        }
                        _status = ok ? PlainName(SafeName(c)) + " received the kit" : "Kit failed - see the log";
                        _statusUntil = Time.realtimeSinceStartup + 5f;
                    }
                    if (++col >= PLAYER_COLS)
                    {
                        GUILayout.EndHorizontal();
                        GUILayout.Space(PLAYER_GAP);
                        col = 0;
                    }
                }
            }
            if (col > 0)
            {
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>Cuts a name with an ellipsis so it fits the button width (cached per width).</summary>
        string FitName(string plain, float width)
        {
            if (string.IsNullOrEmpty(plain)) return "?";
            // The cache is per width, so a new width drops all entries.
            if (width != _fitW)
            {
                _fitCache.Clear();
                _fitW = width;
            }
            string cached;
            if (_fitCache.TryGetValue(plain, out cached)) return cached;
            float max = width - 2f;
            string fit = plain;
            if (_playerStyle.CalcSize(new GUIContent(plain)).x > max)
            {
                // Shortens one char at a time until the text plus ellipsis fits, stopping at one
                // char.
                int n = plain.Length - 1;
                while (n > 1)
                {
                    // never split a surrogate pair
                    if (char.IsHighSurrogate(plain[n - 1])) { n--; continue; }
                    if (_playerStyle.CalcSize(new GUIContent(plain.Substring(0, n).TrimEnd() + "…")).x <= max) break;
                    n--;
                }
                fit = plain.Substring(0, n).TrimEnd() + "…";
            }
            // Capped at 200 names.
            if (_fitCache.Count > 200) _fitCache.Clear();
            _fitCache[plain] = fit;
            return fit;
        }

        // Item list cache
        List<KitItem> _items;
        readonly Dictionary<string, string> _fitCache = new Dictionary<string, string>();
        float _fitW = -1f;

        class KitItem
        {
            public int id;
            public string display;
            public string internalName;
            public Texture2D icon;
            public int rank;          // sort order group
            public string sortKey;    // sort key within the group
        }

        // Item families that sort together.
        static bool Family(string n, out int rank, out string key)
        {
            // A shared key prefix keeps a family together. ~1~ sorts the base item before its ~2~
            // variant (peel, honeycomb, anti-rope, shelf).
            bool Has(string s) { return n.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0; }
            rank = 5;
            key = null;
            if (string.IsNullOrEmpty(n)) return false;
            // Families are checked in this order, and the first match wins.
            if (Has("Berrynana")) { rank = 2; key = (Has("Peel") ? "Berrynana~2~" : "Berrynana~1~") + n; return true; }
            if (Has("Beehive") || Has("Honeycomb")) { rank = 2; key = (Has("Honeycomb") ? "Beehive~2~" : "Beehive~1~") + n; return true; }
            if (Has("Rope"))
            {
                // Rope stays in the default group 5 but sorts as one block.
                rank = 5;
                bool anti = Has("Anti-Rope") || Has("AntiRope") || Has("RopeShooterAnti");
                key = (anti ? "Rope~2~" : "Rope~1~") + n;
                return true;
            }
            // && binds tighter than ||, so this reads as Bounce-and-Fungus or Shelf-and-Fungus.
            if (Has("BounceShroom") || Has("ShelfShroom") || Has("Bounce") && Has("Fungus") || Has("Shelf") && Has("Fungus"))
            {
                rank = 1;
                key = (Has("Shelf") ? "Fungus~2~" : "Fungus~1~") + n;
                return true;
            }
            return false;
        }

        /// <summary>Sort group from the item's tags when it belongs to no family.</summary>
        static int TagRank(Item prefab)
        {
            try
            {
                Item.ItemTags tags = prefab.itemTags;
                // The first matching tag wins, so an item tagged both health and consumable ranks
                // 0.
                if ((tags & Item.ItemTags.SuppliesHealth) != 0) return 0;
                if ((tags & Item.ItemTags.ExtendStamina) != 0) return 1;
                if ((tags & Item.ItemTags.Grapple) != 0) return 2;
                if ((tags & Item.ItemTags.Consumable) != 0) return 3;
                if ((tags & Item.ItemTags.Gameplay_Item) != 0) return 4;
                if ((tags & Item.ItemTags.Gameplay_Item_Consume) != 0) return 4;
                if ((tags & Item.ItemTags.Gameplay_Item_Equip) != 0) return 4;
            }
            catch { }
            return 5;
        }

        /// <summary>Hidden ids, unnamed items, chess pieces and pages stay out of the menu.</summary>
        static bool Hidden(int id, string n)
        {
            if (HiddenIds.Contains(id) || string.IsNullOrEmpty(n)) return true;
            if (n.StartsWith("C_Pawn", StringComparison.OrdinalIgnoreCase) || n.StartsWith("C_Rook", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("C_Knight", StringComparison.OrdinalIgnoreCase) || n.StartsWith("C_Bishop", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("C_Queen", StringComparison.OrdinalIgnoreCase) || n.StartsWith("C_King", StringComparison.OrdinalIgnoreCase))
                return true;
            // Any name containing "Page" anywhere, in any case, is hidden.
            return n.IndexOf("Page", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        void AddItem(List<KitItem> list, HashSet<string> seen, ushort id, Item prefab)
        {
            try
            {
                string internalName = prefab.gameObject.name;
                // Deduplicated by internal name, case-insensitive, and the first prefab with a
                // given name wins.
                if (Hidden(id, internalName) || !seen.Add(internalName)) return;
                string display = internalName;
                try { if (prefab.UIData != null && !string.IsNullOrEmpty(prefab.UIData.itemName)) display = prefab.UIData.itemName; } catch { }
                string renamed;
                // Renames override the game's own UI name.
                if (Renames.TryGetValue(id, out renamed)) display = renamed;
                KitItem entry = new KitItem { id = id, display = display, internalName = internalName, icon = IconFor(internalName, prefab) };
                int familyRank;
                string familyKey;
                if (Family(internalName, out familyRank, out familyKey)) { entry.rank = familyRank; entry.sortKey = familyKey; }
                else { entry.rank = TagRank(prefab); entry.sortKey = internalName; }
                list.Add(entry);
            }
            catch { }
        }

        List<KitItem> Items()
        {
            if (_items != null) return _items;
            List<KitItem> list = new List<KitItem>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Source: the database's object list, else its id lookup, else a
            // plain probe over the id range.
            List<Item> objects = null;
            try { objects = SingletonAsset<ItemDatabase>.Instance.Objects; } catch { }
            Dictionary<ushort, Item> lookup = null;
            try { lookup = SingletonAsset<ItemDatabase>.Instance.itemLookup; } catch { }

            if (objects != null && objects.Count > 0)
            {
                foreach (Item prefab in objects)
                {
                    if (prefab == null) continue;
                    ushort id = 0;
                    // If itemID throws, the id stays 0.
                    try { id = prefab.itemID; } catch { }
                    AddItem(list, seen, id, prefab);
                }
            }
            else if (lookup != null)
            {
                List<ushort> ids = new List<ushort>(lookup.Keys);
                // Sorted so that among duplicate names, the lowest id is kept.
                ids.Sort();
                foreach (ushort id in ids)
                {
                    Item prefab;
                    if (lookup.TryGetValue(id, out prefab) && prefab != null) AddItem(list, seen, id, prefab);
                }
            }
            else
            {
                // Last resort: probe ids 0..1023.
                for (int id = 0; id <= 1023; id++)
                {
                    Item prefab = null;
                    try
                    {
                        if (!ItemDatabase.TryGetItem((ushort)id, out prefab) || prefab == null) continue;
                    }
                    catch { continue; }
                    AddItem(list, seen, (ushort)id, prefab);
                }
            }

            // Items sharing a display name show their internal name too.
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (KitItem k in list)
            {
                int n;
                counts.TryGetValue(k.display, out n);
                counts[k.display] = n + 1;
            }
            foreach (KitItem k in list)
            {
                int n;
                if (counts.TryGetValue(k.display, out n) && n > 1 && !string.IsNullOrEmpty(k.internalName)
                    && !string.Equals(k.display, k.internalName, StringComparison.OrdinalIgnoreCase))
                    k.display = k.display + " (" + k.internalName + ")";
            }

            // Sorted by group, then family or name key, then id, so the order is fixed even for
            // equal names.
            list.Sort((k1, k2) =>
            {
                if (k1.rank != k2.rank) return k1.rank.CompareTo(k2.rank);
                int c = string.Compare(k1.sortKey ?? k1.internalName, k2.sortKey ?? k2.internalName, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : k1.id.CompareTo(k2.id);
            });
            if (list.Count > 0) _items = list; // nothing found - try again next time
            return list;
        }

        KitItem ItemById(int id)
        {
            List<KitItem> all = Items();
            // A linear search, and each slot tile calls this on every GUI pass.
            for (int i = 0; i < all.Count; i++) if (all[i].id == id) return all[i];
            return null;
        }

        static Texture2D IconFor(string internalName, Item prefab)
        {
            if (string.IsNullOrEmpty(internalName)) return null;
            Texture2D cached;
            // Misses are cached as null too, so a missing icon is not looked up again.
            if (IconCache.TryGetValue(internalName, out cached)) return cached;
            try
            {
                if (prefab != null && prefab.UIData != null)
                {
                    try { cached = prefab.UIData.GetIcon(); }
                    catch { }
                    // Falls back to the icon field when GetIcon returns nothing or throws.
                    if (cached == null) cached = prefab.UIData.icon;
                }
                // Only the Warpsketball gets a recoloured copy of its icon. If recolouring fails,
                // the plain icon is kept.
                if (cached != null && string.Equals(internalName, "Warpsketball", StringComparison.OrdinalIgnoreCase))
                {
                    Texture2D tinted = WarpBallFromBasketball(cached);
                    if (tinted != null) cached = tinted;
                }
            }
            catch { }
            IconCache[internalName] = cached;
            return cached;
        }

        /// <summary>
        /// Copies a texture into a plain readable RGBA32 texture through a
        /// temporary render texture. Null if that fails.
        /// </summary>
        static Texture2D ReadableCopy(Texture src)
        {
            if (src == null || src.width <= 0 || src.height <= 0) return null;
            // The active render texture is restored and the temporary one released in finally,
            // even on failure.
            RenderTexture prev = RenderTexture.active;
            RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            try
            {
                // Copying through a render texture works for source textures that are not
                // CPU-readable.
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                Texture2D copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
                copy.hideFlags = HideFlags.HideAndDontSave;
                // ReadPixels reads from the active render texture set just above.
                copy.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
                copy.Apply();
                return copy;
            }
            catch { return null; }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        /// <summary>
        /// Recolors the basketball icon for the Warpsketball: the ball's
        /// shading is mapped onto a blue base that blends into bands of light
        /// colors in its darker parts. Null if the icon cannot be read or is
        /// too flat to recolor.
        /// </summary>
        static Texture2D WarpBallFromBasketball(Texture src)
        {
            Texture2D copy = ReadableCopy(src);
            if (copy == null) return null;
            try
            {
                int w = copy.width, h = copy.height;
                Color[] px = copy.GetPixels();
                float lumMin = 1f, lumMax = 0f;
                int solid = 0;
                for (int i = 0; i < px.Length; i++)
                {
                    // Only pixels at least half opaque set the brightness range.
                    if (px[i].a < 0.5f) continue;
                    // Rec. 601 luma weights.
                    float lum = px[i].r * 0.299f + px[i].g * 0.587f + px[i].b * 0.114f;
                    if (lum < lumMin) lumMin = lum;
                    if (lum > lumMax) lumMax = lum;
                    solid++;
                }
                // Fewer than 16 solid pixels or a range under 0.05 returns null. This also keeps
                // the division below away from a tiny range.
                if (solid < 16 || lumMax - lumMin < 0.05f) return null;

                Color dark = new Color(0.09f, 0.11f, 0.38f, 1f);
                Color light = new Color(0.2f, 0.27f, 0.68f, 1f);
                Color[] bands = new Color[] { new Color(0.45f, 1f, 0.95f, 1f), new Color(1f, 0.55f, 0.95f, 1f), new Color(0.85f, 1f, 0.5f, 1f) };
                Color[] outPx = new Color[px.Length];
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        int idx = y * w + x;
                        Color c = px[idx];
                        // Fully transparent pixels stay fully transparent.
                        if (c.a <= 0f) { outPx[idx] = new Color(0f, 0f, 0f, 0f); continue; }
                        // Brightness is stretched to 0..1 over the icon's own range.
                        float t = Mathf.Clamp01((c.r * 0.299f + c.g * 0.587f + c.b * 0.114f - lumMin) / (lumMax - lumMin));
                        Color baseCol = Color.Lerp(dark, light, t);
                        // Vertical position across the three bands. Example with h = 64: y = 0
                        // gives band 0, the first colour. y = 32 gives 1.52, about halfway from
                        // the second colour to the third. y = 63 gives 3, clamped to index 2 and
                        // blended fully into bands[0].
                        float band = (float)y / Mathf.Max(1, h - 1) * bands.Length;
                        int bi = Mathf.Clamp((int)band, 0, bands.Length - 1);
                        Color glow = Color.Lerp(bands[bi], bands[(bi + 1) % bands.Length], band - bi);
                        // Glow weight: t <= 0.27 gives full glow, t >= 0.72 gives the plain base,
                        // with a smooth blend in between.
                        float mix = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((0.72f - t) / 0.45f));
                        Color outCol = Color.Lerp(baseCol, glow, mix);
                        // The source alpha is kept, so the outline matches.
                        outCol.a = c.a;
                        outPx[idx] = outCol;
                    }
                }
                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.hideFlags = HideFlags.HideAndDontSave;
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.SetPixels(outPx);
                tex.Apply();
                return tex;
            }
            catch { return null; }
            finally
            {
                // The readable copy is always destroyed, and only the new texture is returned.
                UnityEngine.Object.Destroy(copy);
            }
        }
    }
}
