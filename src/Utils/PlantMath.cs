/*
 * Holds the math for batch planting. It lays out grid positions around an anchor and sizes and
 * spaces the batch. It works out how much growth time is left at a given speed, turns that time
 * plus the plant's health into a grow step, and picks the health from the biome and its
 * protections.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils;

public static class PlantMath

{
    public const int MaxBatch = 10;

    public static List<Vector3> Grid(Vector3 anchor, int columns, int rows, float spacing)
    {
        columns = Mathf.Max(1, columns);
        rows = Mathf.Max(1, rows);
        // Integer division centers odd counts. For even counts the extra cell goes on the positive
        // side: 3 columns run from -1 to 1, while 4 columns run from -1 to 2.
        var first = -(columns - 1) / 2;
        var firstRow = -(rows - 1) / 2;
        // The anchor goes first and cell (0,0) is skipped below. The list therefore always holds
        // columns times rows positions, with the anchor at index 0.
        var positions = new List<Vector3> { anchor };
        for (var row = firstRow; row < firstRow + rows; row++)
        {
            for (var column = first; column < first + columns; column++)
            {
                if (row == 0 && column == 0) continue;
                positions.Add(anchor + new Vector3(column, 0f, row) * spacing);
            }
        }

        return positions;
    }

    public static int Resize(int size, int steps) => Mathf.Clamp(size + steps, 1, MaxBatch);

    /// <summary>
    /// This is the plant's diameter plus 5 percent, so a radius of 0.5 gives 1.05. A radius of zero
    /// or less falls back.
    /// </summary>
    public static float Spacing(float growRadius, float fallback) =>
        growRadius > 0f ? growRadius * 2f * 1.05f : fallback;

    /// <summary>Growth duration divided by the given speed (at least 1).</summary>
    public static float GrowTime(float seconds, int speed) => seconds / Mathf.Max(1, speed);

    public static float SecondsLeft(long sinceTicks, long nowTicks, float growSeconds, int speed)
    {
        var elapsed = TimeSpan.FromTicks(nowTicks - sinceTicks).TotalSeconds;
        // Ticks are 100-nanosecond units. The result goes negative once the plant is overdue.
        return GrowTime(growSeconds, speed) - (float)elapsed;
    }

    public static GrowStep Step(float secondsLeft, Plant.Status health)
    {
        // Exactly zero seconds left already counts as ready.
        if (secondsLeft > 0f) return GrowStep.Wait;
        return health == Plant.Status.Healthy ? GrowStep.Grow : GrowStep.Wither;
    }

    /// <summary>
    /// A plant whose allowed biomes are None may grow anywhere. Otherwise the current biome must
    /// share a flag with the allowed set.
    /// </summary>
    public static bool BiomeAllowed(Heightmap.Biome biome, Heightmap.Biome allowed, bool anyBiome) =>
        anyBiome || allowed == Heightmap.Biome.None || (biome & allowed) != 0;

    public static Plant.Status Health(
        Heightmap.Biome biome,
        Heightmap.Biome grows,
        bool anyBiome,
        bool shielded,
        bool tolerateHeat,
        bool tolerateCold)
    {
        // The checks run in order, so a wrong biome is reported before heat or cold. Shielding
        // overrides both temperature checks.
        if (!BiomeAllowed(biome, grows, anyBiome)) return Plant.Status.WrongBiome;
        if (biome == Heightmap.Biome.AshLands && !shielded && !tolerateHeat) return Plant.Status.TooHot;
        if ((biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain) &&
            !shielded && !tolerateCold) return Plant.Status.TooCold;
        return Plant.Status.Healthy;
    }

    public enum GrowStep
    {
        Wait,
        Grow,
        Wither,
    }
}
