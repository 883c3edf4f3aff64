/*
 * Adds planting pieces to the Cultivator menu and drives what happens to them once placed. Setup
 * builds inactive copies of game prefabs as templates, through MakeTemplate, and Apply adds them
 * to the menu or removes them as the settings change. A placed copy's PlantedMarker calls
 * OnPlanted, which marks the object's ZDO as planted and stamps the planting time for crops and
 * trees. It then attaches the crop, regrow or tree behaviour, and OnAwake and OnTreeAwake attach
 * that behaviour again whenever the object is loaded. GrowingCrop and GrowingTree poll on timers
 * and, on the owning client only, mark crops ripe, turn saplings into trees or make plants wither.
 * The hover text methods read the same ZDO keys and timing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils;

public static class ExpandedFarming
{
    /// <summary>
    /// ZDO flag that separates player-planted objects from wild ones of the same prefab; Planted
    /// and IsPlanted test it.
    /// </summary>
    private static readonly int PlantedKey = "qol_planted".GetStableHashCode();
    /// <summary>
    /// Network time in ticks at planting, written only for crops and trees; regrowing pickups time
    /// themselves from the game's picked time instead.
    /// </summary>
    private static readonly int PlantedAtKey = "qol_planted_at".GetStableHashCode();

    /// <summary>
    /// Set by the owner's GrowingCrop once a crop has grown; internal so GrowingCrop can read and
    /// write it.
    /// </summary>
    internal static readonly int RipeKey = "qol_ripe".GetStableHashCode();

    /// <summary>
    /// Template per kind, keyed by the kind's prefab name; Setup rebuilds only missing or destroyed
    /// entries, so calling it again adds no duplicates.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Templates = new();

    /// <summary>
    /// Grow time in seconds shared by every planted crop; 4500 stays in use until Setup finds a
    /// cultivated crop to take it from.
    /// </summary>
    private static float _growSeconds = 4500f;

    /// <summary>
    /// How tall a young tree is, as a fraction of a full-grown one.
    /// </summary>
    public const float YoungScale = 0.15f;

    /// <summary>
    /// The inactive holder the planting templates live under.
    /// </summary>
    private static GameObject _holder;

    /// <summary>
    /// Ensure the setting handlers are subscribed only once and the self-check runs only once per
    /// session.
    /// </summary>
    private static bool _watching;
    private static bool _checked;

    // ------------------------------------------------------------------
    // Making the planting pieces
    // ------------------------------------------------------------------

    public static bool Active => Plugin.ModEnabled.Value && FarmingSettings.ExpandedFarming.Value;

    /// <summary>
    /// The Cultivator's build menu.
    /// </summary>
    public static PieceTable CultivatorTable()
    {
        // Yields null when ObjectDB, the Cultivator item or its ItemDrop is missing; callers treat
        // null as "not ready yet" and return.
        GameObject item = ObjectDB.instance != null
            ? ObjectDB.instance.GetItemPrefab("Cultivator")
            : null;
        return item != null ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
    }

    /// <summary>
    /// Builds a template for every kind once the game's prefabs and the
    /// Cultivator are there, then puts them into its menu.
    /// </summary>
    public static void Setup()
    {
        // Subscribed before the readiness checks, so later setting changes still reach Apply even
        // if this call returns early.
        if (!_watching)
        {
            _watching = true;

            FarmingSettings.ExpandedFarming.SettingChanged +=
                Safely.Handler("Expanded Farming", Apply);
            Plugin.ModEnabled.SettingChanged += Safely.Handler("Expanded Farming", Apply);
        }

        // Setup can run before the scene or item database exists; it then builds nothing and can
        // simply be called again later.
        if (ZNetScene.instance == null || ObjectDB.instance == null)
        {
            return;
        }

        PieceTable cultivator = CultivatorTable();
        if (cultivator == null)
        {
            return;
        }

        // The first crop that needs cultivated ground lends its category and
        // place effect, and planted crops grow for the middle of its grow time.
        Piece crop = null;
        // Takes the first piece that has both Plant and Piece and needs cultivated ground; if none
        // is found, crop stays null, templates fall back to the Misc category with no place
        // effect, and _growSeconds keeps its value.
        foreach (GameObject prefab in cultivator.m_pieces)
        {
            Plant plant = prefab != null ? prefab.GetComponent<Plant>() : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (plant == null || piece == null || !piece.m_cultivatedGroundOnly)
            {
                continue;
            }

            crop = piece;
            // Midpoint of the crop's range, e.g. a grow time of 3000 and a max of 5000 gives 4000
            // seconds.
            _growSeconds = (plant.m_growTime + plant.m_growTimeMax) / 2f;

            break;
        }

        foreach (FarmingKinds.Kind kind in FarmingKinds.All)
        {
            if (Templates.TryGetValue(kind.Prefab, out GameObject made) && made != null)
            {
                continue;
            }

            // Each kind is built in its own Safely.Run call, and only a non-null result is stored.
            Safely.Run("Expanded Farming", () =>
            {
                GameObject template = MakeTemplate(kind, crop);
                if (template != null)
                {
                    Templates[kind.Prefab] = template;
                }
            });
        }

        // Apply comes first so the menu matches the settings; SelfCheck then reports any kind that
        // got no template or has missing texts.
        Apply();
        SelfCheck();
    }

    /// <summary>
    /// Everything above relies on vanilla names that might have changed -
    /// says so plainly when one does, rather than half-working.
    /// Once per session.
    /// </summary>
    private static void SelfCheck()
    {
        // Leaves _checked unset when Localization isn't up yet, so a later Setup still gets to run
        // the check.
        if (_checked || Localization.instance == null)
        {
            return;
        }

        _checked = true;

        List<string> broken = new();
        foreach (FarmingKinds.Kind kind in FarmingKinds.All)
        {
            if (!Templates.ContainsKey(kind.Prefab))
            {
                broken.Add(kind.Prefab + " isn't in the game");
            }

            foreach (string text in new[] { kind.Name, kind.Description })
            {
                // Localize hands a missing key back wrapped in brackets.
                if (Localization.instance.Localize(text).StartsWith("["))
                {
                    broken.Add(kind.Prefab + " has no text for " + text);
                }
            }
        }

        if (broken.Count == 0)
        {
            Plugin.Log.LogInfo(
                $"[Planting] Self-check: all {FarmingKinds.All.Length} plants ready, with their texts.");
        }
        else
        {
            Plugin.Log.LogWarning("[Planting] Self-check: " + string.Join("; ", broken));
        }
    }

    private static GameObject MakeTemplate(FarmingKinds.Kind kind, Piece crop)
    {
        // A template needs the prefab and an ItemDrop to charge as its cost, taken from kind.Item
        // when set and otherwise from the pickable's own drop. Trees also need a TreeBase and
        // every prefab they can grow into; other kinds need a Pickable.
        GameObject prefab = ZNetScene.instance.GetPrefab(kind.Prefab);
        Pickable stand = prefab != null ? prefab.GetComponent<Pickable>() : null;
        bool tree = kind.Growth == FarmingKinds.Growth.Tree;
        GameObject item = kind.Item != null
            ? ObjectDB.instance.GetItemPrefab(kind.Item)
            : stand != null ? stand.m_itemPrefab : null;
        ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
        if (prefab == null || drop == null || (tree
                ? prefab.GetComponent<TreeBase>() == null || kind.Grows.Any(grown =>
                    ZNetScene.instance.GetPrefab(grown.Prefab) == null)
                : stand == null))
        {
            Plugin.Log.LogWarning($"[Planting] {kind.Prefab} not found in the game; it can't be planted.");
            return null;
        }

        if (_holder == null)
        {
            // The holder is inactive, so templates parented under it are inactive too and their
            // components don't wake up; DontDestroyOnLoad keeps them across scene loads.
            _holder = new GameObject("QoL_PlantTemplates");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
        }

        GameObject template = UnityEngine.Object.Instantiate(prefab, _holder.transform);
        // Instantiate appends "(Clone)" to the name; setting it back keeps the template's name
        // equal to the prefab's.
        template.name = prefab.name;

        // Wild plants may carry no Piece, so one is added when missing.
        Piece piece = template.GetComponent<Piece>() ?? template.AddComponent<Piece>();
        piece.m_name = kind.Name;
        piece.m_description = kind.Description;
        piece.m_icon = drop.m_itemData.GetIcon();
        piece.m_enabled = true;
        piece.m_category = crop != null ? crop.m_category : Piece.PieceCategory.Misc;
        piece.m_groundOnly = true;
        // Saplings go on any ground; everything else needs cultivated soil.
        piece.m_cultivatedGroundOnly = !tree;
        piece.m_onlyInBiome = 0;
        piece.m_canBeRemoved = false;
        // Trees keep the angle they're placed at; the rest start at a random one.
        piece.m_randomInitBuildRotation = !tree;
        // Costs kind.Cost of the drop item, with the resource marked as recoverable.
        piece.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = drop, m_amount = kind.Cost, m_recover = true }
        };

        if (crop != null)
        {
            piece.m_placeEffect = crop.m_placeEffect;
        }

        // This marker is what makes each placed copy report back through OnPlanted.
        template.AddComponent<PlantedMarker>();

        if (tree)
        {
            // Small from the start, as a sapling.
            template.transform.localScale = prefab.transform.localScale * YoungScale;
        }

        if (tree)
        {
            Plugin.Log.LogInfo(
                $"[Planting] {kind.Prefab}: planted for {kind.Cost}x {drop.m_itemData.m_shared.m_name}, grows up in {kind.GrowSeconds / 60f:0} min "
                + "into "
                + string.Join(" or ", Array.ConvertAll(kind.Grows, grown => grown.Prefab))
                + ".");
        }
        else
        {
            // The 3 in the crop line is the same fixed amount Tend gives a planted crop.
            Plugin.Log.LogInfo(
                $"[Planting] {kind.Prefab}: planted for {kind.Cost}x {drop.m_itemData.m_shared.m_name}, "
                + $"gives {stand.m_amount} (regrows every {stand.m_respawnTimeMinutes:0} min)"
                + (kind.Growth == FarmingKinds.Growth.Crop
                    ? $"; planted ones grow {_growSeconds / 60f:0} min, then give {3} once."
                    : "."));
        }

        return template;
    }

    /// <summary>
    /// Put the plants into the Cultivator's menu, or take them back out -
    /// whichever matches how the settings stand right now.
    /// </summary>
    public static void Apply()
    {
        PieceTable cultivator = CultivatorTable();
        if (cultivator == null)
        {
            return;
        }

        bool changed = false;
        foreach (GameObject template in Templates.Values)
        {
            if (template == null)
            {
                continue;
            }

            // Templates are added or removed only when their listing differs from Active, so
            // repeated calls leave the list unchanged.
            bool listed = cultivator.m_pieces.Contains(template);
            if (Active && !listed)
            {
                cultivator.m_pieces.Add(template);
                changed = true;
            }
            else if (!Active && listed)
            {
                cultivator.m_pieces.Remove(template);
                changed = true;
            }
        }

        Player player = Player.m_localPlayer;
        // The player's lists are refreshed only when the menu actually changed and a local player
        // exists.
        if (!changed || player == null)
        {
            return;
        }

        // Only rebuild the open menu when the Cultivator is the one open,
        // or the plants turn up in whatever else is showing.
        player.UpdateKnownRecipesList();
        if (player.m_buildPieces == cultivator)
        {
            player.UpdateAvailablePiecesList();
        }
    }

    // ------------------------------------------------------------------
    // Planting
    // ------------------------------------------------------------------

    internal static void OnPlanted(PlantedMarker marker)
    {
        // The kind is found by the placed object's prefab name, and the ZDO has to be valid before
        // anything is written.
        FarmingKinds.Kind kind = FarmingKinds.Find(global::Utils.GetPrefabName(marker.gameObject));
        ZNetView nview = marker.GetComponent<ZNetView>();
        if (kind == null || nview == null || !nview.IsValid())
        {
            return;
        }

        ZDO zdo = nview.GetZDO();
        zdo.Set(PlantedKey, true);
        // Regrowing pickups get no planting time; their countdown comes from the game's picked
        // time in SecondsToRegrow.
        if (kind.Growth != FarmingKinds.Growth.Bush)
        {
            zdo.Set(PlantedAtKey, ZNet.instance.GetTime().Ticks);
        }

        if (kind.Growth == FarmingKinds.Growth.Tree)
        {
            // Trees return here because they have no Pickable to tend.
            TendTree(marker.gameObject, kind);
            return;
        }

        Pickable pickable = marker.GetComponent<Pickable>();
        if (pickable == null)
        {
            return;
        }

        // A pickup that regrows starts out picked, so it has to grow before
        // the first harvest.
        if (kind.Growth == FarmingKinds.Growth.Bush && pickable.m_respawnTimeMinutes > 0f)
        {
            pickable.SetPicked(true);
        }

        Tend(pickable, kind);
    }

    /// <summary>
    /// Puts the planted behaviour back on a planted plant when it's loaded.
    /// </summary>
    public static void OnAwake(Pickable pickable)
    {
        // Needs the feature to be Active, whereas OnTreeAwake checks only ModEnabled, so planted
        // trees keep growing with the farming setting turned off.
        if (!Active || !Planted(pickable, out FarmingKinds.Kind kind))
        {
            return;
        }

        Tend(pickable, kind);
    }

    public static void OnTreeAwake(TreeBase tree)
    {
        if (!Plugin.ModEnabled.Value || !Planted(tree, out FarmingKinds.Kind kind)
            || kind.Growth != FarmingKinds.Growth.Tree)
        {
            return;
        }

        TendTree(tree.gameObject, kind);
    }

    private static void TendTree(GameObject tree, FarmingKinds.Kind kind)
    {
        // Awake can run many times on the same object, so each component is added only when it is
        // missing.
        if (tree.GetComponent<GrowingTree>() == null)
        {
            tree.AddComponent<GrowingTree>();
        }

        // Says what it is and how long until it grows up.
        if (tree.GetComponentInChildren<HoverText>() == null)
        {
            tree.AddComponent<HoverText>().m_text = kind.Name;
        }
    }

    /// <summary>
    /// True only when the ZDO carries the planted flag and the prefab name maps to a known kind.
    /// </summary>
    private static bool Planted(Component plant, out FarmingKinds.Kind kind)
    {
        kind = null;

        ZNetView nview = plant.GetComponent<ZNetView>();
        ZDO zdo = nview != null ? nview.GetZDO() : null;
        if (zdo == null || !zdo.GetBool(PlantedKey))
        {
            return false;
        }

        kind = FarmingKinds.Find(global::Utils.GetPrefabName(plant.gameObject));
        return kind != null;
    }

    private static void Tend(Pickable pickable, FarmingKinds.Kind kind)
    {
        if (kind.Growth == FarmingKinds.Growth.Crop)
        {
            // A crop gives a fixed amount once, when it's ripe.
            pickable.m_amount = 3;
            // The component check keeps repeated Awake calls from stacking GrowingCrop.
            if (pickable.GetComponent<GrowingCrop>() == null)
            {
                pickable.gameObject.AddComponent<GrowingCrop>();
            }
        }
        else
        {
            // Only regrows on ground that suits it, on top of whatever the
            // game already decides.
            Pickable.SpawnCheck previous = pickable.m_spawnCheck;
            // Chains onto the existing check, so regrowth needs both the game's own check and
            // healthy ground at the moment of respawn.
            pickable.m_spawnCheck = p =>
                (previous == null || previous(p)) && Health(kind, p.transform.position) == Plant.Status.Healthy;
        }
    }

    // ------------------------------------------------------------------
    // Growth and health
    // ------------------------------------------------------------------

    public static Plant.Status Health(FarmingKinds.Kind kind, Vector3 position)
    {
        // With no heightmap under the position, the plant counts as healthy and never withers or
        // stops regrowing there.
        Heightmap where = Heightmap.FindHeightmap(position);
        if (where == null)
        {
            return Plant.Status.Healthy;
        }

        // The any-biome setting applies only while the mod is enabled.
        bool any = Plugin.ModEnabled.Value && FarmingSettings.AnyBiome.Value;
        return PlantMath.Health(where.GetBiome(position), kind.Biome, any, ShieldGenerator.IsInsideShield(position),
            kind.TolerateHeat, kind.TolerateCold);
    }

    internal static Plant.Status Health(Pickable pickable)
    {
        // A prefab with no matching kind is reported as healthy.
        FarmingKinds.Kind kind = FarmingKinds.Find(global::Utils.GetPrefabName(pickable.gameObject));
        return kind == null
            ? Plant.Status.Healthy
            : Health(kind, pickable.transform.position);
    }

    /// <summary>
    /// True only for a crop with GrowingCrop that isn't ripe yet; other plants return false with 0
    /// seconds.
    /// </summary>
    public static bool Growing(Pickable pickable, out float secondsLeft)
    {
        secondsLeft = 0f;

        GrowingCrop growing = pickable.GetComponent<GrowingCrop>();

        return growing != null && !growing.Ripe(out secondsLeft);
    }

    public static string HoverText(Pickable pickable)
    {
        ZNetView nview = pickable.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid() || !Planted(pickable, out FarmingKinds.Kind kind))
        {
            return null;
        }

        // Crops show text only while growing; other plants only while picked and waiting to
        // regrow.
        bool crop = pickable.GetComponent<GrowingCrop>() != null;
        float secondsLeft = 0f;
        if (crop ? !Growing(pickable, out secondsLeft) : !pickable.GetPicked())
        {
            return null;
        }

        // A plant sitting in the wrong ground says why before anything else.
        Plant.Status status = Health(pickable);
        if (status != Plant.Status.Healthy)
        {
            return Localization.instance.Localize(kind.Name + " ( " + StatusKey(status) + " )");
        }

        if (!crop)
        {
            secondsLeft = SecondsToRegrow(pickable, nview);
        }

        string name = Localization.instance.Localize(kind.Name);
        // The countdown shows only when enabled and time is left; otherwise a crop still shows its
        // name, but a regrowing plant returns null.
        return FarmingSettings.CountdownOn && secondsLeft > 0f
            ? name + "\n" + GrowingLine(secondsLeft)
            : crop ? name : null;
    }

    public static string GrowingLine(float secondsLeft)
    {
        return ModLocalization.Get("qol_plant_growing", PlayerStats.FormatDuration(secondsLeft));
    }

    private static float SecondsToRegrow(Pickable pickable, ZNetView nview)
    {
        long pickedTime = nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
        if (pickedTime <= 1L)
        {
            // No picked time recorded.
            return 0f;
        }

        // For example, a respawn time of 300 minutes passes 18000 seconds, along with the speed
        // setting, to PlantMath.
        return PlantMath.SecondsLeft(pickedTime, ZNet.instance.GetTime().Ticks,
            pickable.m_respawnTimeMinutes * 60f, FarmingSettings.Speed);
    }

    public static void AfterPick(Pickable pickable)
    {
        ZNetView nview = pickable.GetComponent<ZNetView>();
        // Only the owner of a planted crop acts here, so a single client removes it.
        if (pickable.GetComponent<GrowingCrop>() == null || nview == null || !nview.IsValid()
            || !nview.IsOwner())
        {
            return;
        }

        // A planted crop is harvested once, then goes.
        if (pickable.GetPicked())
        {
            nview.Destroy();
        }
    }

    public static float SecondsLeft(ZNetView nview)
    {
        // All crops share _growSeconds, and the planting time defaults to 0 when it was never
        // stored.
        return SecondsLeft(nview, _growSeconds);
    }

    private static float SecondsLeft(ZNetView nview, float growSeconds)
    {
        return PlantMath.SecondsLeft(nview.GetZDO().GetLong(PlantedAtKey, 0L), ZNet.instance.GetTime().Ticks,
            growSeconds, FarmingSettings.Speed);
    }

    public static Plant.Status TreeHealth(FarmingKinds.Kind kind, Vector3 position, Transform self)
    {
        // Ground problems are reported before lack of space, so the hover names the biome or
        // temperature first.
        Plant.Status status = Health(kind, position);
        if (status != Plant.Status.Healthy)
        {
            return status;
        }

        return HasRoom(kind, position, self) ? Plant.Status.Healthy : Plant.Status.NotEnoughSpace;
    }

    /// <summary>
    /// Whether anything is in the way within the kind's grow radius. The tree
    /// itself and plants that aren't healthy don't count.
    /// </summary>
    public static bool HasRoom(FarmingKinds.Kind kind, Vector3 position, Transform self)
    {
        // A mask of 0 means not yet built; GetMask runs once, on first use.
        if (_spaceMask == 0)
        {
            _spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        }

        foreach (Collider found in Physics.OverlapSphere(position, kind.GrowRadius, _spaceMask))
        {
            // The sapling's own colliders would otherwise always block it.
            if (self != null && found.transform.IsChildOf(self))
            {
                continue;
            }

            Plant otherPlant = found.GetComponent<Plant>();
            // Unhealthy plants are ignored, so a withering crop doesn't stop a tree; any other
            // collider in the radius means no room.
            if (otherPlant != null && otherPlant.GetStatus() != Plant.Status.Healthy)
            {
                continue;
            }

            return false;
        }

        return true;
    }

    private static int _spaceMask;

    public static bool Young(TreeBase tree)
    {
        return tree.GetComponent<GrowingTree>() != null;
    }

    /// <summary>
    /// A hit that does damage takes a young tree out at once.
    /// </summary>
    public static void Break(TreeBase tree, HitData hit)
    {
        ZNetView nview = tree.GetComponent<ZNetView>();
        // Only the owner acts, and only on hits with damage above zero; the whole object is then
        // destroyed outright.
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || hit.GetTotalDamage() <= 0f)
        {
            return;
        }

        string name = global::Utils.GetPrefabName(tree.gameObject);
        tree.m_hitEffect.Create(hit.m_point, Quaternion.identity);
        nview.Destroy();

        Plugin.Log.LogInfo($"[Planting] A young planted {name} was cut down.");
    }

    /// <summary>
    /// Planted into ground the game wouldn't let it live in, so it gave up on
    /// growing.
    /// </summary>
    internal static void Wither(ZNetView nview, FarmingKinds.Kind kind, Plant.Status why)
    {
        nview.Destroy();
        Plugin.Log.LogInfo(
            $"[Planting] A planted {kind.Prefab} couldn't grow where it was ({why}) and withered, as the game's crops do.");
    }

    /// <summary>
    /// What a young tree says when hovered over - what it is, and how long
    /// until it's a proper one.
    /// </summary>
    public static string TreeHoverText(HoverText hover)
    {
        // Looked up in the parents because TendTree accepts a HoverText on a child object.
        GrowingTree young = hover.GetComponentInParent<GrowingTree>();
        if (young == null || young.Kind == null)
        {
            return null;
        }

        string name = Localization.instance.Localize(young.Kind.Name);
        Plant.Status status = young.Health();
        if (status != Plant.Status.Healthy)
        {
            return Localization.instance.Localize(young.Kind.Name + " ( " + StatusKey(status) + " )");
        }

        float secondsLeft = young.SecondsLeft();
        // Unlike crops, a tree shows its name even once its time is up.
        return FarmingSettings.CountdownOn && secondsLeft > 0f
            ? name + "\n" + GrowingLine(secondsLeft)
            : name;
    }

    private static string StatusKey(Plant.Status status)
    {
        // Returns the game's own plant status texts; any other status shows as healthy.
        switch (status)
        {
            case Plant.Status.WrongBiome: return "$piece_plant_wrongbiome";
            case Plant.Status.TooHot: return "$piece_plant_toohot";
            case Plant.Status.TooCold: return "$piece_plant_toocold";
            case Plant.Status.NotEnoughSpace: return "$piece_plant_nospace";
            default: return "$piece_plant_healthy";
        }
    }

    internal static float TreeSecondsLeft(ZNetView nview, FarmingKinds.Kind kind)
    {
        return SecondsLeft(nview, kind.GrowSeconds);
    }

    internal static void GrowUp(GameObject young, FarmingKinds.Kind kind)
    {
        // Random.Range with int bounds excludes the upper one, so each grown option is equally
        // likely.
        FarmingKinds.Grown picked = kind.Grows[UnityEngine.Random.Range(0, kind.Grows.Length)];
        GameObject prefab = ZNetScene.instance.GetPrefab(picked.Prefab);
        if (prefab == null)
        {
            return;
        }

        // The sapling's tilt is kept on x and z, while the grown tree gets a fresh random turn
        // around y.
        Vector3 angles = young.transform.rotation.eulerAngles;
        Quaternion angle = Quaternion.Euler(angles.x,
            UnityEngine.Random.Range(0f, 360f),
            angles.z);

        GameObject grown = UnityEngine.Object.Instantiate(prefab, young.transform.position, angle);
        // A float Random.Range, so the size falls anywhere between MinScale and MaxScale.
        float size = UnityEngine.Random.Range(picked.MinScale, picked.MaxScale);
        try
        {
            grown.GetComponent<ZNetView>().SetLocalScale(prefab.transform.localScale * size);
            grown.GetComponent<TreeBase>()?.Grow();
            // The sapling is destroyed only after the grown tree is set up.
            young.GetComponent<ZNetView>().Destroy();
        }
        catch
        {
            // Don't leave a half-made tree behind; the sapling stays and
            // tries again later.
            ZNetScene.instance.Destroy(grown);
            throw;
        }

        Plugin.Log.LogInfo($"[Planting] A planted {kind.Prefab} grew up into {picked.Prefab} (size {size:0.00}).");
    }

    public static bool IsPlanted(Pickable pickable)
    {
        // Same flag as Planted, but with no kind lookup, and it also requires a valid ZNetView.
        ZNetView nview = pickable.GetComponent<ZNetView>();
        return nview != null && nview.IsValid() && nview.GetZDO().GetBool(PlantedKey);
    }

    // ------------------------------------------------------------------
    // Preview
    // ------------------------------------------------------------------

    /// <summary>
    /// Keeps a planting preview still and makes sure it has a solid collider
    /// to be placed with.
    /// </summary>
    public static void FixPreview(GameObject ghost)
    {
        // Only previews made from these templates carry PlantedMarker; every other preview is left
        // alone.
        if (ghost == null || ghost.GetComponent<PlantedMarker>() == null)
        {
            return;
        }

        StillPreview(ghost);

        // Placement needs an enabled, solid collider that isn't a concave
        // mesh - a tiny one is added when there's none.
        foreach (Collider found in ghost.GetComponentsInChildren<Collider>())
        {
            // Any enabled, non-trigger collider that isn't a concave mesh already suffices, so
            // nothing is added.
            if (found.enabled && !found.isTrigger && (found is not MeshCollider mesh || mesh.convex))
            {
                return;
            }
        }

        // Radius 0.01 keeps the added collider too small to change where the piece fits.
        ghost.AddComponent<SphereCollider>().radius = 0.01f;
    }

    private static readonly int SwayDistanceId = Shader.PropertyToID("_SwayDistance");

    /// <summary>
    /// Stops a tree's preview from swaying while it's being placed.
    /// </summary>
    public static void StillPreview(GameObject preview)
    {
        FarmingKinds.Kind kind = preview != null ? FarmingKinds.Find(preview.name) : null;

        // Only tree kinds are stilled, and only when MaterialMan is available.
        if (kind is not { Growth: FarmingKinds.Growth.Tree } || MaterialMan.instance == null)
        {
            return;
        }

        // A sway distance of 0 holds the preview's materials still.
        MaterialMan.instance.SetValue(preview, SwayDistanceId, 0f, false);
    }
}

/// <summary>
/// Sits on a planting template and reports back once a copy of it has been
/// placed.
/// </summary>
public sealed class PlantedMarker : MonoBehaviour, IPlaced
{
    public void OnPlaced()
    {
        // The game calls OnPlaced on placement; the marker only hands off to OnPlanted.
        ExpandedFarming.OnPlanted(this);
    }
}

/// <summary>
/// A planted crop that stays small while it grows and is only ripe once the
/// time is up and it's still somewhere it wants to be.
/// </summary>
public sealed class GrowingCrop : MonoBehaviour
{
    /// <summary>
    /// Growing crops are drawn at 40% size, e.g. a scale of 1 shows as 0.4.
    /// </summary>
    private const float GrowingScale = 0.4f;

    private ZNetView _nview;
    private Pickable _pickable;
    private Vector3 _scale;
    private bool _small;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _pickable = GetComponent<Pickable>();
        // The scale at Awake is taken as the full size that Refresh restores.
        _scale = transform.localScale;

        // Runs Refresh straight away, then every 5 seconds.
        InvokeRepeating(nameof(Refresh), 0f, 5f);
    }

    /// <summary>
    /// Ripe once the owner has marked it so, or once its time is up on ground
    /// that suits it.
    /// </summary>
    public bool Ripe(out float secondsLeft)
    {
        secondsLeft = 0f;

        // With no valid view or no ZNet, or once the owner has set the ripe flag, the crop counts
        // as ripe with 0 seconds left.
        if (_nview == null || !_nview.IsValid() || ZNet.instance == null
            || _nview.GetZDO().GetBool(ExpandedFarming.RipeKey))
        {
            return true;
        }

        float remaining = ExpandedFarming.SecondsLeft(_nview);
        if (remaining > 0f)
        {
            secondsLeft = remaining;
            return false;
        }

        // Time can be up while the crop still isn't ripe if the ground is wrong; it then reports 0
        // seconds left.
        return ExpandedFarming.Health(_pickable) == Plant.Status.Healthy;
    }

    private void Refresh()
    {
        // Only the owner writes the ripe flag or withers the crop, and only while the flag is
        // still unset.
        if (_nview != null && _nview.IsValid() && _nview.IsOwner() && ZNet.instance != null
            && !_nview.GetZDO().GetBool(ExpandedFarming.RipeKey))
        {
            Plant.Status health = ExpandedFarming.Health(_pickable);
            switch (PlantMath.Step(ExpandedFarming.SecondsLeft(_nview), health))
            {
                case PlantMath.GrowStep.Grow:
                    _nview.GetZDO().Set(ExpandedFarming.RipeKey, true);
                    break;
                case PlantMath.GrowStep.Wither:
                    ExpandedFarming.Wither(_nview,
                        FarmingKinds.Find(global::Utils.GetPrefabName(gameObject)), health);
                    // The crop has just been destroyed, so the resize below is skipped.
                    return;
            }
        }

        // Every client resizes, but only when the growing state flips.
        bool growing = ExpandedFarming.Growing(_pickable, out _);
        if (growing == _small)
        {
            return;
        }

        _small = growing;
        transform.localScale = _small ? _scale * GrowingScale : _scale;
    }
}

/// <summary>
/// A planted tree that starts at a fraction of its size and only becomes the
/// real thing once the time's up - at which point it picks one of the trees
/// and sizes it's been given and spawns that in its place.
/// </summary>
public sealed class GrowingTree : MonoBehaviour
{
    private ZNetView _nview;
    private FarmingKinds.Kind _kind;

    /// <summary>
    /// The kind is looked up by prefab name on first use and then cached.
    /// </summary>
    public FarmingKinds.Kind Kind => _kind ??= FarmingKinds.Find(global::Utils.GetPrefabName(gameObject));

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        // The first check comes 10 seconds after Awake, then one every 10 seconds.
        InvokeRepeating(nameof(Refresh), 10f, 10f);
    }

    /// <summary>How long is left, or 0 once it's ripe to become a tree.</summary>
    public float SecondsLeft()
    {
        // Gives 0 whenever the view, ZNet or kind is missing.
        return _nview == null || !_nview.IsValid() || ZNet.instance == null || Kind == null
            ? 0f
            : ExpandedFarming.TreeSecondsLeft(_nview, Kind);
    }

    public Plant.Status Health()
    {
        return Kind == null
            ? Plant.Status.Healthy
            : ExpandedFarming.TreeHealth(Kind, transform.position, transform);
    }

    private void Refresh()
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || Kind == null || ZNet.instance == null)
        {
            return;
        }

        float secondsLeft = SecondsLeft();
        // Until time runs out, the tree is not checked for health or room at all.
        if (secondsLeft > 0f)
        {
            return;
        }

        // Grows up if it can, withers otherwise.
        Plant.Status health = Health();
        if (PlantMath.Step(secondsLeft, health) == PlantMath.GrowStep.Grow)
        {
            ExpandedFarming.GrowUp(gameObject, Kind);
            return;
        }

        ExpandedFarming.Wither(_nview, Kind, health);
    }
}
