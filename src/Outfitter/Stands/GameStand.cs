/*
 * Wraps one game armor stand as an IStand, reading and writing its slots, pose and custom keys
 * through its net view's ZDO. Of builds a wrapper only for a stand that has slots, a valid net
 * view and the armor stand prefab name. Several members check Valid before touching the ZDO, but
 * Write, Clear, Show and the setters use it directly. Slot data lives under keys built from the
 * place index. FitFor and FitForPrefab pass the stand's supported types to StandFit.First to
 * choose a place.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Outfitter.Stands
{
    internal sealed class GameStand : IStand
    {
        internal const string Prefab = "ArmorStand";

        internal readonly ArmorStand Stand;
        private readonly ZNetView view;

        private GameStand(ArmorStand stand, ZNetView view)
        {
            Stand = stand;
            this.view = view;
        }

        /// <summary>
        /// Returns null rather than throwing for a missing stand, an empty slot list, an invalid
        /// net view or any other prefab. A net view override on the stand is preferred to the
        /// stand's own component.
        /// </summary>
        internal static GameStand Of(ArmorStand stand)
        {
            if (stand == null || stand.m_slots is null || stand.m_slots.Count == 0)
            {
                return null;
            }

            ZNetView owner = stand.m_netViewOverride != null ? stand.m_netViewOverride
                                                             : stand.GetComponent<ZNetView>();
            return owner != null && owner.IsValid() && Utils.GetPrefabName(stand.gameObject) == Prefab
                ? new GameStand(stand, owner) : null;
        }

        public object Key => Stand;

        /// <summary>
        /// Needs both the Unity stand object alive and a valid net view; the ownership and ZDO
        /// reads below fall back to false or 0 when it fails.
        /// </summary>
        public bool Valid => Stand != null && view != null && view.IsValid();

        public bool IsOwner => Valid && view.IsOwner();

        public bool HasOwner => Valid && view.HasOwner();

        public long Owner => Valid ? view.GetZDO().GetOwner() : 0L;

        public void RequestOwn()
        {
            if (Valid)
            {
                view.InvokeRPC("RPC_RequestOwn");
            }
        }

        public void TakeOwnership()
        {
            if (Valid)
            {
                view.ClaimOwnership();
            }
        }

        public Vector3 Position => Stand.transform.position;

        /// <summary>
        /// The ZDO's data revision, or 0 when the stand is not valid; GameShow passes it with the
        /// stand to StandShow.Cached.
        /// </summary>
        internal long Revision => Valid ? view.GetZDO().DataRevision : 0L;

        public int Places => Stand.m_slots.Count;

        /// <summary>
        /// Builds a ZDO key from the place index and a suffix; place 2 with "_item" gives "2_item".
        /// </summary>
        private static string Slot(int place, string what)
        {
            return place + what;
        }

        private ZDO Record => view.GetZDO();

        /// <summary>
        /// A place counts as filled when its stored item hash is non-zero; out-of-range places and
        /// invalid stands give false.
        /// </summary>
        public bool Has(int place)
        {
            return Valid && place >= 0 && place < Places && Record.GetInt(Slot(place, "_item"), 0) != 0;
        }

        /// <summary>
        /// Clones the prefab's item data, then loads the saved item data when the stored byte array
        /// has more than 2 bytes; otherwise it restores only the variant. A returned copy is
        /// unequipped with a stack of at least 1. An empty place or an unknown prefab gives null.
        /// </summary>
        public ItemDrop.ItemData Read(int place)
        {
            if (!Has(place) || ObjectDB.instance == null)
            {
                return null;
            }

            ZDO record = Record;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(record.GetInt(Slot(place, "_item"), 0));
            ItemDrop component = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (component == null)
            {
                return null;
            }

            ItemDrop.ItemData item = component.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            byte[] data = record.GetByteArray(Slot(place, "_itemData"));
            if (data is not null && data.Length > 2)
            {
                ItemDrop.LoadFromZDO(item, record, place);
            }
            else
            {
                item.m_variant = record.GetInt(Slot(place, "_variant"), 0);
            }

            item.m_equipped = false;
            if (item.m_stack < 1)
            {
                item.m_stack = 1;
            }

            return item;
        }

        /// <summary>
        /// Stores one unequipped copy of the item: the prefab name's stable hash under the item
        /// key, the variant, and the rest through ItemDrop.SaveToZDO. It needs a valid stand and an
        /// item with a drop prefab, since neither is checked here.
        /// </summary>
        public void Write(int place, ItemDrop.ItemData item)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = 1;
            copy.m_equipped = false;
            ZDO record = Record;
            record.Set(Slot(place, "_item"), item.m_dropPrefab.name.GetStableHashCode());
            record.Set(Slot(place, "_variant"), copy.m_variant);
            ItemDrop.SaveToZDO(copy, record, place);
        }

        /// <summary>
        /// Only the item hash is zeroed; Has then reports the place as empty while the other keys
        /// stay in the ZDO.
        /// </summary>
        public void Clear(int place)
        {
            Record.Set(Slot(place, "_item"), 0);
        }

        /// <summary>
        /// Sends the stored hash and variant to every peer through RPC_SetVisualItem; an empty
        /// place sends variant 0.
        /// </summary>
        public void Show(int place)
        {
            ZDO record = Record;
            int prefab = record.GetInt(Slot(place, "_item"), 0);
            view.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", place, prefab,
                           prefab == 0 ? 0 : record.GetInt(Slot(place, "_variant"), 0));
        }

        /// <summary>
        /// -1 means no place fits; an item without a drop prefab can't be checked for attach
        /// points, so it gets -1.
        /// </summary>
        public int FitFor(ItemDrop.ItemData item)
        {
            if (item is null || item.m_dropPrefab == null)
            {
                return -1;
            }

            return StandFit.First(Types(), item.m_shared.m_itemType, item.m_shared.m_attachOverride,
                                  HasAttachPoint(item.m_dropPrefab));
        }

        /// <summary>
        /// Same check as FitFor, but starting from a prefab name looked up in ObjectDB; an empty
        /// name, a missing database or a prefab without ItemDrop gives -1.
        /// </summary>
        public int FitForPrefab(string prefab)
        {
            GameObject item = string.IsNullOrEmpty(prefab) || ObjectDB.instance == null
                ? null : ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return -1;
            }

            return StandFit.First(Types(), drop.m_itemData.m_shared.m_itemType, drop.m_itemData.m_shared.m_attachOverride,
                                  HasAttachPoint(item));
        }

        private List<IList<ItemDrop.ItemData.ItemType>> Types()
        {
            List<IList<ItemDrop.ItemData.ItemType>> types
                = new List<IList<ItemDrop.ItemData.ItemType>>(Stand.m_slots.Count);
            foreach (ArmorStand.ArmorStandSlot slot in Stand.m_slots)
            {
                types.Add(slot.m_supportedTypes);
            }

            return types;
        }

        /// <summary>
        /// Looks only at direct children of the prefab root for one named attach or attach_skin;
        /// deeper descendants are not searched.
        /// </summary>
        internal static bool HasAttachPoint(GameObject prefab)
        {
            Transform root = prefab.transform;
            for (int child = 0; child < root.childCount; child++)
            {
                string name = root.GetChild(child).gameObject.name;
                if (name == "attach" || name == "attach_skin")
                {
                    return true;
                }
            }

            return false;
        }

        public string GetString(string key)
        {
            return Valid ? Record.GetString(key, "") : string.Empty;
        }

        public long GetLong(string key)
        {
            return Valid ? Record.GetLong(key, 0L) : 0L;
        }

        public void SetString(string key, string value)
        {
            Record.Set(key, value ?? string.Empty);
        }

        public void SetLong(string key, long value)
        {
            Record.Set(key, value);
        }

        public void Send()
        {
            if (Valid && ZDOMan.instance is not null)
            {
                ZDOMan.instance.ForceSendZDO(Record.m_uid);
            }
        }

        /// <summary>
        /// Ward access is checked first with a zero radius. When onlyBuiltByMe is set, the stand's
        /// Piece must also return true from IsCreator, and a stand without a Piece is refused.
        /// </summary>
        public bool MayUse(bool onlyBuiltByMe, bool flash)
        {
            if (!Valid || !PrivateArea.CheckAccess(Position, 0f, flash))
            {
                return false;
            }

            if (!onlyBuiltByMe)
            {
                return true;
            }

            Piece piece = Stand.GetComponent<Piece>();
            return piece != null && piece.IsCreator();
        }

        /// <summary>
        /// Read from the ZDO's pose key, or 0 when not valid; SetPose changes the pose only through
        /// an RPC sent to everybody.
        /// </summary>
        public int Pose => Valid ? Record.GetInt(ZDOVars.s_pose) : 0;

        public int PoseCount => Stand.m_poseCount;

        public void SetPose(int pose)
        {
            if (Valid)
            {
                view.InvokeRPC(ZNetView.Everybody, "RPC_SetPose", pose);
            }
        }
    }
}
