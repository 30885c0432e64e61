/*
 * Registers the plugin with BepInEx, binds the player-facing settings in Awake, and exposes them
 * as static fields that the rest of the assist reads. Derived properties combine raw entries with
 * defaults: the lead strength is clamped to 0..2, and the spin, spear and disc lists join a
 * built-in list with the player's additions. Awake then attaches SosigMotion and MarkerEditor to
 * the plugin's GameObject, clears SosigRegistry on every scene load and applies the Harmony
 * patches. The ConfigEntry fields stay null until Awake runs, so each derived property guards
 * against null.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace ThrowAssist
{
    /// <summary>
    /// Assists thrown items: melee weapons, firearms, ammunition and props.
    /// </summary>
    [BepInPlugin(Guid, "Throw Assist", Version)]
    [BepInProcess("h3vr.exe")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the BepInPlugin identifier and the Harmony instance id in Awake, so
        /// changing it changes both at once.
        /// </summary>
        public const string Guid = "jdoe.h3vr.throwassist";
        /// <summary>
        /// Appears in the plugin attribute and in the message logged at the end of Awake.
        /// </summary>
        public const string Version = "1.4.1";

        /// <summary>
        /// Set to the plugin's logger at the start of Awake and null before then.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Like every ConfigEntry here, this is null until Awake binds it, so its Value can only be
        /// read after the plugin has loaded.
        /// </summary>
        public static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Per-category switches in section "2. What gets assisted"; Attachments defaults to false
        /// and the rest to true.
        /// </summary>
        public static ConfigEntry<bool> AssistHandguns;
        public static ConfigEntry<bool> AssistLongGuns;
        public static ConfigEntry<bool> AssistAmmunition;
        public static ConfigEntry<bool> AssistMeleeWeapons;
        public static ConfigEntry<bool> AssistAttachments;
        public static ConfigEntry<bool> AssistMisc;
        /// <summary>
        /// Both blacklists are kept as the raw comma-separated text the player typed; nothing here
        /// splits or trims them.
        /// </summary>
        public static ConfigEntry<string> BlacklistTypes;
        public static ConfigEntry<string> BlacklistNames;

        /// <summary>
        /// Read it through LeadStrengthValue, which returns 1 before binding and clamps the value
        /// when read.
        /// </summary>
        public static ConfigEntry<float> LeadStrength;

        /// <summary>
        /// Only "Spear" changes behaviour, through KnivesThrowAsSpear; any other value reads as
        /// spin.
        /// </summary>
        public static ConfigEntry<string> KnifeThrowStyle;
        /// <summary>
        /// Player additions that Join appends to the built-in lists through SpinWeapons,
        /// SpearWeapons and DiscWeapons.
        /// </summary>
        public static ConfigEntry<string> AddSpinWeapons;
        public static ConfigEntry<string> AddSpearWeapons;
        public static ConfigEntry<string> AddDiscWeapons;

        // Further tunables are published as Tuned<> below.

        public static ConfigEntry<bool> AimForFlesh;
        /// <summary>
        /// Debug switches in section "4. Debug", all off by default.
        /// </summary>
        public static ConfigEntry<bool> DebugLog;
        public static ConfigEntry<bool> DebugDrawHand;
        public static ConfigEntry<bool> DebugDrawTrajectory;
        public static ConfigEntry<bool> DebugDrawTargeting;

        // Built-in weapon names, matched against part of the item's name.
        const string VanillaSpin = "Tomahawk,Hatchet,Axe,Cleaver,Kukri,Sickle,Billhook,Pickaxe,"
                                 + "Bardiche,Mace,Warhammer,Hammer,Sledge,Mallet,Crowbar,PipeWrench,Wrench,"
                                 + "CircleSaw";
        const string VanillaSpear = "Katana,Rapier,Estoc,Claymore,Espadon,Falchion,Flameberg,Grossmesser,"
                                  + "Katzbalger,Zweihander,Gladius,Pilum,Cutlass,Machete,Kabartana,LaserSword,"
                                  + "LongSword,BastardSword,ArmingSword,Pitchfork,"
                                  + "Pencil,Screwdriver,Scraper";
        /// <summary>
        /// A single entry; if the player types Chakram into AddDiscWeapons, DiscWeapons yields
        /// "Shuriken,Chakram".
        /// </summary>
        const string VanillaDisc = "Shuriken";

        /// <summary>
        /// Clamps again on every read, so a value of 3 gives 2 and -0.5 gives 0. Before Awake binds
        /// the entry it gives 1, full lead.
        /// </summary>
        public static float LeadStrengthValue => LeadStrength != null ? UnityEngine.Mathf.Clamp(LeadStrength.Value, 0f, 2f) : 1f;

        // Built-in lists plus whatever the player typed in the modder's tab.
        public static string SpinWeapons  { get { return Join(VanillaSpin,  AddSpinWeapons);  } }
        /// <summary>
        /// Recomputed from the entry's current value on every read; AddSpearWeapons "Trident"
        /// yields the built-in list followed by ",Trident".
        /// </summary>
        public static string SpearWeapons { get { return Join(VanillaSpear, AddSpearWeapons); } }
        public static string DiscWeapons  { get { return Join(VanillaDisc,  AddDiscWeapons);  } }
        /// <summary>
        /// False when the entry is unbound or holds anything other than "Spear" in any letter case,
        /// so knives spin unless told otherwise.
        /// </summary>
        public static bool KnivesThrowAsSpear => KnifeThrowStyle != null
            && string.Equals(KnifeThrowStyle.Value, "Spear", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the built-in list alone when the extra entry is unbound, null or only
        /// whitespace, so no trailing comma is added. Otherwise it appends the raw value untrimmed
        /// after a comma: "  Kunai" gives builtIn + ",  Kunai".
        /// </summary>
        static string Join(string builtIn, ConfigEntry<string> extra)
        {
            if (extra == null || extra.Value == null || extra.Value.Trim().Length == 0) return builtIn;
            return builtIn + "," + extra.Value;
        }

        /// <summary>
        /// Pairs a description and an acceptable-value constraint with the shared empty tag array;
        /// LeadStrength's binding uses it.
        /// </summary>
        static BepInEx.Configuration.ConfigDescription Desc(string description, AcceptableValueBase acceptableValues)
        {
            return new BepInEx.Configuration.ConfigDescription(description, acceptableValues, NoTags);
        }

        // An empty tag array.
        static readonly object[] NoTags = new object[0];

        /// <summary>
        /// Every entry is bound before the components are added and the patches are applied, so the
        /// entries exist by the time those steps run.
        /// </summary>
        void Awake()
        {
            // Assigned first so that anything logged later in Awake has a logger.
            Log = Logger;

            // Config.Bind returns the value already stored in the config file when the key exists,
            // so these defaults only apply to keys that are new.
            Enabled = Config.Bind("1. General", "Enabled", true,
                "Master switch. Turn this off and throwing behaves exactly as it does in vanilla.");

            AssistHandguns = Config.Bind("2. What gets assisted", "Handguns", true,
                "Pistols and revolvers.");
            AssistLongGuns = Config.Bind("2. What gets assisted", "LongGuns", true,
                "Rifles, shotguns and SMGs.");
            AssistAmmunition = Config.Bind("2. What gets assisted", "Ammunition", true,
                "Magazines, clips, loose rounds and speedloaders.");
            AssistMeleeWeapons = Config.Bind("2. What gets assisted", "MeleeWeapons", true,
                "Knives, axes, swords and shurikens.");
            AssistAttachments = Config.Bind("2. What gets assisted", "Attachments", false,
                "Detached attachments, including bayonets.");
            AssistMisc = Config.Bind("2. What gets assisted", "EverythingElse", true,
                "Props, tools, pencils, hotdogs.");
            BlacklistNames = Config.Bind("2. What gets assisted", "NeverAssist", "",
                "Never assist these, comma separated, matched against part of the item's name. Live explosives are always excluded and need no entry here.");
            BlacklistTypes = Config.Bind("2. What gets assisted", "NeverAssistTypes", "",
                "For modders: class names that are never assisted. Base classes count, so one entry can exclude a whole family.");

            // Bound in section 1 next to Enabled. The range limits what BepInEx accepts, and
            // LeadStrengthValue clamps to the same 0..2 range when read.
            LeadStrength = Config.Bind("1. General", "LeadMovingTargets", 1f,
                Desc("How far ahead of a moving target to throw. 1 aims where it will be, 0 aims straight at it and never leads. Lower this if throws feel like they go too far in front of someone running.", new AcceptableValueRange<float>(0f, 2f)));

            // The AcceptableValueList restricts the choices to Spin and Spear; KnivesThrowAsSpear
            // is what interprets the setting.
            KnifeThrowStyle = Config.Bind("3. Throwing style", "Knives", "Spin",
                new BepInEx.Configuration.ConfigDescription(
                    "How knives fly. Spin: they flip end over end and land on the point. Spear: they fly point first without flipping. Axes always spin and swords are always thrown point first, whatever this is set to.",
                    new AcceptableValueList<string>("Spin", "Spear"), NoTags));
            AddSpinWeapons = Config.Bind("3. Throwing style", "AddSpinWeapons", "",
                "Extra weapons that should flip end over end, comma separated, matched against part of the item's name. For modded weapons, or anything of ours that flies wrong.");
            AddSpearWeapons = Config.Bind("3. Throwing style", "AddSpearWeapons", "",
                "Extra weapons that should fly point first without flipping.");
            AddDiscWeapons = Config.Bind("3. Throwing style", "AddDiscWeapons", "",
                "Extra weapons that should fly flat and spinning, like a shuriken.");

            AimForFlesh = Config.Bind("1. General", "AimForFlesh", true,
                "Aim at bare skin instead of armour. A grid of rays is cast at the body part being thrown at, and the throw goes to the middle of the largest uncovered patch - so a helmeted head gets hit in the jaw. Masks, caps and hats count as skin; helmets and night vision count as armour.");

            DebugLog = Config.Bind("4. Debug", "DebugLog", false,
                "Log every throw: what was targeted, why, and what the solve did. Useful in a bug report.");
            DebugDrawHand = Config.Bind("4. Debug", "ShowHandAndCones", false,
                "Draw your throw direction in white and the assist cones around it, half a metre from your hand. Half a second.");
            DebugDrawTrajectory = Config.Bind("4. Debug", "ShowTrajectory", false,
                "Draw the arc the throw will fly and a cross on the target, plus where the target is now and the route it is expected to walk. Stays up for the flight.");
            DebugDrawTargeting = Config.Bind("4. Debug", "ShowTargetEvaluation", false,
                "Draw the body scan: a mark per ray on the target, green where the blade gets in and red where it does not. Half a second.");

            // Both components sit on the plugin's own GameObject. SosigMotion's FixedUpdate then
            // samples every Sosig in SosigRegistry on each physics step.
            gameObject.AddComponent<SosigMotion>();
            gameObject.AddComponent<MarkerEditor>();
            // Empties the registry on every scene load so that Sosigs from the previous scene are
            // dropped; the discard parameters ignore the scene and the load mode.
            SceneManager.sceneLoaded += (_, __) => SosigRegistry.Clear();
            // Runs last, after all entries and components exist. The Harmony instance id is Guid.
            Patches.Apply(new Harmony(Guid));
            Log.LogInfo("Throw Assist " + Version + " loaded.");
        }

        /// <summary>
        /// Static initialisers give these tunables their defaults when the class is first used,
        /// independently of Awake, unlike the ConfigEntry fields above.
        /// </summary>
        public static readonly Tuned<bool> SuppressVanillaAutoAim = new Tuned<bool>(true);
        public static readonly Tuned<bool> DetachOnHolster = new Tuned<bool>(true);
        public static readonly Tuned<string> TargetLayers = new Tuned<string>("AgentBody,Interactable,AIEntity");
        public static readonly Tuned<float> CastRadius = new Tuned<float>(0.35f);
        public static readonly Tuned<float> MaxRange = new Tuned<float>(100f);
        public static readonly Tuned<float> MaxAssistAngle = new Tuned<float>(30f);
        public static readonly Tuned<bool> TargetByLook = new Tuned<bool>(false);
        public static readonly Tuned<float> FallbackMaxLookAngle = new Tuned<float>(15f);
        public static readonly Tuned<bool> AssistFriendlies = new Tuned<bool>(true);
        public static readonly Tuned<bool> RequireLineOfSight = new Tuned<bool>(true);
        public static readonly Tuned<int> MeatMinCells = new Tuned<int>(6);
        public static readonly Tuned<float> MeatScanDrawSeconds = new Tuned<float>(0.5f);
        public static readonly Tuned<int> MeatMinCellsPrimary = new Tuned<int>(2);
        public static readonly Tuned<float> MeatFallbackAngle = new Tuned<float>(12f);
        public static readonly Tuned<int> MeatMaxLimbs = new Tuned<int>(3);
        public static readonly Tuned<float> PenetrateThreshold = new Tuned<float>(0.35f);
        public static readonly Tuned<float> ConeDrawLength = new Tuned<float>(0.5f);
        public static readonly Tuned<string> ExtraRangeNames = new Tuned<string>("Tomahawk,Hatchet,Axe");
        public static readonly Tuned<float> ExtraRangeMultiplier = new Tuned<float>(1.75f);
        public static readonly Tuned<float> MinThrowSpeed = new Tuned<float>(3f);
        public static readonly Tuned<float> MaxSpeedMultiplier = new Tuned<float>(2f);
        public static readonly Tuned<float> ThrowBoostLight = new Tuned<float>(1.6f);
        public static readonly Tuned<float> ThrowBoostHeavy = new Tuned<float>(1.05f);
        public static readonly Tuned<float> BoostMassReference = new Tuned<float>(2.5f);
        public static readonly Tuned<float> MeleeThrowBoost = new Tuned<float>(1.25f);
        public static readonly Tuned<bool> AvoidObstaclesAbove = new Tuned<bool>(true);
        public static readonly Tuned<float> ObstacleClearance = new Tuned<float>(0.35f);
        public static readonly Tuned<float> ObstacleMaxSpeedMultiplier = new Tuned<float>(2.5f);
        public static readonly Tuned<bool> LeadMovingTargets = new Tuned<bool>(true);
        public static readonly Tuned<float> LeadConeAngle = new Tuned<float>(60f);
        public static readonly Tuned<float> LeadStaticSpeed = new Tuned<float>(0.6f);
        public static readonly Tuned<float> LeadStaticBonus = new Tuned<float>(20f);
        public static readonly Tuned<float> DistancePenaltyPerMetre = new Tuned<float>(0.8f);
        public static readonly Tuned<float> LeadMaxSpeed = new Tuned<float>(7f);
        public static readonly Tuned<float> LeadMaxDistance = new Tuned<float>(4f);
        public static readonly Tuned<float> BallisticLeadMaxDistance = new Tuned<float>(60f);
        public static readonly Tuned<float> LeadMaxTime = new Tuned<float>(2f);
        public static readonly Tuned<float> LeadVerticalFactor = new Tuned<float>(1f);
        public static readonly Tuned<float> GroundProbeDistance = new Tuned<float>(8f);
        public static readonly Tuned<float> ObjectBallisticMinSpeed = new Tuned<float>(0.5f);
        public static readonly Tuned<float> MinTimeOfFlightToSpin = new Tuned<float>(0.35f);
        public static readonly Tuned<float> MinAngularVelocityToSpin = new Tuned<float>(2f);
        public static readonly Tuned<float> SpinTurnsPerMetre = new Tuned<float>(0.15f);
        public static readonly Tuned<float> KnifeOverrotationAngle = new Tuned<float>(8f);
        public static readonly Tuned<float> SpinLockoutTime = new Tuned<float>(0.12f);
        public static readonly Tuned<float> SpinLockoutAngle = new Tuned<float>(25f);
        public static readonly Tuned<float> SpinCorrectWithinTurns = new Tuned<float>(3f);
        public static readonly Tuned<float> SpinMaxAngularAccel = new Tuned<float>(40f);
        public static readonly Tuned<float> RollCorrectRate = new Tuned<float>(120f);
        public static readonly Tuned<bool> SpinStabilise = new Tuned<bool>(true);
        public static readonly Tuned<bool> OrientOnlyMelee = new Tuned<bool>(true);
        public static readonly Tuned<string> InvertTipNames = new Tuned<string>("");
        public static readonly Tuned<string> ExtraSpinNames = new Tuned<string>("Karambit");
        public static readonly Tuned<float> ExtraSpinMultiplier = new Tuned<float>(2.5f);
        public static readonly Tuned<string> SlowSpinNames = new Tuned<string>("Tomahawk,Hatchet,Axe,Cleaver,Pickaxe,Mace,Warhammer,Hammer,Sledge,Mallet");
        public static readonly Tuned<float> SlowSpinMultiplier = new Tuned<float>(0.6f);
        public static readonly Tuned<string> BluntNames = new Tuned<string>("Mace,Warhammer,Hammer,Sledge,Mallet,Crowbar,PipeWrench,Wrench,Baton,Club,Shovel,Brick");
        public static readonly Tuned<float> DiscSpinRate = new Tuned<float>(6f);
        public static readonly Tuned<string> DiscSpinAxis = new Tuned<string>("Auto");
        public static readonly Tuned<bool> DiscSpinStabilise = new Tuned<bool>(true);
        public static readonly Tuned<bool> DiscSpinInvert = new Tuned<bool>(false);
        public static readonly Tuned<bool> MarkersEnabled = new Tuned<bool>(true);
        public static readonly Tuned<float> MarkerDoublePullWindow = new Tuned<float>(0.35f);
        public static readonly Tuned<float> MarkerExitHoldTime = new Tuned<float>(0.5f);
        public static readonly Tuned<float> MarkerSelectTouchScale = new Tuned<float>(1f);
        public static readonly Tuned<float> MarkerSelectTimeout = new Tuned<float>(3f);
        public static readonly Tuned<float> MarkerMaxDistance = new Tuned<float>(100f);
        public static readonly Tuned<int> MarkerMaxCount = new Tuned<int>(64);
        public static readonly Tuned<float> MarkerDotSize = new Tuned<float>(0.012f);
        public static readonly Tuned<string> MarkerExcludedTypes = new Tuned<string>("Balisong,ClimbingAxe,TeslaWand");
    }
}
