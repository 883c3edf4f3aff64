/*
 * Sends one tamed creature through a portal. Use checks that the creature isn't being ridden, then
 * either opens PortalPicker with the creature when the portal map setting is on or goes straight
 * through the linked portal with GoLinked. Moving a creature needs ownership of its network
 * object. RegisterOwnRequest adds an RPC that lets a requester take over ownership, and GoLinked
 * waits for ownership through PortalCarry.WhenOwned before teleporting. A ridden creature blocks
 * both sending and ownership transfer.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils
{
    /// <summary>
    /// Sends a tamed creature through a portal, either to the linked portal or to a destination chosen in the picker.
    /// </summary>
    public static class PortalTame
    {
        /// <summary>
        /// Maximum distance in metres between the creature and the portal.
        /// </summary>
        private const float Range = 8f;

        public static KeyCode Key => Plugin.TamedThroughPortalsKey.Value;

        /// <summary>
        /// The RPC name must be the same on every client for the request to reach its handler.
        /// </summary>
        public const string OwnRpc = "QoL_PortalRequestOwn";

        /// <summary>
        /// Lets another client request ownership of the creature, unless someone is riding it.
        /// </summary>
        public static void RegisterOwnRequest(Tameable tame)
        {
            var view = tame.m_nview;
            if (view == null || view.GetZDO() == null)
            {
                return;
            }

            // Only the current owner acts on a request; other clients ignore it.
            view.Register(OwnRpc, (long sender) =>
            {
                if (!view.IsOwner())
                {
                    return;
                }

                var saddle = tame.m_saddle;
                if (saddle != null && saddle.HaveValidUser())
                {
                    return;
                }

                // Ownership passes to whoever sent the request.
                view.GetZDO().SetOwner(sender);
            });
        }

        /// <summary>
        /// Always false when the key is set to None.
        /// </summary>
        public static bool KeyHeld => Key != KeyCode.None && Input.GetKey(Key);

        public static TeleportWorld PortalNear(Character creature)
        {
            if (creature == null || !creature.IsTamed() || PortalCarry.IsCarried(creature))
            {
                return null;
            }

            // Returns null when no loaded portal is within 8 m or the tamed setting doesn't allow
            // that portal.
            var portal = PortalTravel.LoadedPortalNear(creature.transform.position, Range);
            return !PortalCarry.Allows(Plugin.TamedThroughPortals.Value, portal) ? null : portal;
        }

        public static void Use(Player player, TeleportWorld portal, Character creature)
        {
            // The riding check runs before both the picker and the linked route.
            if (!CanSend(player, creature))
            {
                return;
            }

            if (Plugin.PortalMap.Value)
            {
                PortalPicker.Open(player, portal, null, creature);
                return;
            }

            GoLinked(player, portal, creature);
        }

        /// <summary>
        /// A creature that is being ridden can't be sent.
        /// </summary>
        public static bool CanSend(Player player, Character creature)
        {
            var tame = creature.GetComponent<Tameable>();
            var saddle = tame != null ? tame.m_saddle : null;
            if (saddle != null && saddle.HaveValidUser())
            {
                // Riding it yourself gives the mod's own message; another rider gives the game's
                // "in use" text.
                player.Message(MessageHud.MessageType.Center, saddle.IsLocalUser() ? ModLocalization.Get("qol_portal_tame_riding") : "$msg_inuse");
                return false;
            }

            return true;
        }

        public static void Depart(Character creature)
        {
            var extents = creature.m_collider != null ? creature.m_collider.bounds.extents : new Vector3(0.5f, 1f, 0.5f);
            // Unlike summons, no ownership RPC is passed here.
            PortalCarry.Depart(creature.m_nview, new[] { creature.m_body }, false, extents, Name(creature), null);
        }

        /// <summary>
        /// Takes ownership of the creature, then teleports the player through the linked portal and the creature with them.
        /// </summary>
        public static void GoLinked(Player player, TeleportWorld from, Character creature)
        {
            if (!CanSend(player, creature))
            {
                return;
            }

            PortalCarry.WhenOwned(creature.m_nview, OwnRpc, Name(creature), () =>
            {
                // The player teleports first, and the creature departs only if teleporting
                // actually began, so a refused teleport leaves it behind.
                from.Teleport(player);
                if (player.IsTeleporting())
                {
                    Depart(creature);
                }
            });
        }

        /// <summary>
        /// The creature's hover name, localized.
        /// </summary>
        public static string Name(Character creature) => Localization.instance.Localize(creature.GetHoverName());
    }
}
