/*
 * Hooks ShopTerminalBehavior.DropPickup so that, when a hidden terminal of a multi-shop drops its
 * pickup, pickups are first rotated among the hidden, unpurchased terminals listed before it. The
 * original drop then runs with the rotated pickup.
 */
using System;
using RoR2;
using UnityEngine;

namespace RoRGauntlet
{
    /// <summary>
    /// Passes pickups along the hidden terminals of a multi-shop so the purchased one drops the right item.
    /// </summary>
    public sealed class MultiShopHandler : MonoBehaviour
    {
        protected void OnEnable()
        {
            On.RoR2.ShopTerminalBehavior.DropPickup += ShopTerminalBehavior_DropPickup;
        }

        protected void OnDisable()
        {
            On.RoR2.ShopTerminalBehavior.DropPickup -= ShopTerminalBehavior_DropPickup;
        }

        private void ShopTerminalBehavior_DropPickup(On.RoR2.ShopTerminalBehavior.orig_DropPickup orig, ShopTerminalBehavior self)
        {
            // Example: hidden, unpurchased terminals A(a) and B(b) are followed by purchased C(c).
            // C takes a, A takes b and B takes c, so C drops a, and terminals after C are left
            // untouched.
            ShopTerminalBehavior latest = self;
            UniquePickup cached = latest.pickup;
            if (self.hidden && self.serverMultiShopController)
            {
                foreach (GameObject obj in self.serverMultiShopController.terminalGameObjects)
                {
                    ShopTerminalBehavior shopTerminalBehavior = obj.GetComponent<ShopTerminalBehavior>();
                    if (object.Equals(self, shopTerminalBehavior))
                    {
                        latest.SetPickup(cached, false);
                        break;
                    }
                    if (shopTerminalBehavior.hidden && !shopTerminalBehavior.hasBeenPurchased)
                    {
                        latest.SetPickup(shopTerminalBehavior.pickup, false);
                        latest = shopTerminalBehavior;
                    }
                }
            }

            // Runs for every terminal, whether or not any rotation happened.
            orig.Invoke(self);
        }
    }
}
