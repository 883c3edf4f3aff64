/*
 * Checks what starting and stopping the plug-in does to its config file and to Harmony. An old
 * section is carried over into its new one, patches are registered under the plug-in's GUID and
 * are all removed on dispose, and a disabled plug-in patches three methods.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using ValheimPureQoLModPack;
using Xunit;

namespace Tests;

public class StartTests
{
    /// <summary>
    /// Lists, sorted and as "Type.Method", each patched method that has a patch owned by the
    /// plug-in's GUID, so patches from other owners are left out.
    /// </summary>
    static string[] PatchedByPlugin() => Harmony.GetAllPatchedMethods()
        .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGUID))
        .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToArray();

    [Fact]
    public void Start_WritesSettings_MovesOldKey_PatchesAndUnpatches()
    {
        using (var host = new PluginHost("[6. Crafting Queue]\nEnabled = false\n"))
        {
            string cfg = File.ReadAllText(host.ConfigFile);
            Assert.Contains("[3. Crafting]", cfg);
            Assert.DoesNotContain("[6. Crafting Queue]", cfg);
            Assert.False(Plugin.CraftingQueueEnabled.Value);
            Assert.Contains("Player.SetInventorySize", PatchedByPlugin());
            Assert.Contains("InventoryGui.Update", PatchedByPlugin());
        }
        Assert.Empty(PatchedByPlugin());
    }

    [Fact]
    public void Disabled_PatchesOnlyTheThreeTypes()
    {
        using (new PluginHost("[1. General]\nEnabled = false\n"))
            Assert.Equal(new[] { "Localization.SetupLanguage", "Player.SetInventorySize", "Settings.InitializeTabs" }, PatchedByPlugin());
    }
}
