/*
 * Defines the shared names and value sets that the toolkit's public members take and return. The
 * string constants cover damage types, abilities, skills and one item code, and several of them
 * carry spaces, such as "Heavy Guns" and "Thought Control". Enums without explicit values count
 * from zero in declared order, so reordering members changes their integer values. HookOrder alone
 * sets its own values, in steps of 1000. IPlayerScreens groups three calls, each taking the
 * character a screen belongs to.
 */
using System;

namespace UnderRailWorks
{
    /// <summary>A damage type's name.</summary>
    public static class DamageTypes
    {
        public const string Mechanical = "Mechanical";
        public const string Heat = "Heat";
        public const string Cold = "Cold";
        public const string Electricity = "Electricity";
        public const string Acid = "Acid";
        public const string Energy = "Energy";
        public const string Bio = "Bio";
    }

    /// <summary>A UnderRail ability name — no trailing s.</summary>
    public static class AbilityNames
    {
        public const string Strength = "Strength";
        public const string Dexterity = "Dexterity";
        public const string Agility = "Agility";
        public const string Constitution = "Constitution";
        public const string Perception = "Perception";
        public const string Will = "Will";
        public const string Intelligence = "Intelligence";
    }

    public static class Dialog
    {
        /// <summary>
        /// End is a null string constant, so comparing a value with End is comparing it with null.
        /// </summary>
        public const string End = null;
    }

    /// <summary>A skill's name.</summary>
    public static class SkillNames
    {
        public const string Guns = "Guns";
        public const string HeavyGuns = "Heavy Guns";
        public const string Throwing = "Throwing";
        public const string Crossbows = "Crossbows";
        public const string Melee = "Melee";
        public const string Dodge = "Dodge";
        public const string Evasion = "Evasion";
        public const string Stealth = "Stealth";
        public const string Hacking = "Hacking";
        public const string Lockpicking = "Lockpicking";
        public const string Pickpocketing = "Pickpocketing";
        public const string Traps = "Traps";
        public const string Mechanics = "Mechanics";
        public const string Electronics = "Electronics";
        public const string Chemistry = "Chemistry";
        public const string Biology = "Biology";
        public const string Tailoring = "Tailoring";
        public const string ThoughtControl = "Thought Control";
        public const string Psychokinesis = "Psychokinesis";
        public const string Metathermics = "Metathermics";
        public const string TemporalManipulation = "Temporal Manipulation";
        public const string Persuasion = "Persuasion";
        public const string Intimidation = "Intimidation";
        public const string Mercantile = "Mercantile";
    }
#if false // also in Windows.cs, in the order of its Methods rows
    /// <summary>
    /// Members run from 0 to 11 in declared order; for example, Map is 7 and Container is 11.
    /// </summary>
    public enum Window : int
    {
        Inventory, CharacterSheet, CombatStats, Crafting, Notes, Oddities, Psi,
        Map, QuickInvoker, GameMenu, Barter, Container
    }
#endif

    /// <summary>How an attack arrives.</summary>
    public enum AttackKind { Melee, Ranged, Thrown, Move, Cast, Attack }

    public enum LockKind { Lockpicking, Hacking }

    /// <summary>
    /// Other is 0, the value an unset field of this type holds.
    /// </summary>
    public enum LayerKind { Other, Floor, Scenery, Character, Shadow, Marker, Shield, Outline }

    public enum MouseButton { Left, Right, Middle }

    /// <summary>
    /// Other is 0, so a default ObjectKind reads as Other.
    /// </summary>
    public enum ObjectKind { Other, Door, Container, Switch, Machine, Fixture }

    /// <summary>
    /// Values run from 0 to 4 in declared order; Safeguards is 4.
    /// </summary>
    public enum PartyRule
    {
        TriggersCountMembers,
        FactionArmorCountsAnyMember,
        ReactionsCountMembers,
        TrapsCountMembers,
        Safeguards
    }

    public enum PartyNeed { EnterZone, Talk, Use }

    public enum PopupKind { Ask, AskNumber, Choose }

    /// <summary>
    /// The gaps leave room for in-between orders; for example, (HookOrder)1500 falls between Early
    /// and Normal.
    /// </summary>
    public enum HookOrder
    {
        First = 0, Early = 1000, Normal = 2000, Late = 3000, Last = 4000
    }

    /// <summary>An equipment slot, by the game's own order.</summary>
    public enum EquipSlot
    {
        /// <summary>
        /// Helmet is 0 and SecondaryWeapon is 6.
        /// </summary>
        Helmet, Armor, Belt, Boots, Shield, PrimaryWeapon, SecondaryWeapon
    }

    /// <summary>What an item is to the game.</summary>
    public enum ItemKind
    {
        /// <summary>
        /// Other is 0, so a default ItemKind reads as Other.
        /// </summary>
        Other, Weapon, Armor, Shield, Component, Ammo, Currency, Throwable, Consumable
    }

    /// <summary>Where a piece of loot goes when picked up.</summary>
    public enum LootEquip { None, Primary, Secondary, FreeSlot }

    /// <summary>How a character feels about another character.</summary>
    public enum Attitude { None, Hostile, Unfriendly, Neutral, Friendly, Ally }

    /// <summary>
    /// NotStarted is 0, the default value.
    /// </summary>
    public enum QuestState { NotStarted, Active, Completed, Failed }

    /// <summary>Something anchored to a corner, edge, or the middle of the player's view.</summary>
    public enum HudAnchor { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

    public enum SoundKind { Effects, Ambient, Music, Other, Interface }

    /// <summary>A piece of the game's own screen.</summary>
    public enum HudPart
    {
        PlayerPortrait, TargetPortrait, SystemBar, ZoneSecurity, ActionBar, ExperienceBar,
        AmmoBar, Feed, Alert, CombatPanel, SpeedIndicator, ZoomIndicator, SlowDownButton,
        SpeedUpButton, ZoomOutButton, ZoomInButton
    }

    /// <summary>
    /// The loyalty of a character.
    /// </summary>
    public enum Side { Neutral, Hostile, PlayerOnly, Ally }

    /// <summary>Where a floor is relative to the others.</summary>
    public enum HouseFloor { Main, Upper, Lower }

    /// <summary>A room that takes several floor tiles, by its own name.</summary>
    public enum HouseRoom { EntranceHall, LivingRoom, Kitchen }

    /// <summary>What is on a tile.</summary>
    public enum TileKind { Nothing, Floor, Wall, Prop, Door }
    public enum TileMarkStyle { Fill, Outline }

    public interface IPlayerScreens
    {
        /// <summary>
        /// Popup passes its answer back through the answer callback as a string, apart from the
        /// bool it returns.
        /// </summary>
        bool Popup(Character who, RemotePopup popup, Action<string> answer);
        bool Message(Character who, string text, Microsoft.Xna.Framework.Color color);
        bool IsRemote(Character who);
    }

    /// <summary>
    /// What a stopped player order was, as a value. See PlayerIdle.
    /// </summary>
    public enum PlayerOrderKind
    {
        /// <summary>
        /// EndTurn is declared after Other, so its value is 7.
        /// </summary>
        Walk, Attack, Talk, Use, Ability, Travel, Other,
        EndTurn
    }

    public static class ItemCodes
    {
        public const string Charons = "currency.sc";
    }

    public enum AbilityTarget { Self, Character }

    public enum ApplyResult
    {
        /// <summary>
        /// Members run from 0 to 9 in order; Applied is 0.
        /// </summary>
        Applied, WeakerThanExisting, AppliedAtMaxStacks, Refused, UnknownCode, NotACharacter, Added, Strengthened, Refreshed, AlreadyThere
    }

    public enum DisarmOutcome { Success, Improvised, Failure, CriticalFailure }

    /// <summary>
    /// Error is 0 and Debug is 3, in declared order.
    /// </summary>
    public enum LogLevel { Error, Warn, Info, Debug }
}
