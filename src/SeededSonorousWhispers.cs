/*
 * Replaces the vanilla item-drop roll tied to DLC2Content.Items.ItemDropChanceOnKill in
 * GlobalEventManager.OnCharacterDeath with a seeded one. Each run start builds a fresh DropList
 * from the run's treasure RNG. The IL hook injects a call that rolls champion and elite drops
 * against that shared list and then jumps past the vanilla block. Enabling the component installs
 * both hooks and disabling removes them.
 */
using System.Collections.Generic;
using HarmonyLib;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Items;
using UnityEngine;

namespace RoRGauntlet;

public sealed class SeededSonorousWhispers : MonoBehaviour
{
    public void OnEnable()
    {
        IL.RoR2.GlobalEventManager.OnCharacterDeath += GlobalEventManager_OnCharacterDeath;
        Run.onRunStartGlobal += Run_onRunStartGlobal;
    }

    public void OnDisable()
    {
        IL.RoR2.GlobalEventManager.OnCharacterDeath -= GlobalEventManager_OnCharacterDeath;
        Run.onRunStartGlobal -= Run_onRunStartGlobal;
    }

    /// <summary>
    /// Shared by every kill in a run and rebuilt at each run start, so the drop sequence follows
    /// that run's treasure RNG instead of carrying over.
    /// </summary>
    private static DropList _dropList;

    private static void Run_onRunStartGlobal(Run run)
    {
        _dropList = new DropList(GlobalEventManager.CommonAssets.dtSonorousEchoPath, run.treasureRng);
    }

    private static void GlobalEventManager_OnCharacterDeath(ILContext il)
    {
        // TryFindNext matches the item's static load, the count read and the branch that skips the
        // vanilla block, in that order, and captures that branch's target as the label.
        ILCursor c = new(il);
        ILLabel afterSonorousBlockLabel = null;
        if (c.TryFindNext(out var cursors,
            x => x.MatchLdsfld(typeof(RoR2.DLC2Content.Items), nameof(RoR2.DLC2Content.Items.ItemDropChanceOnKill)),
            x => x.MatchCallOrCallvirt<Inventory>(nameof(Inventory.GetItemCountEffective)),
            x => x.MatchBle(out afterSonorousBlockLabel)
        ))
        {
            ILCursor cursor = cursors[2];

            void seededItemDrop(DamageReport damageReport)
            {
                CharacterBody victimBody = damageReport.victimBody;
                CharacterBody attackerBody = damageReport.attackerBody;

                if (!victimBody || !attackerBody)
                {
                    return;
                }

                Inventory inventory = attackerBody.inventory;
                if (!inventory)
                {
                    return;
                }

                // Each stack of the item adds one percentage point to the elite chance below.
                int sonorousWhispersItemCount = inventory.GetItemCountEffective(DLC2Content.Items.ItemDropChanceOnKill);

                List<UniquePickup> itemsToDrop = new(2);

                if (victimBody.isChampion)
                {
                    UniquePickup next = _dropList.GetNextDrop(100, "Champion");
                    if (next != UniquePickup.none)
                    {
                        itemsToDrop.Add(next);
                    }
                }

                if (victimBody.isElite)
                {
                    // The chance is 4 plus 1 per stack, so 3 stacks give 4 + 3 = 7. Unlike the
                    // champion roll, this roll is passed the attacker's master.
                    UniquePickup next = _dropList.GetNextDrop(4 + 1 * sonorousWhispersItemCount, "Elite", attackerBody.master);
                    if (next != UniquePickup.none)
                    {
                        itemsToDrop.Add(next);
                    }
                }

                // A victim that is both champion and elite can yield two droplets. Each spawns 1.5
                // units above the victim and is thrown upward at 20 with a small random spread.
                foreach (UniquePickup dropPickup in itemsToDrop)
                {
                    PickupDropletController.CreatePickupDroplet(
                        dropPickup
                        , victimBody.transform.position + Vector3.up * 1.5f,
                        Vector3.up * 20f + Random.onUnitSphere * 2f
                    );
                }
            }

            // Index++ steps past the matched branch, so the inserted code runs only on the path
            // where the vanilla block would have run. ldarg.1 pushes the DamageReport argument for
            // the delegate, and the unconditional branch to the captured label then skips the
            // vanilla drop logic.
            cursor.Index++;
            cursor.Emit(OpCodes.Ldarg_1);
            cursor.EmitDelegate(seededItemDrop);
            cursor.Emit(OpCodes.Br, afterSonorousBlockLabel);
            return;
        }

        // Without a match the method is left unpatched and vanilla drops remain.
        Log.Error("Failed to find item drop patch location");
    }

    private sealed class DropList
    {
        public readonly PickupDropTable DropTable;

        public readonly Xoroshiro128Plus DropChanceRng;
        public readonly Xoroshiro128Plus ItemDropRng;

        private int _numDropsAttempted;
        private int _numDropsDone;

        public DropList(PickupDropTable dropTable, Xoroshiro128Plus rng)
        {
            DropTable = dropTable;
            // Separate streams keep chance rolls and item picks apart, so whether a roll succeeds
            // never shifts the sequence of later chance rolls.
            DropChanceRng = SaveManager.RNG(rng, 107);
            ItemDropRng = SaveManager.RNG(rng, 108);
        }

        public UniquePickup GetNextDrop(float dropChance, string debugIdentifier = null, CharacterMaster master = null)
        {
            // ItemDropRng advances only when the roll passes. A failed roll returns
            // UniquePickup.none.
            UniquePickup drop =
                DLC2.CheckRoll(dropChance, master, DropChanceRng)
                    ? DropTable.GeneratePickup(ItemDropRng)
                    : UniquePickup.none;

            _numDropsAttempted++;
            if (drop.isValid)
            {
                _numDropsDone++;
            }

            return drop;
        }
    }
}
