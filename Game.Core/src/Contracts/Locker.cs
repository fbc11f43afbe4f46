/*
 * Serializable records for the store and locker. The store state holds the coin balance, the
 * current appearance and the item list. Small request bodies carry the store, makeup and locker
 * actions.
 */
using System;

namespace Game.Contracts
{
    // Store, restroom and locker actions.
    [Serializable]
    public class StoreStateDto
    {
        public int coins;
        public int eyeColor;
        public bool female;
        public int hairColor;
        public int hairStyle;
        public StoreItemDto[] items;
        public string look;
        public int skinTone;
    }

    [Serializable]
    public class StoreItemDto
    {
        public int count;
        public string desc;
        public bool equipped;
        public string id;
        public int max;
        public string name;
        public bool owned;
        public int price;
        public string rarity;
        public string section;
        public string slot;
        public string value;
    }

    /// <summary>
    /// A store action names an item id and a slot, whereas LockerActionRequest carries only an id.
    /// </summary>
    [Serializable]
    public class StoreActionRequest
    {
        public string id;
        public string slot;
    }

    /// <summary>
    /// These are the same three int appearance fields found on StoreStateDto and CharacterDto,
    /// without hairStyle or look.
    /// </summary>
    [Serializable]
    public class MakeupRequest
    {
        public int eyeColor;
        public int hairColor;
        public int skinTone;
    }

    [Serializable]
    public class LockerActionRequest
    {
        public string id;
    }
}
