/*
 * Holds the mod's static helpers for portal trips to a map pin, quick-stacking into nearby chests,
 * quick-stack locks, guarded callbacks and scythe harvesting. A portal trip starts a normal
 * teleport towards the pin and keeps its plan in `_trip`. BeforeTeleportStep then moves the exit
 * to a portal that has loaded near the pin, or sends the player back to the departure portal once
 * a short grace runs out. A quick stack first fills chests this game owns, then asks other holders
 * for theirs and reports once that batch is answered. Locks are read from the player's or the
 * item's custom data, and the inventory grid draws them as overlays. The scythe swing picks the
 * crops near the blade that the game's own harvest left alone.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils
{
    public static class PortalTravel
    {
        /// <summary>
        /// Portals that registered themselves, kept so arrival portals can be found by position;
        /// entries go stale when their objects are destroyed.
        /// </summary>
        private static readonly List<TeleportWorld> Loaded = new List<TeleportWorld>();
        private const float PortalGrace = 1.5f;

        private class Trip
        {
            public Vector3 Target;
            public Minimap.PinData Pin;
            public Vector3 HomePos;
            public Quaternion HomeRot;
            public float ReadyTime = -1f;
            public float StartTime;
        }

        private static Trip _trip;
        private static string _message;
        private static Vector3? _arrival;

        public static void Register(TeleportWorld portal)
        {
            // Unity's `==` treats destroyed objects as null, so this drops portals that have been
            // unloaded since they registered, and the list doesn't keep growing.
            Loaded.RemoveAll(p => p == null);
            if (!Loaded.Contains(portal))
            {
                Loaded.Add(portal);
            }
        }

        /// <summary>
        /// Returns the nearest registered portal within `range` on the horizontal plane, so height
        /// is ignored. The range is inclusive, and on equal distances the later entry wins. Portals
        /// without a network view or ZDO are skipped. For example, with range 2 and portals 1.5 and
        /// 0.8 away, the result is the one at 0.8; with none inside 2, the result is null.
        /// </summary>
        public static TeleportWorld LoadedPortalNear(Vector3 pos, float range)
        {
            TeleportWorld best = null;
            float bestDistance = range;
            foreach (TeleportWorld portal in Loaded)
            {
                if (portal == null || portal.m_nview == null || portal.m_nview.GetZDO() == null)
                {
                    continue;
                }
                float d = global::Utils.DistanceXZ(portal.transform.position, pos);
                if (d <= bestDistance)
                {
                    best = portal;
                    bestDistance = d;
                }
            }
            return best;
        }

        /// <summary>
        /// Checks the world's portal rules in order: no portals at all, then the boss rule, which
        /// applies during a boss event or while the active-boss key holds time left, then the
        /// player's items. The first failure shows its message and returns false.
        /// </summary>
        public static bool Allowed(Player player, TeleportWorld from)
        {
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blocked");
                return false;
            }
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBossPortals) && (RandEventSystem.instance.GetBossEvent() != null ||
                (ZoneSystem.instance.GetGlobalKey(GlobalKeys.activeBosses, out float timeLeft) && timeLeft > 0f)))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss");
                return false;
            }
            if (!player.IsTeleportable(from.m_allowAllItems))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false when a rule or an ownership precondition fails. With a cart or creature,
        /// it returns true as soon as ownership has been asked for; Start runs later in the
        /// callback, and its own result is not passed back here.
        /// </summary>
        public static bool Go(Player player, TeleportWorld from, Minimap.PinData pin, Vagon cart = null, Character creature = null, bool summons = true)
        {
            if (player == null || from == null || pin == null || !Allowed(player, from))
            {
                return false;
            }
            // We can only move what we own; ownership is asked for first and the trip goes once it comes back granted.
            if (cart != null && !PortalCart.CanSend(player, cart, from))
            {
                return false;
            }
            if (creature != null && !PortalTame.CanSend(player, creature))
            {
                return false;
            }
            // A cart takes precedence: when both a cart and a creature are given, only the cart
            // goes along and the creature is not sent.
            if (cart != null)
            {
                PortalCarry.WhenOwned(cart.m_nview, "RPC_RequestOwn", PortalCart.Name(cart), () => Start(player, from, pin, cart,
                    null, summons));
            }
            else if (creature != null)
            {
                PortalCarry.WhenOwned(creature.m_nview, "QoL_PortalRequestOwn", PortalTame.Name(creature), () => Start(player, from,
                    pin, null, creature, summons));
            }
            else
            {
                return Start(player, from, pin, null, null, summons);
            }
            return true;
        }

        /// <summary>
        /// Starts the game's teleport towards the pin and records the trip, so BeforeTeleportStep
        /// can later re-aim it at a real portal or bring the player home.
        /// </summary>
        private static bool Start(Player player, TeleportWorld from, Minimap.PinData pin, Vagon cart, Character creature,
            bool summons)
        {
            if (player == null || from == null)
            {
                return false;
            }
            // The fallback target is the pin itself. Pins that are not mod markers get their
            // height from the terrain, while mod markers keep their stored height. Either way the
            // target is lifted by one unit.
            Vector3 fallback = pin.m_pos;
            if (!PortalMarkers.IsModPin(pin) && WorldGenerator.instance != null)
            {
                fallback.y = WorldGenerator.instance.GetHeight(fallback.x, fallback.z);
            }
            fallback += Vector3.up;
            Quaternion homeRot = from.transform.rotation;
            // The home position uses the same exit formula as arrival. A portal at the origin
            // facing +z with an exit distance of 2 gives (0, 1, 2).
            Trip trip = new Trip
            {
                Target = pin.m_pos,
                Pin = pin,
                HomePos = from.transform.position + (homeRot * Vector3.forward) * from.m_exitDistance + Vector3.up,
                HomeRot = homeRot,
                StartTime = Time.time
            };

            // Vanilla, then re-aimed once TeleportStep learns which portal we came out at.
            if (!player.TeleportTo(fallback, player.transform.rotation, true))
            {
                // When the teleport is refused, nothing is recorded, and the cart, tame and
                // summons stay where they are.
                return false;
            }
            FastPortals.TripStarted();
            // Setting `_trip` clears any pending arrival mark, so a vanilla trip's mark can't land
            // on this one.
            _trip = trip;
            _arrival = null;
            if (cart != null)
            {
                PortalCart.Depart(cart);
            }
            if (creature != null)
            {
                PortalTame.Depart(creature);
            }
            if (summons)
            {
                PortalSummons.Depart(player, from);
            }
            Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed, 1f);
            PortalMarkers.Mark(from);
            Plugin.Log.LogInfo($"[Portals] Travelling from '{from.GetText()}' at {from.transform.position} to '{pin.m_name}' at {pin.m_pos}.");
            return true;
        }

        /// <summary>
        /// The vanilla trip's linked portal is read through its ZDO. Its position is kept so the
        /// exit portal can be marked once the teleport ends; when there is no connection, nothing
        /// is kept.
        /// </summary>
        public static void VanillaTripStarted(TeleportWorld from)
        {
            PortalMarkers.Mark(from);
            ZDO zdo = ZDOMan.instance.GetZDO(from.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            _arrival = zdo?.GetPosition();
        }

        /// <summary>
        /// Runs with each teleport update. Messages and arrival marks wait until the teleport has
        /// ended. While a mod trip is active it returns false when it holds the player or sends
        /// them home; otherwise it returns true.
        /// </summary>
        public static bool BeforeTeleportStep(Player player, float dt)
        {
            // A message queued by GoHome is shown here, once the player is no longer teleporting.
            if (!player.m_teleporting && _message != null)
            {
                player.Message(MessageHud.MessageType.Center, _message);
                _message = null;
            }
            // Only a portal within 2 units of the recorded exit position counts; when none is
            // loaded there, the mark call gets null.
            if (!player.m_teleporting && _arrival.HasValue)
            {
                PortalMarkers.Mark(LoadedPortalNear(_arrival.Value, 2f));
                _arrival = null;
            }
            if (_trip == null)
            {
                return true;
            }
            // The game ended the teleport before a portal was found, so the plan is dropped
            // without re-aiming.
            if (!player.m_teleporting)
            {
                Plugin.Log.LogInfo($"[Portals] The trip to '{_trip.Pin?.m_name}' was ended by the game after {Time.time - _trip.StartTime:0.0} s, at {player.transform.position}.");
                _trip = null;
                return true;
            }
            // Nothing changes until the game's timer is past 8 and the target area has loaded, so
            // the portal search only runs against a ready area.
            if (player.m_teleportTimer <= 8f || !ZNetScene.instance.IsAreaReady(player.m_teleportTargetPos))
            {
                return true;
            }

            // The search radius depends on the pin kind, through PortalMarkers.PortalRange.
            TeleportWorld arrival = LoadedPortalNear(_trip.Target, PortalMarkers.PortalRange(_trip.Pin));
            if (arrival == null)
            {
                // The grace counts from the first ready step without a portal. If the area is
                // ready at t=10 and a portal loads at 10.9, the player is held and then re-aimed.
                // If there is still none at 11.5, GoHome runs.
                if (_trip.ReadyTime < 0f)
                {
                    _trip.ReadyTime = Time.time;
                }
                if (Time.time - _trip.ReadyTime < PortalGrace)
                {
                    Hold(player, dt);
                    return false;
                }
                GoHome(player);
                return false;
            }

            // The exit is re-aimed in front of the found portal, using the same offset and
            // rotation as the home position.
            Quaternion rot = arrival.transform.rotation;
            player.m_teleportTargetPos = arrival.transform.position + (rot * Vector3.forward) * arrival.m_exitDistance + Vector3.up;
            player.m_teleportTargetRot = rot;
            float miss = global::Utils.DistanceXZ(arrival.transform.position, _trip.Target);
            Plugin.Log.LogInfo($"[Portals] Arrived at '{_trip.Pin?.m_name}' after {Time.time - _trip.StartTime:0.0} s; portal {miss:0} m from the marker.");
            _trip = null;
            PortalMarkers.Mark(arrival);
            return true;
        }

        /// <summary>
        /// Keeps the player pinned at the target with zero velocity and pushes the timer forward by
        /// this frame's time while the grace runs.
        /// </summary>
        private static void Hold(Player player, float dt)
        {
            player.m_teleportTimer += dt;
            player.transform.position = player.m_teleportTargetPos;
            player.transform.rotation = player.m_teleportTargetRot;
            player.m_body.linearVelocity = Vector3.zero;
        }

        /// <summary>
        /// Turns the current teleport back to the departure portal and ends the trip. A mod marker
        /// that has no portal is removed, and the message, chosen by pin kind, waits in `_message`
        /// for BeforeTeleportStep.
        /// </summary>
        private static void GoHome(Player player)
        {
            Minimap.PinData pin = _trip.Pin;
            bool modPin = PortalMarkers.IsModPin(pin);
            Plugin.Log.LogInfo($"[Portals] No portal within {PortalMarkers.PortalRange(pin):0} m of '{pin?.m_name}' ({_trip.Target}) after {Time.time - _trip.StartTime:0.0} s; going back." +
                (modPin ? " Its marker is removed." : ""));
            if (modPin)
            {
                PortalMarkers.Remove(pin);
            }
            player.m_teleportTargetPos = _trip.HomePos;
            player.m_teleportTargetRot = _trip.HomeRot;
            // The timer is set back to 5, below the 8 that BeforeTeleportStep waits for.
            player.m_teleportTimer = 5f;
            _trip = null;
            _message = ModLocalization.Get(modPin ? "qol_portal_gone" : "qol_portal_gone_pin");
        }
    }

    public static class QuickStackHelper
    {
        /// <summary>
        /// State for one quick stack, shared by the direct fills, the fills of handed-over chests
        /// and Finish. Stored counts moved items per item name, and Targeted lists every name that
        /// was tried against a chest.
        /// </summary>
        private class Run
        {
            public Player Player;
            public ItemDrop.ItemData Only;
            public bool OnlyExisting;
            public readonly Dictionary<string, int> Stored = new Dictionary<string, int>();
            public readonly HashSet<string> Targeted = new HashSet<string>();
            public readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
            public int Moved;
            public int Chests;
            public int Asked;
            public int Busy;
            public int Unanswered;
            public bool Done;
        }

        /// <summary>
        /// The run in progress; a new quick stack is ignored until this one is marked Done.
        /// </summary>
        private static Run _current;
        private const int HotbarRow = 0;

        // MoveItemToThis leaves the same object behind with less stacked, so what moved is the stack before minus what is left in it.
        private static int RemainingStack(Inventory inv, ItemDrop.ItemData item) => inv.ContainsItem(item) ? item.m_stack : 0;

        private static void Add(Dictionary<string, int> counts, string key, int amount)
        {
            counts.TryGetValue(key, out int have);
            counts[key] = have + amount;
        }

        /// <summary>
        /// With a chosen item, that exact stack always qualifies, and other stacks of the same name
        /// qualify only outside the hotbar row.
        /// </summary>
        private static bool Picked(ItemDrop.ItemData item, ItemDrop.ItemData only) => item == only ||
            (item.m_gridPos.y != HotbarRow && item.m_shared.m_name == only.m_shared.m_name);

        /// <summary>
        /// Null items, equipped items and items in equipment-slot rows never move. Without a chosen
        /// item, hotbar items and locked items stay as well.
        /// </summary>
        private static bool Candidate(Run run, Inventory playerInv, ItemDrop.ItemData item)
        {
            if (item == null || item.m_equipped || EquipmentSlots.IsSlotCell(playerInv, item.m_gridPos.y))
            {
                return false;
            }
            return run.Only == null ? item.m_gridPos.y != HotbarRow && !QuickStackLocks.IsLocked(item) : Picked(item, run.Only);
        }

        /// <summary>
        /// True when at least one candidate item passes the existing-stack rule for this chest.
        /// Free room is not checked, so only chests that could take something are asked for from
        /// other players.
        /// </summary>
        private static bool Wants(Run run, Container container)
        {
            Inventory inv = container.GetInventory();
            Inventory playerInv = run.Player.GetInventory();
            foreach (ItemDrop.ItemData item in playerInv.GetAllItems())
            {
                if (Candidate(run, playerInv, item) && (!run.OnlyExisting || inv.CountItems(item.m_shared.m_name) > 0))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fills the chests this game owns at once, then asks whoever holds the others to hand them
        /// over. Each handed-over chest is filled as it arrives, and Finish reports when the batch
        /// callback fires.
        /// </summary>
        public static void DoQuickStack(Player player, ItemDrop.ItemData only = null)
        {
            if (player == null)
            {
                return;
            }
            Inventory playerInv = player.GetInventory();
            if (playerInv == null)
            {
                return;
            }
            if (_current != null && !_current.Done)
            {
                return;
            }

            List<Container> containers = ContainerHelper.GetNearbyContainers(player.transform.position,
                Plugin.QuickStackRange.Value, player.GetPlayerID());
            // With no chest in range, the run is never started, so `_current` stays as it was.
            if (containers == null || containers.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_quickstack_nochests"));
                return;
            }

            // With nothing eligible in the inventory, the player is told so and no chest is
            // touched.
            Run run = new Run { Player = player, Only = only, OnlyExisting = Plugin.QuickStackOnlyExistingStacks.Value };
            if (!playerInv.GetAllItems().Exists(item => Candidate(run, playerInv, item)))
            {
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_quickstack_nothing"));
                return;
            }

            _current = run;
            List<Container> helped = new List<Container>();
            foreach (Container container in containers)
            {
                if (container.GetInventory() != null && container.IsOwner())
                {
                    Fill(run, container);
                }
            }
            // Only chests owned elsewhere that could take something are asked for, which keeps the
            // handover batch small.
            foreach (Container container in containers)
            {
                if (container.GetInventory() != null && !container.IsOwner() && Wants(run, container))
                {
                    helped.Add(container);
                }
            }

            ChestHandover.Request(helped, player.GetPlayerID(), container => Fill(run, container), batch =>
            {
                run.Asked = batch.Asked;
                run.Busy = batch.Refused;
                run.Unanswered = batch.Unanswered;
                Finish(run);
            });
        }

        /// <summary>
        /// Offers each candidate item to one chest, and counts the chest in Chests only if it took
        /// at least one item.
        /// </summary>
        private static void Fill(Run run, Container container)
        {
            Inventory inv = container.GetInventory();
            Inventory playerInv = run.Player.GetInventory();
            if (inv == null || playerInv == null)
            {
                return;
            }
            bool placedAny = false;
            // A copy is iterated because moving a whole stack removes it from the inventory's own
            // list.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(playerInv.GetAllItems()))
            {
                if (!Candidate(run, playerInv, item))
                {
                    continue;
                }
                string name = item.m_shared.m_name;
                if (run.OnlyExisting && inv.CountItems(name) <= 0)
                {
                    continue;
                }

                run.Targeted.Add(name);
                int before = item.m_stack;
                inv.MoveItemToThis(playerInv, item);
                // A stack of 50 with room for 30 leaves 20, so 30 moved. When the whole stack
                // goes, the item is no longer in the inventory and all 50 count.
                int moved = before - RemainingStack(playerInv, item);
                if (moved > 0)
                {
                    placedAny = true;
                    run.Moved += moved;
                    Add(run.Stored, name, moved);
                    // The icon is taken here, while the item object is still at hand, since a
                    // fully moved stack is gone by the time Finish runs.
                    run.Icons[name] = item.GetIcon();
                }
            }
            if (placedAny)
            {
                run.Chests++;
            }
        }

        // A message per chest reporting the loose remainder of a single item would read as five rejections out of five.
        private static void Finish(Run run)
        {
            run.Done = true;
            Player player = run.Player;
            if (player == null)
            {
                return;
            }
            Inventory playerInv = player.GetInventory();

            // What is left of each tried item name, summed over the candidate stacks still in the
            // inventory.
            Dictionary<string, int> loose = new Dictionary<string, int>();
            foreach (ItemDrop.ItemData item in playerInv.GetAllItems())
            {
                string name = item.m_shared.m_name;
                if (run.Targeted.Contains(name) && Candidate(run, playerInv, item))
                {
                    Add(loose, name, item.m_stack);
                    run.Icons[name] = item.GetIcon();
                }
            }

            foreach (KeyValuePair<string, int> entry in run.Stored)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    ModLocalization.Get("qol_quickstack_stored", Localization.instance.Localize(entry.Key)), entry.Value, run.Icons[entry.Key]);
            }
            // No-room lines are shown only when every chest that was asked for answered and none
            // was in use, since otherwise the leftovers may have had somewhere to go.
            if (run.Busy == 0 && run.Unanswered == 0)
            {
                foreach (KeyValuePair<string, int> entry in loose)
                {
                    player.Message(MessageHud.MessageType.TopLeft,
                        ModLocalization.Get("qol_quickstack_noroom", Localization.instance.Localize(entry.Key)), entry.Value, run.Icons[entry.Key]);
                }
            }
            // Only one centre message is shown. An unanswered chest outranks a chest in use, which
            // outranks "nothing to stack".
            if (run.Unanswered > 0)
            {
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_quickstack_unreliable"));
            }
            else if (run.Busy > 0)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            }
            else if (run.Moved == 0 && loose.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_quickstack_nothing"));
            }
            if (run.Moved > 0 || run.Asked > 0)
            {
                Plugin.Log.LogInfo($"[QuickStack] Moved {run.Moved} item(s) from {player.GetPlayerName()} into {run.Chests} chest(s); " +
                    $"asked other players' games for {run.Asked} chest(s): {run.Busy} in use there, {run.Unanswered} not handed over.");
            }
        }
    }

    public static class QuickStackLocks
    {
        public static QuickStackMode Mode => Plugin.QuickStackMode.Value;

        /// <summary>
        /// In slot mode the item's grid cell decides, and in item mode its custom data does. Any
        /// other mode locks nothing.
        /// </summary>
        public static bool IsLocked(ItemDrop.ItemData item)
        {
            switch (Mode)
            {
                case QuickStackMode.LockedSlots:
                    return LockedSlots().Contains(item.m_gridPos);
                case QuickStackMode.LockedItems:
                    return HasItemLock(item);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Answers for a grid cell rather than an item, and always false while the mod or quick
        /// stack is off. In item mode it looks at whatever the local player's inventory holds in
        /// that cell.
        /// </summary>
        public static bool IsFixedCell(int x, int y)
        {
            if (!Plugin.ModEnabled.Value || !Plugin.QuickStackEnabled.Value)
            {
                return false;
            }
            switch (Mode)
            {
                case QuickStackMode.LockedSlots:
                    return LockedSlots().Contains(new Vector2i(x, y));
                case QuickStackMode.LockedItems:
                    Player player = Player.m_localPlayer;
                    return player != null && HasItemLock(player.GetInventory().GetItemAt(x, y));
            }
            return false;
        }

        /// <summary>
        /// The hint text for the current mode; both lock modes include the configured key's name.
        /// </summary>
        public static string Hint()
        {
            string key = ModSettingsTab.KeyName(Plugin.QuickStackLockKey.Value);
            switch (Mode)
            {
                case QuickStackMode.LockedSlots:
                    return ModLocalization.Get("qol_quicklock_hint_slots", key);
                case QuickStackMode.LockedItems:
                    return ModLocalization.Get("qol_quicklock_hint_items", key);
                default:
                    return ModLocalization.Get("qol_quicklock_hint_hovered");
            }
        }

        // Inside m_customData so it travels with the item: save game and network.
        private const string ItemKey = "ValheimPureQoL.QuickStackLock";
        /// <summary>
        /// Only the key's presence counts; its value is never read.
        /// </summary>
        public static bool HasItemLock(ItemDrop.ItemData item) => item != null && item.m_customData.ContainsKey(ItemKey);

        /// <summary>
        /// Row 0, the hotbar, and equipment-slot rows can't be locked.
        /// </summary>
        private static bool Lockable(Inventory inventory, Vector2i pos) => pos.y >= 1 && !EquipmentSlots.IsSlotCell(inventory, pos.y);

        /// <summary>
        /// Flips the lock on one cell or on the item in it, depending on the mode. In the
        /// hovered-item mode nothing changes.
        /// </summary>
        public static void Toggle(Player player, Vector2i pos)
        {
            Inventory inventory = player.GetInventory();
            if (!Lockable(inventory, pos))
            {
                // Only the hotbar gets a message; equipment rows are ignored silently.
                if (pos.y < 1)
                {
                    player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_quicklock_hotbar"));
                }
                return;
            }

            if (Mode == QuickStackMode.LockedSlots)
            {
                HashSet<Vector2i> slots = LockedSlots();
                // Remove returns false when the cell wasn't locked, so this one branch both
                // unlocks and locks.
                if (!slots.Remove(pos))
                {
                    slots.Add(pos);
                }
                SaveSlots(player);
            }
            else if (Mode == QuickStackMode.LockedItems)
            {
                ItemDrop.ItemData item = inventory.GetItemAt(pos.x, pos.y);
                if (item == null)
                {
                    return;
                }
                // With the key absent, Remove returns false and the lock is added instead.
                if (!item.m_customData.Remove(ItemKey))
                {
                    item.m_customData[ItemKey] = "1";
                }
            }
        }

        /// <summary>
        /// Removes the item lock from every item in the inventory; items with empty custom data are
        /// skipped.
        /// </summary>
        public static void ForgetItemLocks(Inventory inventory)
        {
            foreach (ItemDrop.ItemData item in inventory.m_inventory)
            {
                if (item.m_customData.Count > 0)
                {
                    item.m_customData.Remove(ItemKey);
                }
            }
        }

        // True when there was one to take.
        public static bool ForgetItemLock(ItemDrop.ItemData item) => item != null && item.m_customData.Remove(ItemKey);

        private const string SlotsKey = "ValheimPureQoL.QuickStackLockedSlots";
        private static readonly HashSet<Vector2i> Slots = new HashSet<Vector2i>();
        private static Player _slotsOwner;
        /// <summary>
        /// Cached slot set for the local player, reloaded whenever the local player object changes.
        /// The stored text is read as "x,y" cells joined by ";", in invariant culture, so "3,1;0,2"
        /// gives (3,1) and (0,2). Malformed cells are skipped.
        /// </summary>
        private static HashSet<Vector2i> LockedSlots()
        {
            Player player = Player.m_localPlayer;
            if (player != _slotsOwner)
            {
                _slotsOwner = player;
                Slots.Clear();
                if (player != null && player.m_customData.TryGetValue(SlotsKey, out string data))
                {
                    foreach (string cell in data.Split(';'))
                    {
                        string[] xy = cell.Split(',');
                        if (xy.Length == 2 && int.TryParse(xy[0], System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out int x) &&
                            int.TryParse(xy[1], System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out int y))
                        {
                            Slots.Add(new Vector2i(x, y));
                        }
                    }
                }
            }
            return Slots;
        }

        /// <summary>
        /// Writes the set in the same "x,y;x,y" form the loader reads; the cell order follows the
        /// set's enumeration.
        /// </summary>
        private static void SaveSlots(Player player)
        {
            // An empty set removes the key instead of storing an empty string.
            if (Slots.Count == 0)
            {
                player.m_customData.Remove(SlotsKey);

                return;
            }
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            foreach (Vector2i slot in Slots)
            {
                if (builder.Length > 0)
                {
                    builder.Append(';');
                }
                builder.Append(slot.x.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                    .Append(slot.y.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            player.m_customData[SlotsKey] = builder.ToString();
        }

        /// <summary>
        /// Brings each slot's overlay in line with its lock state. Overlays are created only the
        /// first time a slot is locked, and an existing overlay is hidden when the slot is unlocked
        /// or locks don't apply.
        /// </summary>
        public static void ShowLocks(InventoryGrid grid)
        {
            // With the mod or quick stack off, or in hovered mode, every slot counts as unlocked,
            // so all overlays are hidden.
            bool quotable = Plugin.ModEnabled.Value && Plugin.QuickStackEnabled.Value && Mode != QuickStackMode.HoveredItem;
            Inventory inventory = grid.GetInventory();
            foreach (InventoryElement element in grid.m_elements)
            {
                bool locked = false;
                if (quotable)
                {
                    Vector2i pos = element.Position;
                    locked = Mode == QuickStackMode.LockedSlots ? LockedSlots().Contains(pos)
                        : HasItemLock(inventory.GetItemAt(pos.x, pos.y));
                }

                Transform tintTransform = element.transform.Find(TintName);
                if (tintTransform == null)
                {
                    if (!locked)
                    {
                        continue;
                    }
                    CreateOverlay(element);
                    tintTransform = element.transform.Find(TintName);
                }
                Transform badgeTransform = element.transform.Find(PadlockName);
                // SetActive is called only when the state differs, so repeated redraws leave
                // unchanged overlays alone.
                if (tintTransform.gameObject.activeSelf != locked)
                {
                    tintTransform.gameObject.SetActive(locked);
                }
                // The padlock may not exist, because CreateOverlay skips it when no lock icon is
                // loaded.
                if (badgeTransform != null && badgeTransform.gameObject.activeSelf != locked)
                {
                    badgeTransform.gameObject.SetActive(locked);
                }
            }
        }

        /// <summary>
        /// Amber at 35% opacity, laid over the slot.
        /// </summary>
        private static readonly Color Tint = new Color(1f, 0.62f, 0.15f, 0.35f);
        private const string TintName = "QoLLockTint";
        private const string PadlockName = "QoLLockPadlock";
        private const float PadlockSize = 22f;

        /// <summary>
        /// Builds a tint that fills the slot, plus a padlock badge when a lock icon is available.
        /// The child names are what ShowLocks looks up later.
        /// </summary>
        private static void CreateOverlay(InventoryElement element)
        {
            RectTransform tintRect = NewImage(TintName, element.transform, out UnityEngine.UI.Image tint);
            // As the first child, the tint is drawn beneath the slot's other children, such as the
            // item icon.
            tintRect.SetAsFirstSibling();
            tintRect.anchorMin = Vector2.zero;
            tintRect.anchorMax = Vector2.one;
            tintRect.offsetMin = Vector2.zero;
            tintRect.offsetMax = Vector2.zero;
            // Copying the slot's sprite and type gives the tint the slot's own shape and border.
            UnityEngine.UI.Image slotImage = element.GetComponent<UnityEngine.UI.Image>();
            if (slotImage != null && slotImage.sprite != null)
            {
                tint.sprite = slotImage.sprite;
                tint.type = slotImage.type;
            }
            tint.color = Tint;

            Sprite sprite = ModAssets.LockIcon;
            if (sprite == null)
            {
                return;
            }
            // The badge is 22 units square, centred 5.5 units in from the slot's bottom-left
            // corner.
            RectTransform badgeRect = NewImage(PadlockName, element.transform, out UnityEngine.UI.Image badge);
            badgeRect.anchorMin = Vector2.zero;
            badgeRect.anchorMax = Vector2.zero;
            badgeRect.pivot = new Vector2(0.5f, 0.5f);
            badgeRect.sizeDelta = new Vector2(PadlockSize, PadlockSize);
            badgeRect.anchoredPosition = new Vector2(5.5f, 5.5f);
            badge.sprite = sprite;
            badge.preserveAspect = true;
        }

        private static RectTransform NewImage(string name, Transform parent, out UnityEngine.UI.Image image)
        {
            // Passing false to SetParent keeps the local layout values instead of the world
            // position.
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(UnityEngine.UI.Image));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            image = go.GetComponent<UnityEngine.UI.Image>();
            // Turning off raycasting keeps the overlay from taking clicks or hover away from the
            // slot.
            image.raycastTarget = false;
            return rect;
        }
    }

}
