// Stand-in for the player side of BONELAB's Marrow engine (rig, hands, inventory, entities), not the
// real game: each part holds the state the game would keep, and the host sets it up and changes it.
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public static class TimeManager
    {
        // Host control: true while the game's pause menu is open.
        public static bool _isPaused { get; set; }
    }

    public class RigManager : MonoBehaviour
    {
        // Host control (both): the rig's inventory, and the seat the player sits in (null when standing).
        public Inventory inventory;

        public Seat activeSeat;
    }

    public class Hand : MonoBehaviour
    {
        // Host control: what this hand holds; null when empty.
        public GameObject m_CurrentAttachedGO;
    }

    public class Inventory : MonoBehaviour
    {
        // Host control (both): the rig's holsters and its special item slots.
        public Il2CppReferenceArray<SlotContainer> bodySlots;

        public Il2CppReferenceArray<SlotContainer> specialItems;
    }

    public class SlotContainer : MonoBehaviour
    {
        public InventorySlotReceiver inventorySlotReceiver;
    }

    public class InventorySlotReceiver : MonoBehaviour
    {
        // Host control: the item holstered here; null when the slot is empty.
        public WeaponSlot _slottedWeapon;
    }

    // The part of an item that fits a holster; spawned guns carry one.
    public class WeaponSlot : MonoBehaviour
    {
        public InteractableHost interactableHost;
    }

    public class Seat : MonoBehaviour
    {
    }

    public class Gun : MonoBehaviour
    {
    }

    public class Magazine : MonoBehaviour
    {
        // Host control: true while the magazine sits in a gun.
        public bool isMagazineInserted;
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour
    {
        // Host control: true once the NPC has been killed.
        public bool isDead;
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    // The game's view of one item: its bodies, whether it is out of its pool, and what holds it.
    public class MarrowEntity : MonoBehaviour
    {
        public Il2CppReferenceArray<MarrowBody> Bodies { get; internal set; } = new(0);

        public MarrowBody AnchorBody { get; internal set; }

        public bool IsDespawned { get; internal set; }

        // Host control: true while the game's culling has switched the entity off.
        public bool IsCulled { get; set; }

        // Host control: the entity this one is attached into (a magazine's gun, say); null when free.
        public MarrowEntity _hostEntity;

        // Host control: joints the game made at run time to fix this entity to something; add one to
        // stand for a constraint.
        public Il2CppSystem.Collections.Generic.List<Component> _runtimeJoints = new();

        // Gives the item back to its pool; an entity without a pool just goes away.
        public void Despawn()
        {
            var poolee = gameObject?.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>();
            if (poolee != null)
            {
                poolee.Despawn();
                return;
            }
            if (IsDespawned) return;
            IsDespawned = true;
            gameObject?.SetActive(false);
        }
    }

    public class MarrowBody : MonoBehaviour
    {
        public Il2CppReferenceArray<Collider> Colliders { get; internal set; } = new(0);
    }

    public class InteractableHost : MonoBehaviour
    {
        // Counts the hands holding this item or a part of it.
        public int HandCount()
        {
            if (gameObject == null) return 0;
            return FindObjectsOfType<Hand>().Count(hand => hand != null && Holds(hand.m_CurrentAttachedGO));
        }

        public bool IsAttached => HandCount() > 0;

        private bool Holds(GameObject held)
        {
            if (held == null) return false;
            for (var t = held.transform; t is not null; t = t.parent)
                if (t == transform) return true;
            return false;
        }
    }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
    }
}
