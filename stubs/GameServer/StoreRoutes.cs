// Plain stand-in for the game server: the store (cosmetics and kits, paid with the player's coins)
// and the restroom, where owned cosmetics are worn and a Makeup Kit changes colours.
using System.Linq;
using Game.Contracts;
using Game.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    public static class StoreRoutes
    {
        private static readonly StoreItemDto[] Items =
        {
            C("model", "athletic_build", "Athletic Build", "1.15,1.12,0.95,1.0", "common", 150),
            C("model", "power_build", "Power Build", "1.2,1.3,1.15,1.2", "uncommon", 250),
            C("hair", "hair_buzz_black", "Buzz Black", "2,#121218", "common", 100),
            C("hair", "hair_curls_blond", "Curls Blond", "7,#E8C872", "uncommon", 200),
            C("face", "face_focused", "Focused Look", "2,1,1", "common", 100),
            C("face", "face_grin", "Big Grin", "3,2,0", "uncommon", 180),
            C("shirt", "shirt_stripes", "Classic Stripes", "#C2392B,#F2EFE6,#0B1026,horizontal", "common", 120),
            C("shirt", "shirt_royal", "Royal Hoops", "#1E3FD9,#F7FAFF,#14213D,vertical", "rare", 400),
            C("pants", "pants_navy", "Navy Shorts", "#0B1026,#0B1026,solid", "common", 80),
            C("pants", "pants_white", "White Shorts", "#F7FAFF,#1E3FD9,vertical", "uncommon", 150),
            C("hat", "hat_cap", "Sweep Cap", "sweep,#C2392B,#F2EFE6", "uncommon", 150),
            C("hat", "hat_beanie", "Beanie", "beanie,#14213D,#F4C20D", "common", 100),
            C("socks", "socks_hoops", "Hooped Socks", "#F7FAFF,#D7263D,hoops", "common", 60),
            C("socks", "socks_black", "Black Socks", "#121218,#121218,solid", "common", 50),
            C("shoes", "shoes_gold", "Gold Boots", "#F4C20D,#121218", "rare", 350),
            C("shoes", "shoes_black", "Black Boots", "#121218,#F7FAFF", "common", 100),
            C("gloves", "gloves_winter", "Winter Gloves", "#121218,#D7263D", "common", 80),
            C("accessory", "chain_gold", "Gold Chain", "chain,#F4C20D", "rare", 300),
            C("accessory", "wristband_white", "White Wristband", "wristband,#F7FAFF", "common", 60),
            C("frame", "frame_gold", "Gold Corners", "#FBBF24,corners", "uncommon", 200),
            C("frame", "frame_glow", "Glow Frame", "#2EC4F1,glow", "rare", 350),
            C("background", "bg_pitch", "Home Pitch", "#16553A,#0B3520,pitch", "common", 150),
            C("background", "bg_rays", "Night Rays", "#14213D,#121218,rays", "uncommon", 250),
            K("position_kit", "Position Kit", "Change your position once, in the Locker.", "uncommon", 300, 0),
            K("visa_kit", "Visa Kit", "Change the nation you represent once, in the Locker.", "uncommon", 400, 0),
            K("makeup_kit", "Makeup Kit", "Change your skin, eye and hair colour once, in the Restroom.", "common", 150, 0),
            K("player_kit", "Player Kit", "Opens another player slot on your account.", "rare", 500, State.SlotCount - 1),
            K("team_kit", "Team Registration License", "Lets this player found and register a team.", "rare", 600, 1),
        };

        public static void Map(WebApplication app)
        {
            var g = Auth.Game(app);

            g.MapGet("/store", (Caller me) => ProgressionRoutes.Locked(me, () => Results.Ok(Store(me))));

            g.MapPost("/store/buy", (Caller me, StoreActionRequest req) =>
                ProgressionRoutes.Locked(me, () => Buy(me, req.id) ?? Results.Ok(Store(me))));

            g.MapPost("/locker/buy", (Caller me, LockerActionRequest req) =>
                ProgressionRoutes.Locked(me, () => Buy(me, req.id) ?? Results.Ok(ProgressionRoutes.Progression(me.Player))));

            // An empty id takes the slot's item off.
            g.MapPost("/restroom/equip", (Caller me, StoreActionRequest req) => ProgressionRoutes.Locked(me, () =>
            {
                var t = me.Player.Training;
                if (req.slot == "kit" || !Items.Any(i => i.slot == req.slot)) return Auth.Error(400, "invalid_slot", "There is no such slot.");
                string value = "";
                if (string.IsNullOrEmpty(req.id)) t.Worn.Remove(req.slot);
                else
                {
                    var item = Items.FirstOrDefault(i => i.id == req.id && i.slot == req.slot);
                    if (item == null || !t.Items.Contains(item.id)) return Auth.Error(400, "not_owned", "Buy this item in the store first.");
                    t.Worn[req.slot] = item.id;
                    value = item.value;
                }
                var c = me.Player.Character;
                // One key per slot in the look string: the slot's old value goes, the new one is added.
                var parts = (c.look ?? "").Split(';').Where(x => x.Length > 0 && !x.StartsWith(req.slot + "=")).ToList();
                if (value.Length > 0) parts.Add(req.slot + "=" + value);
                c.look = string.Join(";", parts);
                return Results.Ok(Store(me));
            }));

            g.MapPost("/restroom/makeup", (Caller me, MakeupRequest req) => ProgressionRoutes.Locked(me, () =>
            {
                var t = me.Player.Training;
                var c = me.Player.Character;
                if (t.MakeupKits <= 0) return Auth.Error(400, "no_kit", "You need a Makeup Kit. Buy one in the store.");
                if (!CharacterRules.IsValidAppearance(req.skinTone, req.eyeColor, c.hairStyle, req.hairColor))
                    return Auth.Error(400, "invalid_look", "Choose colours from the palette.");
                t.MakeupKits--;
                c.skinTone = req.skinTone;
                c.eyeColor = req.eyeColor;
                c.hairColor = req.hairColor;
                return Results.Ok(Store(me));
            }));
        }

        /// <summary>Buys an item with the player's coins: null when bought, else the refusal.</summary>
        private static IResult Buy(Caller me, string id)
        {
            var p = me.Player;
            var t = p.Training;
            var item = Items.FirstOrDefault(i => i.id == id);
            if (item == null) return Auth.Error(404, "item_not_found", "There is no such item.");
            if (item.slot != "kit" && t.Items.Contains(id)) return Auth.Error(409, "already_owned", "You already own " + item.name + ".");
            if (item.max > 0 && Count(me, id) >= item.max)
                return Auth.Error(409, "max_owned", id == "team_kit" ? "You already hold a team registration license." : "You own as many as you can.");
            if (p.Coins < item.price) return Auth.Error(400, "not_enough_coins", "Not enough coins: " + item.name + " costs " + item.price + ".");
            p.Coins -= item.price;
            switch (id)
            {
                case "position_kit": t.PositionKits++; break;
                case "visa_kit": t.VisaKits++; break;
                case "makeup_kit": t.MakeupKits++; break;
                case "player_kit": me.Account.KitsBought++; break;
                case "team_kit": p.HasTeamLicense = true; break;
                default: t.Items.Add(id); break;
            }
            return null;
        }

        private static int Count(Caller me, string id)
        {
            var t = me.Player.Training;
            switch (id)
            {
                case "position_kit": return t.PositionKits;
                case "visa_kit": return t.VisaKits;
                case "makeup_kit": return t.MakeupKits;
                case "player_kit": return me.Account.KitsBought;
                case "team_kit": return me.Player.HasTeamLicense ? 1 : 0;
                default: return t.Items.Contains(id) ? 1 : 0;
            }
        }

        private static StoreStateDto Store(Caller me)
        {
            var c = me.Player.Character;
            var t = me.Player.Training;
            return new StoreStateDto
            {
                coins = me.Player.Coins, female = c.gender == CharacterRules.Female, skinTone = c.skinTone, eyeColor = c.eyeColor,
                hairStyle = c.hairStyle, hairColor = c.hairColor, look = c.look,
                items = Items.Select(i =>
                {
                    int count = Count(me, i.id);
                    return new StoreItemDto
                    {
                        id = i.id, name = i.name, desc = i.desc, section = i.section, slot = i.slot, value = i.value, rarity = i.rarity,
                        price = i.price, max = i.max, count = count, owned = count > 0,
                        equipped = t.Worn.TryGetValue(i.slot, out var worn) && worn == i.id,
                    };
                }).ToArray(),
            };
        }

        // A cosmetic: its section follows its slot; its value is what the look string carries for the slot.
        private static StoreItemDto C(string slot, string id, string name, string value, string rarity, int price)
        {
            string section = slot == "model" || slot == "hair" || slot == "face" ? "avatar" : slot == "frame" || slot == "background" ? "profile" : "outfit";
            return new StoreItemDto { id = id, name = name, desc = "", section = section, slot = slot, value = value, rarity = rarity, price = price };
        }

        // A kit (max 0 = no cap).
        private static StoreItemDto K(string id, string name, string desc, string rarity, int price, int max)
        {
            return new StoreItemDto { id = id, name = name, desc = desc, section = "items", slot = "kit", value = "", rarity = rarity, price = price, max = max };
        }
    }
}
