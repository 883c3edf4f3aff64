/*
 * Maps an item's type, its skill and whether it is used in a fight to the armour, tool or weapon
 * category used by the wear settings.
 */
namespace ValheimPureQoLModPack.Utils
{
    public static class Wear
    {
        public enum Kind
        {
            None,
            Armor,
            Tool,
            Weapon
        }

        // Sorts an item into armour, tool or weapon for the wear settings.
        public static Kind KindOf(ItemDrop.ItemData.ItemType type, Skills.SkillType skill, bool fighting)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return Kind.Armor;
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return Kind.Tool;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // Weapon types fall through to the skill switch below.
                    break;
                default:
                    return Kind.None;
            }
            switch (skill)
            {
                // Axes and pickaxes double as tools, so the switch looks at how they are
                // being used as well as what they are.
                case Skills.SkillType.Axes:
                case Skills.SkillType.Pickaxes:
                case Skills.SkillType.WoodCutting:
                    // The same axe counts as a weapon in a fight and as a tool otherwise.
                    return fighting ? Kind.Weapon : Kind.Tool;
                case Skills.SkillType.None:
                case Skills.SkillType.Fishing:
                case Skills.SkillType.Farming:
                    // Weapon-typed items with no skill, or with fishing or farming, count as
                    // tools.
                    return Kind.Tool;
                default:
                    // Any other skill counts as a weapon.
                    return Kind.Weapon;
            }
        }
    }
}
