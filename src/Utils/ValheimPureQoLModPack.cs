/*
 * Gathers the mod's player-facing helpers as static classes that read their switches from the
 * `Plugin` and `FarmingSettings` config entries. `About` and `CheatFlag` show a yes/no popup
 * before they open a link or clear a profile's cheat record. `Appearance` treats one inventory row
 * (`EquipmentSlots.LookRow`) as look-only gear: it overrides the local player's visuals per slot,
 * swaps items into that row, and moves them out when the feature is switched off.
 * `BatchDepositHelper` fills a structure from the player's inventory and then from nearby
 * containers, and reports the final count through a caller-supplied callback. `BatchPlanting`
 * draws a grid of preview copies around the placement ghost every frame; the game's own placement
 * is bracketed by `BeforePlacement`, `Placed` and `AfterPlacement`, and that order is what
 * triggers planting the remaining cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimPureQoLModPack.Patches;

namespace ValheimPureQoLModPack.Utils
{
    public static class About
    {
        public const string Author = "TallaRel/Velvanix";
        private const string ContactForm = "https://tally.so/r/YOUR_FORM_ID";
        private const string Kofi = "https://ko-fi.com/velvanix";

        public static string Version() => Plugin.Version;
        public static string AuthorName() => Author;
        public static bool Always() => true;

        // Both actions open an external link in the player's browser and then run `done`.
        // Contact first confirms, then opens a form whose link carries the mod version and the
        // player's language.
        public static void AskContact(Action done)
        {
            // Both query values go through `Uri.EscapeDataString`, so spaces, ampersands or other
            // reserved characters in the version or the language name can't break the query
            // string.
            string url = ContactForm +
                         "?version=" + Uri.EscapeDataString(Plugin.Version) +
                         "&language=" + Uri.EscapeDataString(Localization.instance.GetSelectedLanguage());
            AskOpen("qol_about_contact_title", "qol_about_contact_text", url, done);
        }

        public static void AskKofi(Action done) => AskOpen("qol_about_kofi_title", "qol_about_kofi_text", Kofi, done);

        private static void AskOpen(string titleKey, string textKey, string url, Action done)
        {
            // Without the popup UI the link opens at once with no confirmation, and `done` still
            // runs, so the caller's follow-up never depends on the popup existing.
            if (!UnifiedPopup.IsAvailable())
            {
                Open(url);
                done?.Invoke();
                return;
            }

            // Each button pops the popup before it acts. Yes opens the link and then runs `done`;
            // No only runs `done`. Whichever is pressed, `done` runs exactly once.
            UnifiedPopup.Push(new YesNoPopup(
                ModLocalization.Get(titleKey),
                ModLocalization.Get(textKey),
                () => { UnifiedPopup.Pop(); Open(url); done?.Invoke(); },
                () => { UnifiedPopup.Pop(); done?.Invoke(); }));

            // Label the yes/no buttons explicitly.
            UnifiedPopup popup = UnifiedPopup.instance;
            // The captions are written after `Push`, so they land on the popup that was just
            // shown, using that instance's own ok and cancel text, localized.
            popup.buttonRightText.text = Localization.instance.Localize(popup.okText);
            popup.buttonLeftText.text = Localization.instance.Localize(popup.cancelText);
        }

        private static void Open(string url)
        {
            // `Application.OpenURL` passes the link to the system's default handler; the log line
            // records which link was opened.
            Application.OpenURL(url);
            Plugin.Log.LogInfo($"[About] Opened {url} in the browser.");
        }
    }

    /// <summary>
    /// Look-only gear lives in columns 0 to 3 of the look row of the local player's inventory.
    /// Items there change only how the character looks, not what is equipped.
    /// </summary>
    public static class Appearance
    {
        /// <summary>
        /// One column per visual slot: 0 helmet, 1 chest, 2 legs, 3 cape. The switches in `Hidden`
        /// and `Apply` must stay in step with this count.
        /// </summary>
        public const int Slots = 4;

        private static bool _showing;
        /// <summary>
        /// Set only while `OnSettingChanged` writes the setting back, so a handler call caused by
        /// that write returns at once.
        /// </summary>
        private static bool _reverting;

        /// <summary>
        /// Both the equipment-slot system and the appearance setting must be on; every other member
        /// checks this before it reads the look row.
        /// </summary>
        public static bool Enabled => EquipmentSlots.Active && Plugin.AppearanceSlots.Value;

        // Showing = the look has replaced what the character wears.
        public static bool Showing { get => _showing && Enabled; set => _showing = value; }

        // Can this gear go into the given appearance slot.
        public static bool Fits(ItemDrop.ItemData item, int x)
            => x >= 0 && x < Slots && EquipmentSlots.SlotIndex(item) == x;

        /// <summary>
        /// Returns null for any player other than the local one, so remote characters never get
        /// look overrides from here.
        /// </summary>
        public static ItemDrop.ItemData ItemAt(Player player, int x)
        {
            if (!Enabled || player != Player.m_localPlayer) return null;
            return player.m_inventory.GetItemAt(x, EquipmentSlots.LookRow);
        }

        // Whether the hide toggle for a slot is on (that slot shows bare).
        private static bool Hidden(int x) => x switch
        {
            0 => Plugin.HideHelmet.Value,
            1 => Plugin.HideChest.Value,
            2 => Plugin.HideLegs.Value,
            3 => Plugin.HideCape.Value,
            _ => false
        };

        // Swap the worn look for the appearance slot's item, per slot. A null item means "bare".
        public static void Apply(Player player, VisEquipment look)
        {
            // All four slots are visited on each call. Take slot 2 with its hide toggle on: `item`
            // is null, `prefab` is 0, and `SetLegItem(0)` shows bare legs even if trousers are
            // worn. With the toggle off and column 2 empty, the loop skips the slot and the worn
            // legs stay.
            if (player != Player.m_localPlayer || look == null || !Plugin.ModEnabled.Value) return;
            for (int x = 0; x < Slots; x++)
            {
                bool hide = Hidden(x);
                ItemDrop.ItemData item = hide ? null : ItemAt(player, x);
                if (!hide && item == null) continue; // empty slot: worn gear unchanged
                // The visual is chosen by the stable hash of the drop prefab's name; 0 stands for
                // no item.
                int prefab = item != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
                switch (x)
                {
                    case 0: look.SetHelmetItem(prefab); break;
                    case 1: look.SetChestItem(prefab); break;
                    case 2: look.SetLegItem(prefab); break;
                    case 3:
                        // The cape also carries variant and quality so the right version is shown;
                        // bare passes 0 for both.
                        look.SetShoulderItem(prefab, item != null ? item.m_variant : 0, item != null ? item.m_quality : 0);
                        break;
                }
            }
        }

        public static void Refresh(Player player)
        {
            // Only the character owned by this client is rebuilt. `SetupVisEquipment` re-applies
            // its visuals from the current state.
            if (player == null || player.m_visEquipment == null || player.m_nview == null || !player.m_nview.IsOwner()) return;
            player.SetupVisEquipment(player.m_visEquipment, false);
        }

        /// <summary>
        /// Returns true when it has handled the item, which consumes the click; false leaves it to
        /// the normal path. It acts only while the look is showing, the inventory is open, and the
        /// item is an unequipped piece of the player's own gear with a slot index from 0 to 3.
        /// </summary>
        public static bool TakeInstead(Player player, ItemDrop.ItemData item)
        {
            if (player != Player.m_localPlayer || item == null || item.m_equipped || !Showing) return false;
            if (!InventoryGui.IsVisible()) return false;
            Inventory inventory = player.m_inventory;
            if (!inventory.ContainsItem(item) || EquipmentSlots.SlotIndex(item) < 0 ||
                EquipmentSlots.SlotIndex(item) >= Slots) return false;
            // An item already in the look row is moved back out. The method returns true even when
            // there is no room, so it never falls through to an equip.
            if (item.m_gridPos.y == EquipmentSlots.LookRow)
            {
                if (EquipmentSlots.MoveOutOfSlot(inventory, item)) inventory.Changed();
                else player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_slot_noroom"));
                return true;
            }
            // Swap with whatever currently sits in that slot.
            Vector2i home = new Vector2i(EquipmentSlots.SlotIndex(item), EquipmentSlots.LookRow);
            ItemDrop.ItemData other = inventory.GetItemAt(home.x, home.y);
            // Grid positions are swapped by direct assignment, and `Changed()` then tells the
            // inventory to refresh.
            if (other != null) other.m_gridPos = item.m_gridPos;
            item.m_gridPos = home;
            inventory.Changed();
            return true;
        }

        // Items in the appearance slots cost no carry weight (own setting).
        public static float Weight(Inventory inventory)
        {
            // Gives the combined weight of look-row items, or 0 when the weightless setting, the
            // feature, or this being the slot inventory is off.
            if (!Plugin.AppearanceWeightless.Value || !Enabled || !EquipmentSlots.IsSlotInventory(inventory)) return 0f;
            float weight = 0f;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item.m_gridPos.y == EquipmentSlots.LookRow) weight += item.GetWeight();
            return weight;
        }

        // Move appearance items back into normal inventory space.
        public static bool Release(Player player)
        {
            // Returns true when there is nothing to move (no player, slots not ready or inactive),
            // so callers can treat that as fully released.
            if (player == null || !EquipmentSlots.IsReadyFor(player) || !EquipmentSlots.Active) return true;
            Inventory inventory = player.m_inventory;
            // Stays true only if every look-row item found room; one item left behind makes the
            // method return false.
            bool all = true;
            bool changed = false;
            // Loops over a copy of the item list, so moves made inside the loop cannot disturb the
            // enumeration.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToArray())
            {
                if (item.m_gridPos.y != EquipmentSlots.LookRow) continue;
                if (EquipmentSlots.MoveOutOfSlot(inventory, item)) changed = true;
                else all = false;
            }
            if (changed)
            {
                inventory.Changed();
                Plugin.Log.LogInfo($"[Appearance] Appearance items moved back into the inventory{(all ? "." : "; some stay (no room).")}");
            }
            return all;
        }

        public static void OnSettingChanged()
        {
            Player player = Player.m_localPlayer;
            if (player == null || _reverting) return;
            // Runs only when the mod and equipment slots are on and appearance slots were just
            // turned off. If some item can't leave the look row, the player is told and the
            // setting is forced back on, so no items sit in a row that is no longer shown.
            if (Plugin.ModEnabled.Value && Plugin.EquipmentSlots.Value && !Plugin.AppearanceSlots.Value && !Release(player))
            {
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_look_noroom_off"));
                _reverting = true;
                // The `finally` clears the reentrance flag even if a handler throws during the
                // write-back.
                try { Plugin.AppearanceSlots.Value = true; }
                finally { _reverting = false; }
            }
            player.m_inventory.UpdateTotalWeight(); // switching weightlessness changes what is carried
            // Runs on every setting change, including after a write-back, so visuals always match
            // the final setting.
            Refresh(player);
        }

        public static readonly Color Color = new Color(0.6f, 0.85f, 1f);
    }

    public static class BatchDepositHelper
    {
        /// <summary>
        /// True only with the mod and batch deposit both enabled, a key assigned (not `None`), and
        /// that key held this frame.
        /// </summary>
        public static bool IsModifierActive()
        {
            if (!Plugin.ModEnabled.Value || !Plugin.BatchDepositEnabled.Value)
                return false;
            KeyCode key = Plugin.BatchModifierKey.Value;
            return key != KeyCode.None && Input.GetKey(key);
        }

        /// <summary>
        /// Adds a hint line made of the modifier key's name, '+', the localized use binding, and
        /// the action text. The chests suffix appears only when `usesChests` is set and auto-pull
        /// is on.
        /// </summary>
        public static void AppendTooltip(ref string hoverText, string actionKey = "qol_hint_addall", bool usesChests = true)
        {
            if (!Plugin.ModEnabled.Value || !Plugin.BatchDepositEnabled.Value || !Plugin.ShowTooltipHint.Value)
                return;
            string modKey = Plugin.BatchModifierKey.Value.ToString();
            string use = Localization.instance.Localize("$KEY_Use");
            string chests = usesChests && Plugin.AutoPullFromChests.Value ? " " + ModLocalization.Get("qol_hint_inclchests") : "";
            hoverText += "\n[<color=yellow><b>" + modKey + "+" + use + "</b></color>] " + ModLocalization.Get(actionKey) + chests;
        }

        public static void AskForChests(Vector3 structurePos, params string[] itemNames)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || !Plugin.ModEnabled.Value || !Plugin.AutoPullFromChests.Value)
                return;

            long playerId = localPlayer.GetPlayerID();
            // Searches within the configured range around the structure, not around the player.
            List<Container> containers = ContainerHelper.GetNearbyContainers(structurePos, Plugin.AutoPullRange.Value, playerId);

            // The predicate marks a container that holds any of the named items; null names are
            // skipped.
            ContainerHelper.AskFor(containers, playerId, inv =>
            {
                foreach (string name in itemNames)
                    if (name != null && inv.CountItems(name) > 0) return true;
                return false;
            });
        }

        public static void ShowLocalizedMessage(Humanoid user, MessageHud.MessageType type, string templateKey, string arg = null)
        {
            if (user == null || string.IsNullOrEmpty(templateKey))
                return;
            string _msg;
            // The argument is localized first and then placed into the template; with no argument
            // the template is localized alone.
            if (!string.IsNullOrEmpty(arg))
            {
                string localizedArg = Localization.instance.Localize(arg);
                _msg = Localization.instance.Localize(templateKey, localizedArg);
            }
            else
                _msg = Localization.instance.Localize(templateKey);
            user.Message(type, _msg);
        }

        /// <summary>
        /// Returns false, with nothing changed, only when `user` or its inventory is null, or when
        /// the modifier isn't held and the player carries the item; that leaves the deposit to the
        /// caller. Every other path returns true and shows a message.
        /// </summary>
        public static bool TryDeposit(Humanoid user, Vector3 structurePos,
            string itemName, int currentAmount, int maxAmount, Action<int> sendRpcs,
            string fullMsgKey = "$msg_itsfull", string emptyMsgKey = "$msg_donthaveany",
            string successMsgKey = "$msg_added", bool useChests = true)
        {
            if (user == null)
                return false;
            var inventory = user.GetInventory();
            if (inventory == null)
                return false;

            // For example, `maxAmount` 10 and `currentAmount` 7 give `toAdd` 3; 0 or less means
            // the structure is full.
            int toAdd = maxAmount - currentAmount;
            if (toAdd <= 0)
            {
                ShowLocalizedMessage(user, MessageHud.MessageType.Center, fullMsgKey, itemName);
                return true;
            }

            bool bulk = IsModifierActive();
            int playerCount = inventory.CountItems(itemName);
            if (!bulk && playerCount > 0)
                return false;

            List<Container> nearbyChests = null;
            int chestCount = 0;
            if (useChests && Plugin.AutoPullFromChests.Value)
            {
                // A non-player user gets ID 0 for the container search.
                long playerID = user is Player player ? player.GetPlayerID() : 0L;
                nearbyChests = ContainerHelper.GetNearbyContainers(
                    structurePos, Plugin.AutoPullRange.Value, playerID);
                chestCount = ContainerHelper.CountItemsInContainers(nearbyChests, itemName);
                // Asks for more when the combined stock is short of what this press wants: all of
                // `toAdd` when bulk, one otherwise. With `toAdd` 5, 2 carried and 1 in chests, 3 <
                // 5 triggers the ask, and the deposit still goes ahead with the 3 available now.
                if (playerCount + chestCount < (bulk ? toAdd : 1))
                    ContainerHelper.AskForItem(nearbyChests, itemName, playerID);
            }

            int available = playerCount + chestCount;
            if (available <= 0)
            {
                ShowLocalizedMessage(user, MessageHud.MessageType.Center, emptyMsgKey, itemName);
                return true;
            }

            // A plain press moves exactly one item, taken from chests, because it only gets here
            // when the player carries none.
            int amountToMove = bulk ? Mathf.Min(toAdd, available) : 1;
            if (amountToMove <= 0)
                return true;

            try
            {
                // The player's inventory is drained first and chests cover the rest. With `toAdd`
                // 5, 2 carried and 10 in chests, 2 come from the player and 3 from chests.
                int fromPlayer = Mathf.Min(playerCount, amountToMove);
                if (fromPlayer > 0)
                    inventory.RemoveItem(itemName, fromPlayer);

                int remaining = amountToMove - fromPlayer;
                if (remaining > 0)
                {
                    // The amount is recomputed from what the containers actually gave, so the
                    // callback and the message use the real count. If that comes to 0, the method
                    // returns with no callback.
                    amountToMove = fromPlayer + ContainerHelper.RemoveItemsFromContainers(nearbyChests, itemName, remaining);
                    if (amountToMove <= 0) return true;
                }

                // The callback gets the final count and is what applies it to the structure.
                if (sendRpcs != null)
                    sendRpcs(amountToMove);
                string localizedName = Localization.instance.Localize(itemName);
                string messageArg = bulk
                    ? string.Format("{0} x{1}", localizedName, amountToMove)
                    : localizedName;
                ShowLocalizedMessage(user,
                    bulk ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.TopLeft,
                    successMsgKey, messageArg);
            }
            catch (Exception ex)
            {
                // Errors are logged and the call still returns true as handled.
                Safely.Log("Batch deposit", ex);
            }
            return true;
        }
    }

    /// <summary>
    /// While the batch key is held in place mode with a free-standing plant or planted marker
    /// selected, the ghost marks the first grid cell and every other cell gets an inert copy as a
    /// preview. One successful placement of the ghost then plants every valid cell that remains.
    /// </summary>
    public static class BatchPlanting
    {
        private sealed class Spot
        {
            public Vector3 Position;
            /// <summary>
            /// True when the downward ray found solid ground for this cell.
            /// </summary>
            public bool Ground;
            /// <summary>
            /// True when the ground also passes every rule in `CanPlant`; only these cells are
            /// tried at planting time.
            /// </summary>
            public bool Valid;
        }

        private static readonly List<Spot> Spots = new List<Spot>();
        private static readonly List<GameObject> Previews = new List<GameObject>();
        /// <summary>
        /// The ghost the current previews were copied from; a different ghost means the piece
        /// changed and the previews are rebuilt.
        /// </summary>
        private static GameObject _previewsOf;
        private static GameObject _holder;
        private static int _colorId;
        private static int _emissionId;
        private static Piece _piece;
        private static Quaternion _rotation;
        private static bool _inPlacement;
        /// <summary>
        /// Set by `Placed` when the game placed the ghost's own piece, and read once by
        /// `AfterPlacement`.
        /// </summary>
        private static bool _anchorPlaced;
        /// <summary>
        /// True while this class places the extra pieces, so `Placed` ignores them.
        /// </summary>
        private static bool _planting;
        /// <summary>
        /// Scroll-wheel input gathered until it passes the player's threshold.
        /// </summary>
        private static float _scroll;
        private static int _spaceMask;

        private static bool KeyHeld()
        {
            KeyCode key = FarmingSettings.BatchPlantingKey.Value;
            return key != KeyCode.None && Input.GetKey(key);
        }

        // Plants that need nothing to attach to, or planted markers.
        private static bool Plantable(Piece piece)
        {
            // Repair and remove modes don't count. Plants that need something to attach to
            // (`m_attachDistance` > 0) are excluded. A piece without `Plant` must carry
            // `PlantedMarker`.
            if (piece == null || piece.m_repairPiece || piece.m_removePiece) return false;
            Plant plant = piece.GetComponent<Plant>();
            if (plant != null) return plant.m_attachDistance <= 0f;
            return piece.GetComponent<PlantedMarker>() != null;
        }

        private static bool On(Player player, out Piece piece)
        {
            piece = null;
            if (!Plugin.ModEnabled.Value || !FarmingSettings.BatchPlanting.Value || player != Player.m_localPlayer) return false;
            if (!player.InPlaceMode() || player.m_buildPieces == null || !KeyHeld()) return false;
            piece = player.m_buildPieces.GetSelectedPiece();
            return Plantable(piece);
        }

        public static void UpdatePreviews(Player player)
        {
            GameObject ghost = player.m_placementGhost;
            // Previews vanish as soon as the key is released, the mode is left, or the ghost is
            // hidden.
            if (!On(player, out Piece piece) || ghost == null || !ghost.activeSelf) { Clear(); return; }
            if (_previewsOf != ghost) Clear();
            _previewsOf = ghost;
            _piece = piece;
            _rotation = ghost.transform.rotation; // exactly what PlacePieces plants
            Plant plant = piece.GetComponent<Plant>();
            FarmingKinds.Kind kind = FarmingKinds.Find(global::Utils.GetPrefabName(piece.gameObject));
            // Spacing comes from the plant's own grow radius, else the known kind's radius, else
            // 0, scaled by the kind's spacing or 1 when the kind is unknown.
            float spacing = PlantMath.Spacing(plant != null ? plant.m_growRadius : kind != null ? kind.GrowRadius : 0f,
                kind != null ? kind.Spacing : 1f);
            List<Vector3> spots = PlantMath.Grid(ghost.transform.position,
                FarmingSettings.BatchColumns.Value, FarmingSettings.BatchRows.Value, spacing);
            // The first cell is the ghost itself; the others get a spot each.
            Spots.Clear();
            // `Spots[i - 1]` matches grid cell `i`, and `Previews[k]` always belongs to
            // `Spots[k]`.
            for (int i = 1; i < spots.Count; i++)
            {
                Spot spot = new Spot();
                spot.Ground = Ground(player, spots[i], out spot.Position, out Heightmap heightmap, out Vector3 normal);
                spot.Valid = spot.Ground && CanPlant(player, piece, spot.Position, heightmap, normal);
                Spots.Add(spot);
            }
            while (Previews.Count < Spots.Count) Previews.Add(CopyPreview(ghost));
            while (Previews.Count > Spots.Count) { UnityEngine.Object.Destroy(Previews[Previews.Count - 1]); Previews.RemoveAt(Previews.Count - 1); }
            for (int i = 0; i < Spots.Count; i++)
            {
                GameObject preview = Previews[i];
                if (preview == null) continue;
                // Cells with no ground are hidden; cells with ground that fail the rules are shown
                // tinted red.
                preview.SetActive(Spots[i].Ground);
                preview.transform.SetPositionAndRotation(Spots[i].Position, _rotation);
                Tint(preview, !Spots[i].Valid);
            }
        }

        /// <summary>
        /// The copy is made under an inactive holder, so the ghost's scripts don't start on it. All
        /// behaviours and colliders are then removed, which leaves a purely visual object that rays
        /// and overlap checks cannot hit. After that it is unparented and later placed by
        /// `UpdatePreviews`.
        /// </summary>
        private static GameObject CopyPreview(GameObject ghost)
        {
            if (_holder == null)
            {
                _holder = new GameObject("QoL_BatchPreviews");
                _holder.SetActive(false);
            }
            GameObject preview = UnityEngine.Object.Instantiate(ghost, _holder.transform);
            preview.name = ghost.name;
            foreach (MonoBehaviour behaviour in preview.GetComponentsInChildren<MonoBehaviour>(true))
                UnityEngine.Object.DestroyImmediate(behaviour);
            foreach (Collider collider in preview.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            preview.transform.SetParent(null, false);
            ExpandedFarming.StillPreview(preview);
            return preview;
        }

        private static void Tint(GameObject preview, bool invalid)
        {
            // Shader property IDs are looked up once; 0 means not looked up yet.
            if (_colorId == 0) { _colorId = Shader.PropertyToID("_Color"); _emissionId = Shader.PropertyToID("_EmissionColor"); }
            if (invalid)
            {
                // Red colour and dimmer red emission mark a blocked cell; resetting both restores
                // the preview's own look.
                MaterialMan.instance.SetValue(preview, _colorId, Color.red);
                MaterialMan.instance.SetValue(preview, _emissionId, Color.red * 0.7f);
            }
            else
            {
                MaterialMan.instance.ResetValue(preview, _colorId);
                MaterialMan.instance.ResetValue(preview, _emissionId);
            }
        }

        public static void Clear()
        {
            // Unity's `==` treats destroyed objects as null, so copies that are already gone are
            // skipped.
            foreach (GameObject preview in Previews) if (preview != null) UnityEngine.Object.Destroy(preview);
            Previews.Clear();
            Spots.Clear();
            _previewsOf = null;
            _piece = null;
        }

        // PlacePieces' own ground probe, so the previews settle on exactly the cells the plants do.
        private static bool Ground(Player player, Vector3 spot, out Vector3 point, out Heightmap heightmap,
            out Vector3 normal)
        {
            point = spot;
            heightmap = null;
            normal = Vector3.up;
            // Casts from 10 units above the cell, 30 units down, so ground up to 20 units below
            // the cell is found.
            if (!Physics.Raycast(spot + Vector3.up * 10f, Vector3.down, out RaycastHit hit, 30f, player.m_placeRayMask))
                return false;
            // A hit on something with a rigidbody doesn't count as ground.
            if (hit.collider.attachedRigidbody) return false;
            point = hit.point;
            normal = hit.normal;
            heightmap = hit.collider.GetComponent<Heightmap>();
            return true;
        }

        private static bool CanPlant(Player player, Piece piece, Vector3 point, Heightmap heightmap, Vector3 normal)
        {
            // Terrain without a heightmap is never plantable.
            if (heightmap == null) return false;
            if (piece.m_cultivatedGroundOnly && !heightmap.IsCultivated(point)) return false;
            if (piece.m_vegetationGroundOnly)
            {
                Heightmap.Biome biome = heightmap.GetBiome(point);
                float vegetation = heightmap.GetVegetationMask(point);
                // The vegetation rule is reversed in the Ash Lands: there the mask must be 0.1 or
                // lower; elsewhere it must be at least 0.25.
                if (biome == Heightmap.Biome.AshLands ? vegetation > 0.1f : vegetation < 0.25f) return false;
            }
            // A normal with y below 0.8 is tilted more than about 37 degrees.
            if (piece.m_notOnTiltingSurface && normal.y < 0.8f) return false;
            if (piece.m_noInWater && point.y < ZoneSystem.instance.m_waterLevel) return false;
            bool deepNorth = Heightmap.FindBiome(point) == Heightmap.Biome.DeepNorth;
            if (!piece.m_allowedInDeepSnow && deepNorth && heightmap.GetCultivationMask(point) > player.m_deepSnowBuildHeight)
                return false;
            if (piece.m_requireDeepSnow && (!deepNorth || heightmap.GetCultivationMask(point) <= 0f)) return false;
            // No-build locations and ground the player has no access to are refused; `flash:
            // false` checks without any visual cue.
            if (Location.IsInsideNoBuildLocation(point) || !PrivateArea.CheckAccess(point, flash: false)) return false;
            if (!PlantMath.BiomeAllowed(Heightmap.FindBiome(point), piece.m_onlyInBiome, FarmingSettings.AnyBiome.Value))
                return false;
            // Any piece within the block radius whose name matches a blocking piece refuses the
            // cell.
            if (piece.m_blockRadius > 0f && piece.m_blockingPieces.Count > 0)
            {
                foreach (Collider collider in Physics.OverlapSphere(point, piece.m_blockRadius, LayerMask.GetMask("piece")))
                {
                    Piece other = collider.GetComponentInParent<Piece>();
                    if (other != null && piece.m_blockingPieces.Exists(blocking => blocking.m_name == other.m_name))
                        return false;
                }
            }
            Plant plant = piece.GetComponent<Plant>();
            if (plant == null)
            {
                // Markers place wherever ground allows; trees also need room to grow.
                FarmingKinds.Kind kind = FarmingKinds.Find(global::Utils.GetPrefabName(piece.gameObject));
                // A marker refuses only when its kind is a tree without room to grow; unknown
                // kinds and other growth types pass.
                return kind == null || kind.Growth != FarmingKinds.Growth.Tree || ExpandedFarming.HasRoom(kind, point, null);
            }
            // The mask is built once, on first use.
            if (_spaceMask == 0) _spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            foreach (Collider collider in Physics.OverlapSphere(point, plant.m_growRadius, _spaceMask))
            {
                Plant neighbour = collider.GetComponent<Plant>();
                // Any collider on these layers inside the grow radius blocks the cell unless it is
                // a plant that isn't healthy. Rocks and buildings block, and so do healthy plants.
                if (neighbour == null || neighbour.GetStatus() == Plant.Status.Healthy) return false;
            }
            return true;
        }

        // Scrolling while the batch key is held resizes the grid.
        public static void BeforePlacement(Player player, bool takeInput)
        {
            // Marks the start of the game's placement step, so `Placed` knows a placement is under
            // way.
            _inPlacement = true;
            // The scroll buffer is cleared whenever the grid can't be resized this frame, so old
            // scrolling doesn't carry over.
            if (!takeInput || Hud.IsPieceSelectionVisible() || !On(player, out Piece piece)) { _scroll = 0f; return; }
            float wheel = ZInput.GetMouseScrollWheel();
            player.m_scrollCurrAmount = -wheel;
            _scroll += wheel;
            // Each time the buffer passes the threshold it makes one step of +1 or -1 and empties;
            // columns and rows change together.
            if (Mathf.Abs(_scroll) <= player.m_scrollAmountThreshold) return;
            int step = _scroll > 0f ? 1 : -1;
            _scroll = 0f;
            FarmingSettings.BatchColumns.Value = PlantMath.Resize(FarmingSettings.BatchColumns.Value, step);
            FarmingSettings.BatchRows.Value = PlantMath.Resize(FarmingSettings.BatchRows.Value, step);
        }

        public static void Placed(Player player, Piece piece)
        {
            // Records the anchor only for the selected piece, during the game's placement, with
            // previews present and not during this class's own planting.
            if (_inPlacement && !_planting && _piece == piece && Spots.Count > 0 && player == Player.m_localPlayer)
                _anchorPlaced = true;
        }

        public static void AfterPlacement(Player player)
        {
            _inPlacement = false;
            // The anchor flag is consumed here, so one placement plants the grid once.
            if (!_anchorPlaced) return;
            _anchorPlaced = false;
            Piece piece = _piece;
            ItemDrop.ItemData tool = player.GetRightItem();
            if (piece == null || tool == null) return;
            // Works on a copy, so changes to `Spots` during planting can't affect the loop.
            List<Spot> spots = new List<Spot>(Spots);
            int planted = 0;
            _planting = true;
            try
            {
                foreach (Spot spot in spots)
                {
                    // Each cell is probed and checked again because the anchor and earlier plants
                    // now take up space.
                    if (!spot.Valid || !Ground(player, spot.Position, out Vector3 point, out Heightmap heightmap,
                            out Vector3 normal) || !CanPlant(player, piece, point, heightmap, normal)) continue;
                    if (!player.m_noPlacementCost && !player.HaveRequirements(piece, Player.RequirementMode.CanBuild))
                    {
                        player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                        // The loop stops at the first missing requirement, lack of stamina, or
                        // worn-out tool; cells already planted stay.
                        break;
                    }
                    if (!player.HaveStamina(tool.m_shared.m_attack.m_attackStamina))
                    {
                        Hud.instance.StaminaBarEmptyFlash();
                        break;
                    }
                    if (tool.m_shared.m_useDurability && tool.m_durability <= 0f) break;
                    PlantOne(player, piece, tool, point);
                    planted++;
                }
            }
            finally { _planting = false; }
            // The count adds one for the anchor the game placed itself.
            if (planted > 0) Plugin.Log.LogInfo($"[Planting] Batch planted {planted + 1}x {piece.name}.");
        }

        private static void PlantOne(Player player, Piece piece, ItemDrop.ItemData tool, Vector3 point)
        {
            // Counts as cheated when the resources were cheated or no-cost is on, unless cheat
            // checks are bypassed; the stats and the placement carry this flag.
            bool cheat = (player.m_inventory.ItemCheated(piece.m_resources) || player.NoCostCheat()) && !PlayerProfile.s_bypassCheatChecks;
            Game.instance.IncrementPlayerStat(PlayerStatType.Builds, 1f, cheat);
            Game.instance.GetPlayerProfile().IncrementStatBuildPiecePlaced(piece.m_name, 1f, cheat);
            // Pieces with random initial rotation get one of 16 steps of the player's rotation
            // increment (with 22.5 degrees, 0 to 337.5); all others use the ghost's rotation.
            Quaternion rotation = piece.m_randomInitBuildRotation
                ? Quaternion.Euler(0f, player.m_placeRotationDegrees * UnityEngine.Random.Range(0, 16), 0f)
                : _rotation;
            player.PlacePiece(piece, point, rotation, false, cheat);
            // Resources are consumed unless the world holds the piece's free-build key.
            if (!ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
                player.ConsumeResources(piece.m_resources, 0);
            player.UseStamina(player.GetBuildStamina());
            Skills.SkillType skill = player.m_buildPieces.m_skill;
            if (skill != Skills.SkillType.None)
            {
                if (skill == Skills.SkillType.Farming) Game.instance.IncrementPlayerStat(PlayerStatType.ItemsPlanted);
                // While the player has build-removal debt, each plant pays one off instead of
                // raising the skill.
                if (player.m_buildRemoveDebt > 0) player.m_buildRemoveDebt--;
                else
                {
                    player.RaiseSkill(skill, 1f);
                    if (skill == Skills.SkillType.Farming) Game.instance.IncrementPlayerStat(PlayerStatType.ItemsPlantedSkill);
                }
            }
            // Tools marked as protected by `WearPatches` lose no durability.
            if (tool.m_shared.m_useDurability && !WearPatches.Protected(tool))
                tool.m_durability -= player.GetPlaceDurability(tool) * Game.m_durabilityRate;
        }
    }

    public static class CheatFlag
    {
        /// <summary>
        /// Null outside a running game or without a local player, so every member does nothing
        /// there.
        /// </summary>
        private static PlayerProfile Profile => Game.instance != null && Player.m_localPlayer != null
            ? Game.instance.GetPlayerProfile()
            : null;

        // Recorded-or-current check used to show/enable the button.
        public static bool CanClear()
        {
            PlayerProfile profile = Profile;
            if (profile == null) return false;
            // True if the profile flag is set or any stats bucket has a cheats count above 0.
            if (profile.m_usedCheats) return true;
            foreach (PlayerProfile.PlayerStats bucket in profile.m_playerStats)
            {
                if (bucket != null && bucket.m_stats.TryGetValue(PlayerStatType.Cheats, out float count) && count > 0f)
                    return true;
            }
            return false;
        }

        // Confirmation-first: opens the game's yes/no popup, then clears.
        public static void AskClear(Action done)
        {
            // Without a clearable record or popup UI nothing happens, and `done` is not called.
            if (!CanClear() || !UnifiedPopup.IsAvailable()) return;
            UnifiedPopup.Push(new YesNoPopup(
                ModLocalization.Get("qol_cheatflag_confirm_title"),
                ModLocalization.Get("qol_cheatflag_confirm_text"),
                () => { UnifiedPopup.Pop(); Clear(); done?.Invoke(); },
                () => { UnifiedPopup.Pop(); done?.Invoke(); }));
        }

        private static void Clear()
        {
            PlayerProfile profile = Profile;
            if (profile == null) return;
            // Clears the flag and every stored cheats counter, then saves the profile, so
            // `CanClear` returns false afterwards.
            profile.m_usedCheats = false;
            // Reset every recorded cheats counter; only keys already present are touched.
            foreach (PlayerProfile.PlayerStats bucket in profile.m_playerStats)
            {
                if (bucket != null && bucket.m_stats.ContainsKey(PlayerStatType.Cheats))
                    bucket[PlayerStatType.Cheats] = 0f;
            }
            Game.instance.SavePlayerProfile(false);
            Plugin.Log.LogInfo($"[Cheats] Cheat flag cleared for {profile.GetName()}.");
        }
    }
}
