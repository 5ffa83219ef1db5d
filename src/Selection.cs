/*
 * Holds the data for pending three-way choices and keeps a player protected and still while they
 * choose. OwnedPickupGrant gives a pickup straight to a body: it spawns a pickup object and calls
 * the game's private grant method through reflection. SelectionProtection keeps one SelectionLease
 * per master on the server. SetServerSelecting opens or ends a lease, Tick refreshes buffs and
 * drops expired or bodiless leases, and the damage, heal and move hooks read the leases. In single
 * player the hooks stand aside and LateTick stops time instead, unless the named pause plugin is
 * loaded. Install must run before the hooks act, and Uninstall removes them and resets all shared
 * state.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ThreeChoiceChests
{
    /// <summary>
    /// Data for one offered choice: the options, first pickup, the interactor, the spawn pose and
    /// the owning master.
    /// </summary>
    public class PendingChoice
    {
        internal ChoiceRewardRecord extensionReward;
        public UniquePickup firstPickup;
        public PickupPickerController.Option[] options;
        public Interactor activator;
        public Vector3 position;
        public Quaternion rotation;
        public CharacterMaster ownerMaster;
    }

    /// <summary>
    /// Empty component with no data or behaviour, so only its presence on an object can matter.
    /// </summary>
    internal sealed class OwnedChoiceMarker : MonoBehaviour { }

    internal static class OwnedPickupGrant
    {
        /// <summary>
        /// Looked up once; it is null if the game no longer has a private AttemptGrant taking
        /// exactly one CharacterBody, which Validate checks.
        /// </summary>
        private static readonly MethodInfo attempt = typeof(GenericPickupController)
            .GetMethod("AttemptGrant", BindingFlags.Instance | BindingFlags.NonPublic, null,
                new[] { typeof(CharacterBody) }, null);
        private static readonly FieldInfo consumed = typeof(GenericPickupController)
            .GetField("consumed", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Throws when either reflected member is missing or has a different type. Calling it
        /// before Grant turns a changed game API into one clear error instead of a null reference
        /// inside Grant.
        /// </summary>
        internal static void Validate()
        {
            if (attempt == null || attempt.ReturnType != typeof(void) ||
                consumed?.FieldType != typeof(bool))
                throw new MissingMemberException("Native GenericPickupController grant API changed.");
        }

        /// <summary>
        /// Returns true only when the pickup reached the owner. It acts only on the server and only
        /// for a living body with an inventory and health component, then spawns a pickup at the
        /// owner's position and calls the private grant on it.
        /// </summary>
        internal static bool Grant(CharacterBody owner, UniquePickup pickup)
        {
            if (!UnityEngine.Networking.NetworkServer.active || !owner || !owner.inventory ||
                !owner.healthComponent || !owner.healthComponent.alive) return false;
            GenericPickupController.CreatePickupInfo info =
                new GenericPickupController.CreatePickupInfo
                {
                    position = owner.transform.position,
                    rotation = Quaternion.identity,
                    pickup = pickup
                };
            GenericPickupController controller = GenericPickupController.CreatePickup(ref info);
            if (!controller) return false;
            bool applied = false;
            try
            {
                attempt.Invoke(controller, new object[] { owner });
                PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
                // The pickup counts as applied when its consumed flag is set or, for equipment,
                // when the owner's equipment slot now holds the same index.
                applied = (bool)consumed.GetValue(controller) ||
                    (def != null && def.equipmentIndex != EquipmentIndex.None &&
                     owner.inventory.GetEquipmentIndex() == def.equipmentIndex);
                return applied;
            }
            finally
            {
                // A pickup that was not applied is destroyed so no loose pickup stays in the
                // world, and this also holds when Invoke threw.
                if (controller && !applied) UnityEngine.Networking.NetworkServer.Destroy(controller.gameObject);
            }
        }
    }

    internal sealed class SelectionLease
    {
        /// <summary>
        /// Unscaled time at which the protection tail after selection ends; it is 0 while selecting
        /// or after Clear.
        /// </summary>
        private double until;
        public bool Selecting { get; private set; }

        public void Begin()
        {
            Selecting = true;
            until = 0;
        }

        /// <summary>
        /// A second End is ignored, so it cannot push the tail further out. Example: with a
        /// 2-second tail, End(10) keeps Protected true until time 12.
        /// </summary>
        public void End(double now)
        {
            if (!Selecting) return;
            Selecting = false;
            until = now + SelectionTiming.ExitProtectionSeconds;
        }

        /// <summary>
        /// True while selecting and during the tail; the heal and move hooks check only Selecting,
        /// so the tail blocks damage but not movement or healing.
        /// </summary>
        public bool Protected(double now)
        {
            return Selecting || now < until;
        }

        public void Clear()
        {
            Selecting = false;
            until = 0;
        }
    }

    internal static class SelectionProtection
    {
        /// <summary>
        /// Server-side leases by master; Tick, BodyDestroyed and Clear are what remove entries.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, SelectionLease> leases =
            new Dictionary<CharacterMaster, SelectionLease>();
        /// <summary>
        /// Unscaled time of the next Tick pass, which limits Tick to one pass every 0.1 seconds.
        /// </summary>
        private static float nextRefresh;
        /// <summary>
        /// Together with localOwner, marks a choice open on this machine; it drives the
        /// single-player pause and the authority check in Selecting.
        /// </summary>
        private static bool localSelecting;
        /// <summary>
        /// True only when LateTick itself stopped time, so ReleasePause never restores a pause made
        /// elsewhere.
        /// </summary>
        private static bool ownsPause;
        /// <summary>
        /// Set when the named pause plugin is found; LateTick then releases its own pause and
        /// leaves time scaling to that plugin.
        /// </summary>
        private static bool externalPause;
        private static float priorScale = 1f;
        private static bool pauseProbeComplete;
        private static CharacterMaster localOwner;

        /// <summary>
        /// Probes loaded plugins for the named pause plugin, then hooks damage, healing, movement
        /// and body destruction. LateTick repeats the probe once after a run exists.
        /// </summary>
        internal static void Install()
        {
            foreach (BepInEx.PluginInfo plugin in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                if (plugin.Instance &&
                    plugin.Instance.GetType().FullName == "RoR2UniversalPause.UniversalItemPause")
                    externalPause = true;
            On.RoR2.HealthComponent.TakeDamageProcess += Damage;
            On.RoR2.HealthComponent.Heal += Heal;
            On.RoR2.CharacterMotor.PreMove += Move;
            CharacterBody.onBodyDestroyGlobal += BodyDestroyed;
        }

        internal static void SetLocalSelecting(CharacterMaster owner, bool value)
        {
            localOwner = value ? owner : null;
            localSelecting = value;
        }
        /// <summary>
        /// Only a real change has an effect: false for an unknown owner creates no lease, and a
        /// repeated value neither logs nor adds buffs again. Entering adds buffs for the lease
        /// length; leaving adds them for the exit tail length.
        /// </summary>
        internal static void SetServerSelecting(CharacterMaster owner, bool value)
        {
            if (!owner) return;
            if (!leases.TryGetValue(owner, out SelectionLease lease))
            {
                if (!value) return;
                leases[owner] = lease = new SelectionLease();
            }
            if (lease.Selecting == value) return;
            if (value) lease.Begin();
            else lease.End(Time.unscaledTime);
            ThreeChoiceChestsPlugin.WriteLog(
                "[Selection Protection] owner=" + owner.netId + " " +
                (value ? "enter" :
                    "exit; move/heal restored; invulnerability/untargetable tail=" +
                    SelectionTiming.ExitProtectionSeconds.ToString() + "s"));
            RefreshBuffs(owner, value ? SelectionTiming.ProtectionLeaseSeconds : SelectionTiming.ExitProtectionSeconds);
        }

        /// <summary>
        /// Counts a server lease or, on the machine with authority over the body, the local flag
        /// for the matching owner, so the owning client also freezes its own motion.
        /// </summary>
        private static bool Selecting(CharacterBody body)
        {
            return body && body.master &&
                ((leases.TryGetValue(body.master, out SelectionLease lease) && lease.Selecting) ||
                 (body.hasEffectiveAuthority && localSelecting && body.master == localOwner));
        }
        /// <summary>
        /// Reads only server leases and includes the exit tail.
        /// </summary>
        private static bool Protected(CharacterBody body)
        {
            return body && body.master &&
                leases.TryGetValue(body.master, out SelectionLease lease) &&
                lease.Protected(Time.unscaledTime);
        }

        private static void RefreshBuffs(CharacterMaster owner, float duration)
        {
            // Single player uses the pause instead, so no buffs are added there.
            if (RoR2Application.isInSinglePlayer) return;
            CharacterBody body = owner ? owner.GetBody() : null;
            if (!body || !body.healthComponent || !body.healthComponent.alive) return;
            body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, duration);
            body.AddTimedBuff(DLC3Content.Buffs.Untargetable, duration);
        }

        internal static void Tick()
        {
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.1f;
            // Iterates over a copy because entries are removed inside the loop.
            foreach (KeyValuePair<CharacterMaster, SelectionLease> pair in
                new List<KeyValuePair<CharacterMaster, SelectionLease>>(leases))
            {
                CharacterMaster owner = pair.Key;
                CharacterBody body = owner ? owner.GetBody() : null;
                // A missing master or body, or a dead body, ends the lease at once without the
                // release log.
                if (!owner || !body || !body.healthComponent || !body.healthComponent.alive)
                {
                    pair.Value.Clear();
                    leases.Remove(owner);
                    continue;
                }
                if (!pair.Value.Protected(Time.unscaledTime))
                {
                    ThreeChoiceChestsPlugin.WriteLog(
                        "[Selection Protection] owner=" + owner.netId + " released");
                    leases.Remove(owner);
                    continue;
                }
                // Only active selections are refreshed; a lease in its tail keeps the buffs
                // SetServerSelecting added at exit.
                if (pair.Value.Selecting)
                    RefreshBuffs(owner, SelectionTiming.ProtectionLeaseSeconds);
            }
        }

        internal static void LateTick()
        {
            if (Run.instance && !pauseProbeComplete)
            {
                foreach (BepInEx.PluginInfo plugin in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                    if (plugin.Instance &&
                        plugin.Instance.GetType().FullName == "RoR2UniversalPause.UniversalItemPause")
                        externalPause = true;
                pauseProbeComplete = true;
            }
            // Outside a run, in multiplayer, or with the other pause plugin loaded, any pause this
            // code holds is released.
            if (!Run.instance || !RoR2Application.isInSinglePlayer || externalPause)
            {
                ReleasePause();
                return;
            }
            if (localSelecting)
            {
                // Takes ownership only when time is running. If something else already stopped
                // time, this code does not take ownership and so will not resume time later.
                if (!ownsPause && Time.timeScale > 0)
                {
                    priorScale = Time.timeScale;
                    ownsPause = true;
                }
                // Set again every frame, so a change by another source is undone while the choice
                // stays open.
                if (ownsPause) Time.timeScale = 0;
            }
            else ReleasePause();
        }

        private static void ReleasePause()
        {
            // The release waits while the pause screen is open, as that screen hands back the
            // stopped scale it found; restoring is skipped when another source has changed it.
            if (!ownsPause || PauseManager.PauseScreenIsOpen()) return;
            ownsPause = false;
            if (Time.timeScale == 0)
                Time.timeScale = priorScale;
        }

        private static void Damage(On.RoR2.HealthComponent.orig_TakeDamageProcess orig,
            HealthComponent self, DamageInfo info)
        {
            // Damage is rejected for the whole lease, including the exit tail, and the original
            // handler is skipped.
            if (!RoR2Application.isInSinglePlayer && Protected(self.body))
            {
                info.rejected = true;
                return;
            }
            orig(self, info);
        }

        private static float Heal(On.RoR2.HealthComponent.orig_Heal orig,
            HealthComponent self, float amount, ProcChainMask mask, bool nonRegen)
        {
            if (RoR2Application.isInSinglePlayer) return orig(self, amount, mask, nonRegen);
            // Healing is blocked only while the owner is choosing, and the hook reports 0 healed.
            return Selecting(self.body) ? 0f : orig(self, amount, mask, nonRegen);
        }

        private static void Move(On.RoR2.CharacterMotor.orig_PreMove orig,
            CharacterMotor self, float deltaTime)
        {
            CharacterBody body = self.GetComponent<CharacterBody>();
            // While selecting, motion is zeroed and the original PreMove is skipped, so the body
            // stays in place.
            if (!RoR2Application.isInSinglePlayer && Selecting(body))
            {
                self.moveDirection = Vector3.zero;
                self.velocity = Vector3.zero;
                self.rootMotion = Vector3.zero;
                return;
            }
            orig(self, deltaTime);
        }

        private static void BodyDestroyed(CharacterBody body)
        {
            // Drops the lease as soon as the body is destroyed instead of waiting for Tick.
            if (body && body.master && leases.TryGetValue(body.master, out SelectionLease lease))
            {
                lease.Clear();
                leases.Remove(body.master);
            }
        }

        internal static void Clear()
        {
            // If the pause screen is open, ReleasePause keeps ownsPause set, and a later LateTick
            // releases it because localSelecting is now false.
            leases.Clear();
            localSelecting = false;
            localOwner = null;
            ReleasePause();
        }

        internal static void Uninstall()
        {
            // Removes every hook Install added, then resets state.
            On.RoR2.HealthComponent.TakeDamageProcess -= Damage;
            On.RoR2.HealthComponent.Heal -= Heal;
            On.RoR2.CharacterMotor.PreMove -= Move;
            CharacterBody.onBodyDestroyGlobal -= BodyDestroyed;
            Clear();
        }
    }
}
