/*
 * Declares the mod's settings as static BepInEx config entries and binds all of them in one call,
 * so the rest of the mod reads tuning values, prices, spawn weights and debug switches through
 * each entry's Value. Bind has to run before any field is read, because the fields are null until
 * it assigns them. It first resets and removes a retired debug key. It then sends the
 * Debug-section switches either to the main config file or to a cache-path file this code never
 * saves, depending on OwnerOnly.IsOwner(). The store price gets a one-time migration guarded by a
 * stored version number, and every other entry is a plain bind whose default applies when its key
 * is absent from the file.
 */
using BepInEx.Configuration;
using System.IO;

namespace LethalGoHome
{
    /// <summary>
    /// Holds no state besides the entries themselves; each ConfigEntry carries its own value,
    /// default and description, and reads of Value see changes made through the entry or by
    /// reloading its file.
    /// </summary>
    internal static class CartConfig
    {
        /// <summary>
        /// Every field below is null until Bind runs, and Bind assigns each of them once, so any
        /// code that reads a setting must run after Bind or it throws NullReferenceException.
        /// </summary>
        public static ConfigEntry<int> Price;
        public static ConfigEntry<float> Weight;
        public static ConfigEntry<int> MaxItems;
        public static ConfigEntry<string> PushPose;
        public static ConfigEntry<float> SeatHeight;
        public static ConfigEntry<bool> RabbidPoses;
        public static ConfigEntry<bool> FirstPersonGrip;
        public static ConfigEntry<float> TurnSpeed;
        public static ConfigEntry<float> BoostSpeed;
        public static ConfigEntry<float> BoostStaminaCost;
        public static ConfigEntry<float> BoostEndSpeed;
        public static ConfigEntry<float> ChargeTime;
        public static ConfigEntry<float> BoostTime;
        public static ConfigEntry<float> DriftLevel1Time;
        public static ConfigEntry<float> DriftLevel2Time;
        public static ConfigEntry<float> DriftBoostTime;
        public static ConfigEntry<float> DriftBoostSpeedMultiplier;
        public static ConfigEntry<float> DriftJumpWindow;
        public static ConfigEntry<bool> AllowReverse;
        public static ConfigEntry<float> MaxTurnDegrees;
        public static ConfigEntry<bool> LimitViewTurn;
        public static ConfigEntry<int> SteeringUpgradePrice;
        public static ConfigEntry<int> DriftUpgradePrice;
        public static ConfigEntry<bool> JumpOnlyAfterDrift;
        public static ConfigEntry<bool> AutoScoop;
        public static ConfigEntry<bool> CollectBoost;
        public static ConfigEntry<bool> ScoopEquipment;
        public static ConfigEntry<bool> SpillOnCrash;
        public static ConfigEntry<bool> SpillOnDamage;
        public static ConfigEntry<float> CrashSpeed;
        public static ConfigEntry<int> ReactorRarity;
        public static ConfigEntry<int> ReactorMinValue;
        public static ConfigEntry<int> ReactorMaxValue;
        public static ConfigEntry<float> ReactorSpeed;
        public static ConfigEntry<float> ReactorThrustTime;
        public static ConfigEntry<float> ReactorCooldown;
        public static ConfigEntry<bool> ReactorKillsPlayers;
        public static ConfigEntry<bool> ReactorVaporizes;
        public static ConfigEntry<int> LightbulbUpgradePrice;
        public static ConfigEntry<int> LightbulbUpgradeRarity;
        public static ConfigEntry<int> LightbulbRarity;
        public static ConfigEntry<int> BrassRarity;
        public static ConfigEntry<int> JuicePouchRarity;
        public static ConfigEntry<int> RadioRarity;
        public static ConfigEntry<int> MagnetPrice;
        public static ConfigEntry<float> MagnetRange;
        public static ConfigEntry<float> BulbHitGrace;
        public static ConfigEntry<float> CartHeight;
        public static ConfigEntry<bool> LadderJumpPads;
        public static ConfigEntry<float> LadderPadExtraHeight;
        public static ConfigEntry<float> TurbineScale;
        public static ConfigEntry<int> GasTankRarity;
        public static ConfigEntry<float> GasBurnTime;
        public static ConfigEntry<float> TurbineCruiseBonus;
        public static ConfigEntry<float> TurbineStepHeight;
        public static ConfigEntry<float> BulbLightLumens;
        public static ConfigEntry<float> EnemyDropChance;
        public static ConfigEntry<float> EnemyDropMinPower;
        public static ConfigEntry<bool> CollectorEnabled;
        public static ConfigEntry<float> CollectorSpawnChance;
        public static ConfigEntry<float> CollectorVolume;
        public static ConfigEntry<float> CollectorIndoorChance;
        public static ConfigEntry<bool> CollectorPreview;
        public static ConfigEntry<bool> RabbidAvatarProbe;
        public static ConfigEntry<bool> BulbNoFallDamage;
        public static ConfigEntry<bool> OriginalJetAnimation;
        public static ConfigEntry<bool> SketchOutlines;
        public static ConfigEntry<bool> OutlineAllItems;
        public static ConfigEntry<float> OutlineWidth;
        public static ConfigEntry<bool> OutlineWobble;
        public static ConfigEntry<float> OutlineMaxDistance;
        public static ConfigEntry<bool> RadioDebugSpawn;
        public static ConfigEntry<bool> CollectorDebugSpawn;
        public static ConfigEntry<bool> ForceWindowed;
        public static ConfigEntry<bool> SelfTest;
        public static ConfigEntry<bool> SelfTestQuit;
        public static ConfigEntry<bool> ItemBench;
        public static ConfigEntry<bool> SkimWater;
        public static ConfigEntry<bool> MultiplayerDebug;
        public static ConfigEntry<bool> PerfProbe;
        public static ConfigEntry<int> RamForce;
        public static ConfigEntry<float> Tier1BoostSpeed;
        public static ConfigEntry<float> Tier2BoostSpeed;
        public static ConfigEntry<float> RamEnemyDamage;
        public static ConfigEntry<bool> RamPlayers;

        /// <summary>
        /// Registers each entry in a fixed order. For each section and key, BepInEx's Bind takes
        /// the value already loaded from the file, or the given default when the key is absent.
        /// Entries bound with a plain string description get no acceptable-value check, so whatever
        /// the file holds for them reaches readers as written.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // Old testing option: if someone enabled it once, make sure an ordinary
            // lobby on the next launch no longer spawns a radio in the ship.
            var oldRadioDebug = cfg.Bind("Debug", "SpawnInShip", false,
                "Obsolete debug option; removed.");
            // Binding the retired key first loads whatever value the file stored for it, so a
            // stored true can be flipped back to false here.
            if (oldRadioDebug.Value) oldRadioDebug.Value = false;
            // Remove drops the definition from cfg, so the key is no longer among the entries this
            // file tracks and writes back, and nothing later can read it through cfg.
            cfg.Remove(oldRadioDebug.Definition);

            // Debug switches go into the main file only when OwnerOnly.IsOwner() returns true.
            // Otherwise they are bound on a separate ConfigFile in BepInEx's cache folder, created
            // with saveOnInit false and SaveOnConfigSet false, so binding or setting them writes
            // nothing to disk and they never show up in the user's main config. A file already at
            // that path would still be read when the ConfigFile is constructed.
            var debugCfg = OwnerOnly.IsOwner() ? cfg : new ConfigFile(
                Path.Combine(BepInEx.Paths.CachePath, "LethalGoHome.nodebug"), false)
            { SaveOnConfigSet = false };
            // This key differs from the retired SpawnInShip removed above, so an old true stored
            // under that key does not carry over into this switch.
            RadioDebugSpawn = debugCfg.Bind("Debug", "RadioSpawnInShip", false,
                "Testing aid: spawn a radio in the ship when hosting a lobby.");
            CollectorDebugSpawn = debugCfg.Bind("Debug", "CollectorSpawnInShip", false,
                "Spawn a networked Collector in the ship for testing. Host only.");
            CollectorEnabled = cfg.Bind("Collector", "Enabled", true,
                "Allow Collector Rabbids to spawn on eligible moons.");
            // Ranged entries pass a ConfigDescription with AcceptableValueRange. BepInEx clamps an
            // out-of-range value when it is loaded or set, so 1.5 in the file loads as 1 and -0.2
            // loads as 0.
            CollectorIndoorChance = cfg.Bind("Collector", "IndoorChance", 0.8f,
                new ConfigDescription("Chance a Collector prefers an indoor spawn; it tries the other area if no valid position is available.", new AcceptableValueRange<float>(0f, 1f)));
            CollectorSpawnChance = cfg.Bind("Collector", "SpawnChance", 0.25f,
                new ConfigDescription("Chance for each eligible Collector spawn slot.", new AcceptableValueRange<float>(0f, 1f)));
            CollectorVolume = cfg.Bind("Collector", "Volume", 0.3f,
                new ConfigDescription("How loud the Collector's music is (1 = the old full volume). Only affects your game.", new AcceptableValueRange<float>(0f, 1f)));
            CollectorPreview = debugCfg.Bind("Debug", "CollectorPreview", false,
                "Show the local-only Collector rig and audio test in the ship. This is not the gameplay NPC.");
            RabbidAvatarProbe = debugCfg.Bind("Debug", "RabbidAvatarProbe", false,
                "Test the recovered Rabbid skeleton as a Unity humanoid and report the result in the BepInEx log. Does not replace player models.");
            // Bound before the migration below because that check reads Price.Value. It has no
            // range, so any int in the file, negative included, is passed through unchanged.
            Price = cfg.Bind("Store", "Price", 100,
                "Credits the shopping cart costs in the terminal store.");
            // The stored version number makes the price fix run at most once per config file; an
            // absent key loads as the default 0, which means not yet migrated.
            var priceMigration = cfg.Bind("Store", "PriceMigrationVersion", 0,
                "Internal: tracks the one-time migration from the old default cart price.");
            if (priceMigration.Value < 1)
            {
                // Only the exact old default of 60 is replaced, so a player's own price such as 75
                // is left alone. Example: a file with Price = 60 and no version key loads version
                // 0, and Price becomes 100.
                if (Price.Value == 60) Price.Value = 100;
                // Recording version 1 skips the check on every later launch, so a player who
                // deliberately sets 60 again keeps it.
                priceMigration.Value = 1;
            }
            Weight = cfg.Bind("Cart", "Weight", 1.15f,
                "Carry weight of the cart while pushing it (1 = weightless, 1.2 = about 21 lb).");
            // Clamped to 1..15 by its range: a file value of 20 loads as 15, and 0 loads as 1.
            MaxItems = cfg.Bind("Cart", "MaxItems", 15,
                new ConfigDescription("How many items fit in the cart before it is full (15 at most).", new AcceptableValueRange<int>(1, 15)));
            // AcceptableValueList limits the pose to these three names, compared as exact strings.
            // A value not in the list is replaced by the list's first entry, HoldForward.
            PushPose = cfg.Bind("Cart", "PushPose", "HoldForward",
                new ConfigDescription("Lethal Company player animation used while pushing (HoldForward = arms out in front, HoldLung = hugging it like the apparatus).",
                    new AcceptableValueList<string>("HoldForward", "HoldLung", "HoldJetpack")));
            SeatHeight = cfg.Bind("Cart", "SeatHeight", -0.3f,
                "Height of the rider's seat relative to the basket floor. The sitting animation is the Company Cruiser's, so lower this if riders float, raise it if they sink.");
            RabbidPoses = cfg.Bind("Cart", "RabbidPoses", true,
                "Rabbids Go Home-style body poses for the pusher (hunched, hands on the handle) and the rider (gripping the rim, arms up on a boost). Recreated on the Lethal player rig.");
            FirstPersonGrip = cfg.Bind("Cart", "FirstPersonGrip", false,
                "Also put your own first-person hands on the handle while pushing. Off by default: it can pull the arms out of view.");
            // The field TurnSpeed is stored under the key TurnRate. Saved values are found by
            // section and key, not by field name, so renaming a field is harmless, but changing a
            // key or section string leaves players' old values behind and brings back the default.
            TurnSpeed = cfg.Bind("Handling", "TurnRate", 5f,
                "How quickly the cart swings round to where you look (blend rate per second). Lower = heavier, slower turning. (Rabbids Go Home: 12.5.)");
            LimitViewTurn = cfg.Bind("Handling", "LimitViewTurn", true,
                "While pushing, your view turns no faster than the cart can, and won't turn into a wall the cart can't swing past. Riders turn freely.");
            // Both upgrade prices are clamped to 0..9999, so 0 is accepted and a value above 9999
            // loads as 9999.
            SteeringUpgradePrice = cfg.Bind("Upgrades", "SteeringPrice", 120,
                new ConfigDescription("Terminal price of the CART STEERING ship upgrade (cart and view turn twice as fast).",
                    new AcceptableValueRange<int>(0, 9999)));
            DriftUpgradePrice = cfg.Bind("Upgrades", "DriftPrice", 180,
                new ConfigDescription("Terminal price of the CART DRIFT ship upgrade (slippery drifts that build momentum).",
                    new AcceptableValueRange<int>(0, 9999)));
            // No range is attached, so the file's value, including 0 or a negative number, is
            // taken as written.
            MaxTurnDegrees = cfg.Bind("Handling", "MaxTurnDegrees", 150f,
                "Fastest the cart can swing round, in degrees per second (doubled while charging, so drifts still work). 0 = no limit.");
            BoostSpeed = cfg.Bind("Boost", "BoostSpeed", 10f,
                "Cart speed (m/s) at the start of a boost. Rabbids Go Home: 10.");
            BoostEndSpeed = cfg.Bind("Boost", "BoostEndSpeed", 8f,
                "Cart speed (m/s) the boost blends down to as it runs out. Rabbids Go Home's normal speed cap: 8.");
            BoostStaminaCost = cfg.Bind("Boost", "BoostStaminaCost", 0.3f,
                "Stamina a boost costs, 0 to 1. (Not in Rabbids Go Home; this is a Lethal Company addition.)");
            ChargeTime = cfg.Bind("Boost", "ChargeTime", 1.2f,
                "Seconds of holding left click, while moving, for a full charge. Rabbids Go Home: 1.2.");
            BoostTime = cfg.Bind("Boost", "BoostTime", 0.7f,
                "How long a boost lasts. Rabbids Go Home: 0.7 for a charged boost.");
            // Level1Time and Level2Time are bound separately with no range, so this method does
            // not enforce any order between them.
            DriftLevel1Time = cfg.Bind("Drift", "Level1Time", 0.55f,
                "Seconds of drifting (charging while turning hard) for orange sparks / a drift boost. Rabbids Go Home charge timings: 0.55 and 1.2.");
            DriftLevel2Time = cfg.Bind("Drift", "Level2Time", 1.2f,
                "Seconds of drifting for blue sparks / a super drift boost.");
            // The field DriftBoostTime maps to the key SuperBoostTime, and the next entry's field
            // maps to SuperBoostSpeedMultiplier; changing those key strings would orphan saved
            // values.
            DriftBoostTime = cfg.Bind("Drift", "SuperBoostTime", 1.0f,
                "How long a level 2 (blue spark) drift boost lasts.");
            DriftBoostSpeedMultiplier = cfg.Bind("Drift", "SuperBoostSpeedMultiplier", 1.2f,
                "Speed multiplier for a level 2 drift boost.");
            DriftJumpWindow = cfg.Bind("Drift", "JumpWindow", 1.5f,
                "Seconds after a drift boost during which the pusher can jump (with the cart).");
            // The field AllowReverse is stored under the key Reverse.
            AllowReverse = cfg.Bind("Handling", "Reverse", true,
                "While pushing, S / back pulls the cart backwards, much slower than pushing (about a quarter of walking speed). Off: S / back does nothing.");
            JumpOnlyAfterDrift = cfg.Bind("Handling", "JumpOnlyAfterDrift", true,
                "While pushing you can't jump, except just after a drift boost.");
            CollectBoost = cfg.Bind("Loot", "CollectBoost", true,
                "Every item that lands in the cart gives a short speed burst, like Rabbids Go Home (PJ_BUGROB_Collecte: 0.7 s).");
            AutoScoop = cfg.Bind("Loot", "AutoScoop", true,
                "Pushing the cart into loose items scoops them into the basket.");
            ScoopEquipment = cfg.Bind("Loot", "ScoopEquipment", false,
                "Auto-scoop also grabs tools like shovels and flashlights, not just scrap.");
            SpillOnCrash = cfg.Bind("Loot", "SpillOnCrash", false,
                "Slamming the cart into a wall at speed knocks items out. Off by default: in Rabbids Go Home wall hits never lose items (ds_i_WallCol_FrontItemLost/SideItemLost = 0); only getting hit does.");
            SpillOnDamage = cfg.Bind("Loot", "SpillOnDamage", true,
                "Getting hurt while pushing knocks items out.");
            CrashSpeed = cfg.Bind("Loot", "CrashSpeed", 6.5f,
                "Speed (m/s) the cart needs to be going for a wall hit to count as a crash.");
            // Spawn weights are handled case by case. ReactorRarity, BrassRarity, JuicePouchRarity
            // and LightbulbRarity accept any int, while RadioRarity, LightbulbUpgradeRarity and
            // GasTankRarity are clamped to 0..100.
            ReactorRarity = cfg.Bind("Jet reactor", "Rarity", 5,
                "How often the jet reactor spawns as scrap on moons (spawn weight; vanilla common scrap is roughly 30-100). 0 = never.");
            // MinValue and MaxValue are two independent unranged ints; nothing here relates one to
            // the other.
            ReactorMinValue = cfg.Bind("Jet reactor", "MinValue", 375,
                "Minimum scrap value before the game's 0.4 multiplier (375 = about $150).");
            ReactorMaxValue = cfg.Bind("Jet reactor", "MaxValue", 650,
                "Maximum scrap value before the game's 0.4 multiplier (650 = about $260).");
            ReactorSpeed = cfg.Bind("Jet reactor", "Speed", 10f,
                "Speed (m/s) the reactor drives the cart at. Rabbids Go Home's boost cap: 10.");
            ReactorThrustTime = cfg.Bind("Jet reactor", "ThrustTime", 4f,
                "Seconds of continuous thrust before it overheats. (Not in Rabbids Go Home.)");
            ReactorCooldown = cfg.Bind("Jet reactor", "Cooldown", 5f,
                "Seconds to cool from fully hot back to zero.");
            ReactorKillsPlayers = cfg.Bind("Jet reactor", "KillsPlayers", true,
                "The reactor's kill zone also kills crewmates who get in front of the cart (not the pusher or riders).");
            // The field ReactorVaporizes is stored under the key VaporizeUnkillable.
            ReactorVaporizes = cfg.Bind("Jet reactor", "VaporizeUnkillable", true,
                "Enemies that normally cannot die are removed outright when the reactor hits them.");
            RadioRarity = cfg.Bind("Scrap", "RadioRarity", 3,
                new ConfigDescription("Rare spawn weight for the Old radio; 0 disables it.",
                    new AcceptableValueRange<int>(0, 100)));
            // The Cart magnet section reuses the key Price. Entries are identified by section and
            // key together, so this does not collide with Store/Price.
            MagnetPrice = cfg.Bind("Cart magnet", "Price", 150,
                new ConfigDescription("Terminal price of the permanent ship cart magnet.",
                    new AcceptableValueRange<int>(0, 9999)));
            // Clamped to 1..20 metres, so 0.5 in the file loads as 1 and 30 loads as 20.
            MagnetRange = cfg.Bind("Cart magnet", "Range", 6f,
                new ConfigDescription("Maximum distance in metres from the ship door to attach a cart.",
                    new AcceptableValueRange<float>(1f, 20f)));
            BrassRarity = cfg.Bind("Scrap", "BrassRarity", 8,
                "Spawn weight for each extracted fanfare horn; 0 disables them.");
            JuicePouchRarity = cfg.Bind("Scrap", "JuicePouchRarity", 12,
                "Spawn weight for the original juice pouch; 0 disables it.");
            LightbulbUpgradePrice = cfg.Bind("Scrap", "LightbulbUpgradePrice", 150,
                new ConfigDescription("Terminal price for one player to install the lightbulb health upgrade.",
                    new AcceptableValueRange<int>(0, 9999)));
            LightbulbUpgradeRarity = cfg.Bind("Scrap", "LightbulbUpgradeRarity", 3,
                new ConfigDescription("Spawn weight of the rare lightbulb health upgrade item; 0 disables the item.",
                    new AcceptableValueRange<int>(0, 100)));
            // Ranged 1..1.8, so the cart can be stretched upward but never set below the base
            // proportions of 1.
            CartHeight = cfg.Bind("Cart", "CartHeight", 1.35f,
                new ConfigDescription("Stretches the cart upward so its handle sits at a comfortable arm height for the (tall) Lethal Company player. 1 = the original Rabbids Go Home proportions. Restart the game after changing it.", new AcceptableValueRange<float>(1f, 1.8f)));
            LadderJumpPads = cfg.Bind("Cart", "LadderJumpPads", true,
                "While you push a cart, every ladder (and deployed extension ladder) gets a jump pad at its foot: drive onto it to be thrown up the ladder with the cart.");
            LadderPadExtraHeight = cfg.Bind("Cart", "LadderPadExtraHeight", 0.75f,
                new ConfigDescription("How far above the top of the ladder a jump pad throws you before you land, in metres.", new AcceptableValueRange<float>(0.2f, 3f)));
            // These bind under the section JetReactor, which is separate from the Jet reactor
            // section above because section names are matched exactly as written.
            TurbineScale = cfg.Bind("JetReactor", "TurbineScale", 1.4f,
                new ConfigDescription("Size of the jet turbine. The cart and the player pushing it ride on top of it. Restart the game after changing it.", new AcceptableValueRange<float>(1f, 2f)));
            GasTankRarity = cfg.Bind("JetReactor", "GasTankRarity", 10,
                new ConfigDescription("Spawn weight of gas tank scrap; 0 disables it. Pour gas tanks into a cart's turbine (up to 3) to get jet boosts.", new AcceptableValueRange<int>(0, 100)));
            GasBurnTime = cfg.Bind("JetReactor", "GasBurnTime", 3f,
                new ConfigDescription("How long one tank of gas fires the jet, in seconds.", new AcceptableValueRange<float>(0.5f, 10f)));
            // The field TurbineStepHeight is stored under the key StepHeight and clamped to
            // 0.2..1.0 metres.
            TurbineStepHeight = cfg.Bind("JetReactor", "StepHeight", 0.6f,
                new ConfigDescription("Maximum small ledge height the turbine pusher can step over, in metres.", new AcceptableValueRange<float>(0.2f, 1.0f)));
            TurbineCruiseBonus = cfg.Bind("JetReactor", "TurbineCruiseBonus", 2f,
                new ConfigDescription("Extra pushing speed (m/s) with a turbine fitted, even without gas.", new AcceptableValueRange<float>(0f, 6f)));
            BulbLightLumens = cfg.Bind("Scrap", "BulbLightLumens", 50f,
                new ConfigDescription("How bright the light from a lightbulb is (lumens); 0 turns it off.", new AcceptableValueRange<float>(0f, 2000f)));
            // A 0..1 probability: a file value of 2 loads as 1, and 0 loads as 0.
            EnemyDropChance = cfg.Bind("Scrap", "EnemyDropChance", 0.35f,
                new ConfigDescription("Chance that killing a powerful enemy drops a lightbulb, or a gas tank if a jet turbine is around.", new AcceptableValueRange<float>(0f, 1f)));
            EnemyDropMinPower = cfg.Bind("Scrap", "EnemyDropMinPower", 2f,
                new ConfigDescription("How powerful an enemy must be to drop something (the game's power level: Hoarding bug 1, Thumper/Bracken/Spider 2-3).", new AcceptableValueRange<float>(0f, 5f)));
            // Clamped to 0..5 seconds, so a negative grace period in the file loads as 0.
            BulbHitGrace = cfg.Bind("Scrap", "BulbHitGrace", 1f,
                new ConfigDescription("With the lightbulb health upgrade, each hit costs one bulb. For this many seconds after losing a bulb, further hits are ignored (so fast repeated damage like bees doesn't drain every bulb at once).", new AcceptableValueRange<float>(0f, 5f)));
            BulbNoFallDamage = cfg.Bind("Scrap", "BulbNoFallDamage", true,
                "With the lightbulb health upgrade, fall damage does nothing.");
            LightbulbRarity = cfg.Bind("Scrap", "LightbulbRarity", 15,
                "Spawn weight for the original Rabbids lightbulb scrap; 0 disables spawning.");
            OriginalJetAnimation = cfg.Bind("Visuals", "OriginalJetAnimation", true,
                "Use experimental recovered Rabbids Go Home reactor root motion while driving; turn off if the animation looks wrong.");
            SketchOutlines = cfg.Bind("Visuals", "SketchOutlines", true,
                "Draw white hand-drawn loops around loose one-handed items, excluding held items and items in carts. Only affects your screen.");
            OutlineAllItems = cfg.Bind("Visuals", "OutlineAllItems", true,
                "Legacy setting; outlines now apply only to one-handed items.");
            // Clamped to 0.002..0.05 metres; a file value of 0.1 loads as 0.05.
            OutlineWidth = cfg.Bind("Visuals", "OutlineWidth", 0.012f,
                new ConfigDescription("Thickness in metres for the fallback line outline when the extracted ring texture is unavailable.", new AcceptableValueRange<float>(0.002f, 0.05f)));
            // Clamped to 5..200 metres, so a cutoff below 5 loads as 5.
            OutlineMaxDistance = cfg.Bind("Visuals", "OutlineMaxDistance", 45f,
                new ConfigDescription("Items further away than this (metres) get no circle.", new AcceptableValueRange<float>(5f, 200f)));
            OutlineWobble = cfg.Bind("Visuals", "OutlineWobble", true,
                "Make the lines \"boil\" slightly, like hand-drawn animation.");
            // Like the other debug entries, SelfTest and SelfTestQuit live only in the unsaved
            // cache file for non-owners. Unless that file already holds values, SelfTest stays
            // false and SelfTestQuit stays true there.
            SelfTest = debugCfg.Bind("Debug", "SelfTest", false,
                "Automated test: boots into a LAN lobby on a separate save file (LGH_SelfTest), runs through every cart feature, logs [SELFTEST] PASS/FAIL lines and saves screenshots to the selftest folder next to the mod.");
            SelfTestQuit = debugCfg.Bind("Debug", "SelfTestQuit", true,
                "Quit the game when the self-test finishes.");
            PerfProbe = debugCfg.Bind("Debug", "PerfProbe", false,
                "Log how much time the mod's code takes per frame (and the frame rate) every 15 seconds, to track down slowdowns.");
            SkimWater = cfg.Bind("Cart", "SkimWater", true,
                "The cart skims over water while you drift, boost or jet.");
            // Bound on debugCfg, so for non-owners it starts false unless the cache file already
            // sets it.
            MultiplayerDebug = debugCfg.Bind("Debug", "MultiplayerDebug", false,
                "Testing panel for multiplayer (F8). The host performs spawns and unlocks and must have this on too. Actions change the current save: use a spare one.");
            ItemBench = debugCfg.Bind("Debug", "ItemBench", false,
                "With SelfTest on: instead of the full test, record the item circles at three distances (30 s each) and a cart collection run, as image frames in the selftest/bench folder.");
            ForceWindowed = debugCfg.Bind("Debug", "ForceWindowed", false,
                "Testing aid: run the game in a 1280x720 window. Does not change your saved display setting.");
            // Tier1 and Tier2 are clamped to 0..1 and bound independently of each other; their
            // defaults, 0.6 and 0.8, rise with the number of tanks.
            Tier1BoostSpeed = cfg.Bind("Boost", "Tier1BoostSpeed", 0.6f,
                new ConfigDescription("Letting go with one tank charged gives a smaller boost: this share of a full boost's speed (0 = no boost).",
                    new AcceptableValueRange<float>(0f, 1f)));
            Tier2BoostSpeed = cfg.Bind("Boost", "Tier2BoostSpeed", 0.8f,
                new ConfigDescription("The same with two tanks charged.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // The field RamForce is stored under the key FullBoostDamage. It is an unranged int,
            // so any value in the file, negative included, is kept.
            RamForce = cfg.Bind("Ramming", "FullBoostDamage", 10,
                "Health a full boost takes off a player the cart rams (only with RamPlayers on). Partial boosts deal a share (one tank 1/3, two tanks 2/3). 0 turns ramming off.");
            // The field RamEnemyDamage is stored under the key FullBoostEnemyDamage and clamped to
            // 0..10, so 12 in the file loads as 10.
            RamEnemyDamage = cfg.Bind("Ramming", "FullBoostEnemyDamage", 0.5f,
                new ConfigDescription("Enemy hit points a full boost takes off (a shovel hit is 1). Fractions add up per enemy: at 0.5, two full-boost rams cost one hit point. Partial boosts deal a share.",
                    new AcceptableValueRange<float>(0f, 10f)));
            // The last entry bound; a plain bool that defaults to false when its key is absent
            // from the file.
            RamPlayers = cfg.Bind("Ramming", "RamPlayers", false,
                "Whether a boosting cart also rams other players.");
        }
    }
}
