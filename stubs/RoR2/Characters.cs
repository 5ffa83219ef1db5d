// Stand-in for the game's players and characters (RoR2): network users, masters, bodies with
// health, motor, inventory and interactor, local users, and the application and pause flags.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2
{
    public class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> instancesList = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = new ReadOnlyCollection<NetworkUser>(instancesList);

        public CharacterMaster master;
        public bool serverIsClientLoaded;

        private void Awake()
        {
            instancesList.Add(this);
        }

        // A disconnect destroys the user, which leaves the list.
        private void OnDestroy()
        {
            instancesList.Remove(this);
        }
    }

    public class CharacterMaster : NetworkBehaviour
    {
        public uint money;
        private CharacterBody bodyInstance;

        public Inventory inventory => GetComponent<Inventory>();

        public CharacterBody GetBody()
        {
            return bodyInstance ? bodyInstance : null;
        }

        // A new body at the position replaces the old one.
        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation)
        {
            if (bodyInstance) Object.Destroy(bodyInstance.gameObject);
            // The game instantiates the master's body prefab here. This stub builds a bare object
            // with only these four components and names it from the master, so "PlayerMaster"
            // gives "PlayerBody".
            GameObject bodyObject = new GameObject(name.Replace("Master", "Body"), typeof(CharacterBody), typeof(HealthComponent), typeof(CharacterMotor), typeof(Interactor));
            bodyObject.transform.position = footPosition;
            bodyObject.transform.rotation = rotation;
            bodyInstance = bodyObject.GetComponent<CharacterBody>();
            bodyInstance.master = this;
            NetworkServer.Spawn(bodyObject);
            return bodyInstance;
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        private readonly Dictionary<BuffDef, float> timedBuffs = new Dictionary<BuffDef, float>();

        public static event Action<CharacterBody> onBodyDestroyGlobal;

        public CharacterMaster master { get; internal set; }
        public Inventory inventory => master ? master.inventory : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();

        // The host has authority over the bodies of its own local players.
        public bool hasEffectiveAuthority => master && LocalUserManager.readOnlyLocalUsersList.Any(user => user.cachedMaster == master);

        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            // One timer per buff, set to the longer of what is left and the new duration: 3 s left
            // plus a 2 s buff keeps 3 s. Unlike the game, no stacks are counted.
            timedBuffs[buffDef] = timedBuffs.TryGetValue(buffDef, out float left) ? Math.Max(left, duration) : duration;
        }

        public bool HasBuff(BuffDef buffDef)
        {
            return timedBuffs.ContainsKey(buffDef);
        }

        // Timed buffs run down with game time.
        private void FixedUpdate()
        {
            foreach (BuffDef buff in timedBuffs.Keys.ToArray())
            {
                timedBuffs[buff] -= Time.fixedDeltaTime;
                if (timedBuffs[buff] <= 0f) timedBuffs.Remove(buff);
            }
        }

        private void OnDestroy()
        {
            onBodyDestroyGlobal?.Invoke(this);
        }
    }

    public class DamageInfo
    {
        public float damage;
        public bool rejected;
    }

    public struct ProcChainMask
    {
    }

    public class HealthComponent : MonoBehaviour
    {
        /// <summary>
        /// Plain fields in this stub. In the game, full health is derived from the body's stats.
        /// </summary>
        public float fullHealth = 100f;
        public float health = 100f;

        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0f;

        public void TakeDamage(DamageInfo damageInfo)
        {
            On.RoR2.HealthComponent.Chain(TakeDamageProcess)(this, damageInfo);
        }

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            return On.RoR2.HealthComponent.Chain(HealProcess)(this, amount, procChainMask, nonRegen);
        }

        // Kills the body outright: the host's way to end a life, which nothing protects.
        public void Suicide()
        {
            health = 0f;
            Object.Destroy(gameObject);
        }

        // The game's own damage step, which the hooks run around.
        private static void TakeDamageProcess(HealthComponent self, DamageInfo damageInfo)
        {
            if (damageInfo.rejected || !self.alive) return;
            // Damage comes off health as given, with no armor, shield or barrier, which the game's
            // step applies. A killing hit destroys the body object at once, where the game runs
            // its death handling.
            self.health = Math.Max(0f, self.health - damageInfo.damage);
            if (!self.alive) self.Suicide();
        }

        private static float HealProcess(HealthComponent self, float amount, ProcChainMask procChainMask, bool nonRegen)
        {
            if (!self.alive || amount <= 0f) return 0f;
            float healed = Math.Min(amount, self.fullHealth - self.health);
            self.health += healed;
            return healed;
        }
    }

    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity, moveDirection, rootMotion;

        private void FixedUpdate()
        {
            On.RoR2.CharacterMotor.Chain(PreMove)(this, Time.fixedDeltaTime);
        }

        // The game's own step: the body moves by its velocity and root motion.
        private static void PreMove(CharacterMotor self, float deltaTime)
        {
            self.transform.position += self.velocity * deltaTime + self.rootMotion;
            self.rootMotion = Vector3.zero;
        }
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> itemStacks = new Dictionary<ItemIndex, int>();
        private EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();

        /// <summary>
        /// The game's version gives only on an active server and raises the inventory-changed
        /// event. This stub adds the items with no server check and no event.
        /// </summary>
        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            if (!itemAcquisitionOrder.Contains(itemIndex)) itemAcquisitionOrder.Add(itemIndex);
            itemStacks[itemIndex] = GetItemCount(itemIndex) + count;
        }

        public int GetItemCount(ItemIndex itemIndex)
        {
            return itemStacks.TryGetValue(itemIndex, out int count) ? count : 0;
        }

        public EquipmentIndex GetEquipmentIndex()
        {
            return equipmentIndex;
        }

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex)
        {
            equipmentIndex = newEquipmentIndex;
        }
    }

    public class Interactor : MonoBehaviour
    {
    }

    public class CameraRigController : MonoBehaviour
    {
        public HUD hud;
    }

    public class LocalUser
    {
        public NetworkUser currentNetworkUser;
        public CameraRigController cameraRigController;
        public MPEventSystem eventSystem;

        public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
    }

    public static class LocalUserManager
    {
        internal static readonly List<LocalUser> localUsersList = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = new ReadOnlyCollection<LocalUser>(localUsersList);
    }

    public static class RoR2Application
    {
        // The host sets it for a game without other players.
        public static bool isInSinglePlayer { get; set; }
    }

    public static class PauseManager
    {
        // The host opens and closes the pause screen.
        public static bool isPaused;

        public static bool PauseScreenIsOpen()
        {
            return isPaused;
        }
    }
}
