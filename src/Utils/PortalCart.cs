using System;
using UnityEngine;

namespace ValheimPureQoLModPack.Utils
{
    /// <summary>
    /// Sends a cart standing near a portal through it together with the player (carried by
    /// <see cref="PortalCarry"/>). Only carts within a few metres of the portal qualify.
    /// </summary>
    public static class PortalCart
    {
        /// <summary>
        /// Largest distance in metres between cart and portal for the cart to go along; used for
        /// both directions of the search.
        /// </summary>
        private const float Range = 6f;
        /// <summary>RPC asking the current owner of a cart to hand it over.</summary>
        public const string OwnRpc = "RPC_RequestOwn";

        /// <summary>Whether carts may go through this portal, per the configured mode.</summary>
        public static bool Allows(TeleportWorld portal)
        {
            return PortalCarry.Allows(Plugin.PortalCarts.Value, portal);
        }

        /// <summary>The closest cart near a portal that isn't already on its way (and not in use if <paramref name="free"/>).</summary>
        public static Vagon Near(TeleportWorld portal, bool free = false)
        {
            if (!Allows(portal)) return null;
            Vagon best = null;
            // Starting at Range, carts farther away are never chosen; among equal distances the
            // later one wins.
            float bestDist = Range;
            foreach (Vagon cart in Vagon.m_instances)
            {
                if ((cart == null) || (cart.m_nview == null) || !cart.m_nview.IsValid() || PortalCarry.IsCarried(cart)) continue;
                if (free && cart.InUse()) continue;
                float dist = Vector3.Distance(cart.transform.position, portal.transform.position);
                if (dist > bestDist) continue;
                best = cart;
                bestDist = dist;
            }
            return best;
        }

        /// <summary>The loaded portal close enough to the cart that allows taking it along.</summary>
        public static TeleportWorld PortalNear(Vagon cart)
        {
            if ((cart == null) || PortalCarry.IsCarried(cart)) return null;
            TeleportWorld portal = PortalTravel.LoadedPortalNear(cart.transform.position, Range);
            return Allows(portal) ? portal : null;
        }

        /// <summary>
        /// Using a portal with a cart close to it: with the portal map enabled the destination picker
        /// opens, otherwise the cart goes straight to the linked portal.
        /// </summary>
        public static void Use(Player player, TeleportWorld portal, Vagon cart)
        {
            if (!CanSend(player, cart, portal)) return;
            if (Plugin.PortalMap.Value) PortalPicker.Open(player, portal, cart, null);
            else GoLinked(player, portal, cart);
        }

        /// <summary>The player is taking the cart along through that portal - not while they or someone else is pulling it, or if something on it cannot go through a portal at all.</summary>
        public static bool CanSend(Player player, Vagon cart, TeleportWorld from)
        {
            // A cart the player is pulling is refused with a message.
            if (cart.IsAttached(player)) { player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_portal_cart_pulling")); return false; }
            if (cart.InUse()) { player.Message(MessageHud.MessageType.Center, "$msg_inuse"); return false; }
            Inventory inventory = cart.m_container != null ? cart.m_container.GetInventory() : null;
            if ((inventory != null) && !inventory.IsTeleportable(from.m_allowAllItems))
            {
                player.Message(MessageHud.MessageType.Center, ModLocalization.Get("qol_portal_cart_noteleport"));
                return false;
            }
            return true;
        }

        public static void Depart(Vagon cart)
        {
            // If m_bodies is null the main body alone is used. Carts are always frozen during the
            // trip.
            PortalCarry.Depart(cart.m_nview, cart.m_bodies ?? new[] { cart.m_body }, true, HalfSize, "A cart");
        }

        /// <summary>
        /// Through the linked portal: once this game owns the cart, the player teleports and, if the
        /// teleport started, the cart is taken along.
        /// </summary>
        public static void GoLinked(Player player, TeleportWorld from, Vagon cart)
        {
            if (!CanSend(player, cart, from)) return;
            // The teleport starts only once the cart is owned here. If it does not start, the cart
            // is not taken along.
            PortalCarry.WhenOwned(cart.m_nview, OwnRpc, Name(cart), () => {
                from.Teleport(player);
                if (player.IsTeleporting()) Depart(cart);
            });
        }

        /// <summary>The name it is called by in the messages - as the player knows it.</summary>
        public static string Name(Vagon cart)
        {
            return Localization.instance.Localize(cart.GetHoverName());
        }

        /// <summary>Half the size of a cart, used to find a free spot for it on arrival.</summary>
        private static readonly Vector3 HalfSize = new Vector3(1.1f, 0.9f, 1.8f);
    }
}
