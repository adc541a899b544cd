// Scenario verbs for the lightbar and player LEDs: health, shield, barrier, level, the
// teleporter, item drops and pickups, death, revive, the end of the run, and the light settings.
using System;
using RoR2;
using UnityEngine;

namespace Example
{
    public static partial class Scenario
    {
        // health N | shield N [FULL] | barrier N | level N: the body's values (full health is 100).
        public static void Health(string[] a) => Host.Body.healthComponent.health = F(a[0]);
        public static void Shield(string[] a)
        {
            var h = Host.Body.healthComponent;
            h.shield = F(a[0]);
            h.fullShield = a.Length > 1 ? F(a[1]) : Math.Max(h.fullShield, h.shield);
        }
        public static void Barrier(string[] a) => Host.Body.healthComponent.barrier = F(a[0]);
        public static void Level(string[] a) => Host.Body.level = F(a[0]);

        // teleporter charging|charged|idle: the stage's teleporter.
        public static void Teleporter(string[] a)
        {
            var t = TeleporterInteraction.instance ??= new GameObject("Teleporter").AddComponent<TeleporterInteraction>();
            t.isCharging = a[0] == "charging";
            t.isIdle = a[0] == "idle";
        }

        // The game's item tier colours, as its pickups carry them.
        static Color TierColor(ItemTier t) => t switch
        {
            ItemTier.Tier1 => new Color(1f, 1f, 1f),
            ItemTier.Tier2 => new Color(0.47f, 1f, 0.09f),
            ItemTier.Tier3 => new Color(0.91f, 0.33f, 0.23f),
            ItemTier.Lunar => new Color(0.19f, 0.5f, 1f),
            ItemTier.Boss => new Color(1f, 0.92f, 0.02f),
            _ => new Color(0.93f, 0.5f, 0.8f),
        };

        // drop TIER: an item of that tier (Tier1 … VoidBoss, or a number) drops from a chest.
        public static void Drop(string[] a)
        {
            var tier = Enum.Parse<ItemTier>(a[0]);
            PickupCatalog.pickupDefs.Add(new PickupDef { itemTier = tier, baseColor = TierColor(tier) });
            var info = new GenericPickupController.CreatePickupInfo { pickup = new GenericPickupController.PickupInfo { pickupIndex = new PickupIndex(PickupCatalog.pickupDefs.Count - 1) } };
            PickupDropletController.CreatePickupDroplet(info, Host.Body ? Host.Body.transform.position : Vector3.zero, Vector3.up);
        }

        // pickup TIER: the body picks up an item of that tier.
        public static void Pickup(string[] a)
        {
            ItemCatalog.itemDefs.Add(new ItemDef { tier = Enum.Parse<ItemTier>(a[0]) });
            Host.Body.inventory.GiveItem((ItemIndex)(ItemCatalog.itemDefs.Count - 1));
        }

        // die: the body's health runs out and the game reports its death.
        public static void Die(string[] a)
        {
            Host.Body.healthComponent.health = 0f;
            GlobalEventManager.Death(new DamageReport { victimBody = Host.Body });
        }

        // revive: an extra life; the game spawns a new body of the same survivor.
        public static void Revive(string[] a) => Host.MakeBody(BodyCatalog.GetBodyName(Host.Body.bodyIndex));

        // win | lose: the run ends.
        public static void Win(string[] a) => GameOver(true);
        public static void Lose(string[] a) => GameOver(false);
        static void GameOver(bool win) => new GameObject("Run").AddComponent<Run>().GameOver(new RunReport { gameEnding = new GameEndingDef { isWin = win } });

        // lightbar Health|Survivor|Off, leds Health|Player1|Off: the plug-in's Lightbar settings.
        public static void Lightbar(string[] a) => Host.Option("Lightbar", "Mode", a[0]);
        public static void Leds(string[] a) => Host.Option("Lightbar", "PlayerLeds", a[0]);
    }
}
