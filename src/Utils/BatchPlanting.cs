using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimPureQoLModPack.Patches;

namespace ValheimPureQoLModPack.Utils
{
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
            if (tool.m_shared.m_useDurability && !WearPatches.Protected(tool, false))
                tool.m_durability -= player.GetPlaceDurability(tool) * Game.m_durabilityRate;
        }
    }
}
