/*
 * Tests drive the local player one frame at a time through Frame, which passes attack and block
 * flags to SetControls with everything else false, and press LeftAlt through Input.Held as the
 * latch modifier. State carries between frames on the player, so the order of the Frame calls is
 * the scenario: a latched press needs a later frame without the key to show that it stuck.
 * LocalPlayer sets Player.m_localPlayer and each test clears it again. The auto-eat test moves the
 * shared Time.time, and the parry test sets and clears Game.instance.
 */
using UnityEngine;
using Xunit;

namespace Tests;

public class CombatTests
{
    /// <summary>
    /// Argument order follows SetControls: movement, attack, attack hold, two flags left false,
    /// block, block hold, then four more left false.
    /// </summary>
    static void Frame(Player player, bool attack = false, bool attackHold = false, bool block = false, bool blockHold = false) =>
        player.SetControls(Vector3.zero, attack, attackHold, false, false, block, blockHold, false, false, false, false);

    static Player LocalPlayer()
    {
        var player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = player;
        return player;
    }

    [Fact]
    public void StickyAttackAndBlock_LatchWithModifier_ExcludeEachOther_UnlatchOnPress()
    {
        using var host = new PluginHost();
        var player = LocalPlayer();
        // Holding LeftAlt on the press frame latches the attack, and Input.Held is cleared before
        // the next frame to show that the latch outlasts the key.
        Input.Held.Add(KeyCode.LeftAlt);
        Frame(player, attack: true, attackHold: true);
        Input.Held.Clear();
        Frame(player);
        Assert.True(player.m_attackHold);

        Input.Held.Add(KeyCode.LeftAlt);
        Frame(player, block: true, blockHold: true);
        Input.Held.Clear();
        Frame(player);
        // Latching block drops the attack latch, so the two are never latched together.
        Assert.False(player.m_attackHold);
        Assert.True(player.m_blocking);

        Frame(player, block: true, blockHold: true); // the unlatching press is swallowed
        Assert.False(player.m_blocking);
        // Holding on after the swallowed press still doesn't block; only after a frame with no
        // block input does a new press block in the normal way.
        Frame(player, blockHold: true);
        Assert.False(player.m_blocking);
        Frame(player);
        Frame(player, block: true, blockHold: true);
        Assert.True(player.m_blocking);

        Input.Held.Add(KeyCode.LeftAlt);
        Frame(player, attack: true, attackHold: true);
        Input.Held.Clear();
        player.m_placeMode = true; // build mode releases quietly
        Frame(player);
        player.m_placeMode = false;
        // Leaving build mode doesn't bring the latch back, so the attack hold stays off.
        Frame(player);
        Assert.False(player.m_attackHold);
        Player.m_localPlayer = null;
        Object.Destroy(player.gameObject);
    }

    [Fact]
    public void StickyAttack_FollowsToTheSameSkillWeaponBesideABrokenOne()
    {
        using var host = new PluginHost();
        var player = LocalPlayer();
        ItemDrop.ItemData Sword(int x)
        {
            // All three swords share name, type and durability use, so any one can stand in for
            // another, and m_useDurability lets a durability of 0 count as broken.
            var sword = new ItemDrop.ItemData { m_shared = { m_name = "$item_sword", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_useDurability = true } };
            player.GetInventory().AddItem(sword, new Vector2i(x, 0));
            return sword;
        }
        var first = Sword(0);
        var second = Sword(1);
        var spare = Sword(5);
        player.ToggleEquipped(first);
        Input.Held.Add(KeyCode.LeftAlt);
        Frame(player, attack: true, attackHold: true);
        Input.Held.Clear();

        first.m_durability = 0f;
        player.ToggleEquipped(first); // the game puts a broken weapon away
        // The next frame equips a matching sword, and the assert checks that it is the one at (1,
        // 0), not the spare at (5, 0).
        Frame(player);
        Assert.Same(second, player.GetCurrentWeapon());
        Frame(player);
        // The latch carries over to the new sword because the weapon changed by breaking, not by
        // hand.
        Assert.True(player.m_attackHold);

        player.ToggleEquipped(spare); // a switch by hand ends the latch
        Frame(player);
        Assert.False(player.m_attackHold);
        Player.m_localPlayer = null;
        Object.Destroy(player.gameObject);
    }

    [Fact]
    public void AutoEat_EatsALowFood_ARefusalPausesChecksForAMinute()
    {
        // AutoEatThresholdPercent 10 puts the trigger at 10 % of the food's 1800 s, which is 180 s
        // left.
        using var host = new PluginHost("[4. Combat & Survival]\nAutoEatThresholdPercent = 10\n");
        Time.time += 1000f;
        var player = LocalPlayer();
        var berries = new ItemDrop.ItemData { m_shared = { m_name = "$item_raspberries", m_itemType = ItemDrop.ItemData.ItemType.Consumable, m_maxStackSize = 50 }, m_stack = 5 };
        var mead = new ItemDrop.ItemData { m_shared = { m_name = "$item_mead", m_itemType = ItemDrop.ItemData.ItemType.Misc } };
        player.GetInventory().AddItem(berries, new Vector2i(0, 1));
        player.GetInventory().AddItem(mead, new Vector2i(1, 1));
        var food = new Player.Food { m_item = berries, m_time = 181f };
        player.m_foods.Add(food);

        player.Update();
        Assert.Equal(181f, food.m_time); // above 10 % of 1800 s
        // At 180 s left the food is at the threshold and gets eaten, so its timer refills to 1800
        // and the stack of 5 berries drops to 4.
        food.m_time = 180f;
        Time.time += 1f;
        player.Update();
        Assert.Equal(1800f, food.m_time);
        Assert.Equal(4, berries.m_stack);

        player.m_foods[0] = new Player.Food { m_item = mead, m_time = 10f }; // the game won't eat this one
        Time.time += 1f;
        // The refused eat starts a pause, so the berries at 10 s are still uneaten 30 s later and
        // are eaten once 61 s have passed.
        player.Update();
        player.m_foods[0] = food;
        food.m_time = 10f;
        Time.time += 30f;
        player.Update();
        Assert.Equal(10f, food.m_time);
        Time.time += 31f;
        player.Update();
        Assert.Equal(1800f, food.m_time);
        Player.m_localPlayer = null;
        Object.Destroy(player.gameObject);
    }

    [Fact]
    public void ParryHint_ShieldAfterTheName_CrossedOutForAnAttackTooStrong_NoneForFriends()
    {
        using var host = new PluginHost();
        var player = LocalPlayer();
        player.m_skills.m_skills.Add(new Skills.SkillDef { m_skill = Skills.SkillType.Blocking, m_icon = new Sprite() });
        // A shield in the left hand is what the hint needs; once m_leftItem is null the icon is
        // hidden, as the end of the test checks.
        player.m_leftItem = new ItemDrop.ItemData { m_shared = { m_itemType = ItemDrop.ItemData.ItemType.Shield, m_blockPower = 20f, m_timedBlockBonus = 2f } };
        var hud = new GameObject("EnemyHud").AddComponent<EnemyHud>();
        Game.instance = new GameObject("Game").AddComponent<Game>();
        // Each enemy gets a club with the given blunt damage and a HudData entry. The name label
        // is returned because the hint is added as a child of that label.
        GameObject Tag(string name, float blunt, bool blockable = true, bool tamed = false)
        {
            var enemy = new GameObject(name).AddComponent<Humanoid>();
            enemy.m_tamed = tamed;
            enemy.GetInventory().AddItem(new ItemDrop.ItemData
            {
                m_shared = { m_name = "$item_club", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_blockable = blockable, m_damages = { m_blunt = blunt } },
            }, new Vector2i(0, 0));
            var label = new GameObject("Name", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
            label.text = name;
            hud.m_huds[enemy] = new EnemyHud.HudData { m_character = enemy, m_gui = new GameObject("Gui"), m_name = label };
            return label.gameObject;
        }
        var greyling = Tag("Greyling", 10f);
        var troll = Tag("Troll", 400f);
        var fire = Tag("Surtling", 5f, blockable: false);
        var wolf = Tag("Wolf", 10f, tamed: true);
        // Icon returns null when the label has no QoLParryHint child, which is how the tamed wolf
        // is checked.
        GameObject Icon(GameObject label) => label.transform.Find("QoLParryHint")?.gameObject;

        hud.UpdateHuds(player, null, 0.1f);

        // The greyling's 10 blunt shows a plain shield, while the troll's 400 and the unblockable
        // surtling club both turn on the Strike child.
        Assert.True(Icon(greyling).activeSelf);
        Assert.False(Icon(greyling).transform.Find("Strike").gameObject.activeSelf);
        Assert.True(Icon(troll).transform.Find("Strike").gameObject.activeSelf);
        Assert.True(Icon(fire).transform.Find("Strike").gameObject.activeSelf);
        Assert.Null(Icon(wolf));
        player.m_leftItem = null; // nothing to parry with
        hud.UpdateHuds(player, null, 0.1f);
        // Without a shield the hint object stays on the label but is switched off rather than
        // removed.
        Assert.False(Icon(greyling).activeSelf);
        Player.m_localPlayer = null;
        Game.instance = null;
    }
}
