/*
 * Runs the play session from outside the game's own menus. It can swap which character's sheet the
 * game state treats as the player, open character creation or the rules screen from the main menu,
 * and start a new game from a character file, with or without chosen rules. It can also vet
 * character files against installed expansions, and quit or end the game. Two flows span separate
 * calls through shared static fields. StartNewGameAs(file) stores StartAs and presses the menu's
 * new-game control, and CreationOpening later takes that path. ChooseNewGameRules stores
 * RulesChosen and CreationOnly, and RulesClosing takes them. Most public methods return false,
 * rather than acting, when the expected screen or state is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ouroboros.Common.Data;
using TimelapseVertigo.Common;
using TimelapseVertigo.Rules;
using TimelapseVertigo.Rules.Characters;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
	public static class Session
	{
		private const BindingFlags Inst = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

		/// <summary>
		/// Set by OpenCharacterCreation and ChooseNewGameRules, and cleared only in RulesClosing.
		/// </summary>
		internal static bool CreationOnly;

		/// <summary>
		/// Null when the caller passed null or an empty string.
		/// </summary>
		internal static string CreationBackText;

		/// <summary>
		/// Pending callback for the rules screen. RulesClosing reads it and clears it, so one
		/// ChooseNewGameRules call runs its callback at most once.
		/// </summary>
		internal static Action<NewGameRules> RulesChosen;

		/// <summary>
		/// Set when a confirmed rules screen closes; nothing in this class clears it.
		/// </summary>
		internal static bool RulesTaken;

		private static readonly FieldInfo CustomRules = typeof(cyt).GetField("r", BindingFlags.Instance | BindingFlags.Public);

		/// <summary>
		/// Path handed from StartNewGameAs(string) to CreationOpening, which clears it on first
		/// read.
		/// </summary>
		internal static string StartAs;

		/// <summary>
		/// Returns false when there is no game state, the character's entity has no au2 sheet, or
		/// World.SheetProvider is missing. Returns true without change when that sheet is already
		/// current. Otherwise the outgoing character's aspect gets a StandAloneProvider over its
		/// own sheet and loses the player flag. The new sheet is then set on the state, bound to
		/// its entity, given a dsx provider and the player flag. The ps service is called before
		/// and after the swap only while Hud.Exists.
		/// </summary>
		public static bool MakePlayer(Character c)
		{
			cnk session = bpo.GetService<cnk>();
			cyt gameState = ((session != null) ? session.aqu() : null);
			c5x entity = ((c == null) ? null : c.Entity as c5x);
			amc sheetAspect = ((entity != null) ? ((b0b)entity).GetAspect<amc>() : null);
			au2 sheet = ((sheetAspect != null) ? (sheetAspect.aa() as au2) : null);
			if (gameState == null || sheet == null || World.SheetProvider == null)
			{
				return false;
			}
			au2 current = gameState.v();
			if (object.ReferenceEquals(current, sheet))
			{
				return true;
			}
			ps hud = bpo.GetService<ps>();
			if (hud != null && Hud.Exists)
			{
				hud.amy();
			}
			// A null current sheet skips the outgoing step, so the first assignment only installs
			// the new player.
			c5x oldEntity = ((current == null) ? null : current.b() as c5x);
			amc oldAspect = ((oldEntity != null) ? ((b0b)oldEntity).GetAspect<amc>() : null);
			if (oldAspect != null)
			{
				World.SheetProvider.SetValue(oldAspect, new StandAloneProvider<efk>((efk)current));
				oldAspect.h(false);
				World.SetPlayerFlag(oldEntity, false);
			}
			gameState.a(sheet);
			sheet.a((b0b)entity);
			World.SheetProvider.SetValue(sheetAspect, new dsx());
			sheetAspect.h(true);
			World.SetPlayerFlag(entity, true);
			ps hudAfter = bpo.GetService<ps>();
			if (hudAfter != null && Hud.Exists)
			{
				hudAfter.anc();
				Camera.FitSoon();
			}
			Log.Write("world: the player is now " + c.Name);
			return true;
		}

		/// <summary>
		/// Presses the first non-null azl field declared on the a8k menu screen. Returns false when
		/// the screen is not a8k or no such field holds a value.
		/// </summary>
		public static bool StartNewGame()
		{
			a8k menu = UiPopups.Screen() as a8k;
			azl control = ((menu == null) ? null : (from f in typeof(a8k).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
				where f.FieldType == typeof(azl)
				select f).Select((FieldInfo f) => f.GetValue(menu) as azl).FirstOrDefault((azl c) => !object.ReferenceEquals(c, null)));
			if (control == null)
			{
				return false;
			}
			control.aty();
			return true;
		}

		public static bool OpenCharacterCreation()
		{
			return OpenCharacterCreation("Back");
		}

		public static bool OpenCharacterCreation(string backText)
		{
			// Stored before the screen check, so a false return still replaces the previous text.
			CreationBackText = (string.IsNullOrEmpty(backText) ? null : backText);
			if (!(UiPopups.Screen() is a8k))
			{
				return false;
			}
			CreationOnly = true;
			bpo.GetServiceOrThrow<cnk>().arf();
			kl.a();
			bpo.GetServiceOrThrow<d4m>().avp(dla.a((TimelapseWorkflows)13, new object[0]));
			Log.Write("world: character creation (no rules screen)");
			return true;
		}

		public static bool ChooseNewGameRules(Action<NewGameRules> done)
		{
			return ChooseNewGameRules(done, null);
		}

		/// <summary>
		/// Requires a callback and the a8k screen. If the screen that follows is c9v, buttons
		/// labelled with the localized "Close" or "Cancel" text are relabelled "Back". When
		/// previous rules are given they are shown again; a failure there is only logged and the
		/// method still returns true.
		/// </summary>
		public static bool ChooseNewGameRules(Action<NewGameRules> done, NewGameRules previous)
		{
			if (done == null || !(UiPopups.Screen() is a8k))
			{
				return false;
			}
			CreationOnly = true;
			RulesChosen = done;
			bpo.GetServiceOrThrow<cnk>().arf();
			kl.a();
			new hj().a();
			c9v screen = UiPopups.Screen() as c9v;
			if (screen != null)
			{
				string close = dh9.c("Close");
				string cancel = dh9.c("Cancel");
				foreach (FieldInfo field in from f in typeof(c9v).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
					where f.FieldType == typeof(dak)
					select f)
				{
					dak button = field.GetValue(screen) as dak;
					if (button != null)
					{
						string label = ((euz)button).ai();
						if (!(label == close) && !(label == cancel))
						{
							continue;
						}
						((euz)button).g("Back");
					}
				}
				if (previous != null)
				{
					try
					{
						ShowRules(screen, previous);
					}
					catch (Exception ex)
					{
						Log.Warn("world: rules shown again: " + ex.Message);
					}
				}
			}
			Log.Write("world: the Rules screen (for a game started later)");
			return true;
		}

		/// <summary>
		/// Each bw9 option in every List&lt;bw9&gt; field is marked only when its value equals the
		/// rule's difficulty or experience system, so exactly the matching options end up marked.
		/// Custom rules go to a one-parameter method "a" whose parameter type is exactly Custom's
		/// runtime type; when none matches, they are skipped silently.
		/// </summary>
		private static void ShowRules(c9v screen, NewGameRules r)
		{
			foreach (FieldInfo listField in from f in typeof(c9v).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
				where f.FieldType == typeof(List<bw9>)
				select f)
			{
				List<bw9> list = listField.GetValue(screen) as List<bw9>;
				if (list == null)
				{
					continue;
				}
				foreach (bw9 option in list)
				{
					if (((euz)option).bl() is GameDifficulty)
					{
						((cao)option).h((GameDifficulty)((euz)option).bl() == r.D);
					}
					else if (((euz)option).bl() is ExperienceSystem)
					{
						((cao)option).h((ExperienceSystem)((euz)option).bl() == r.X);
					}
				}
			}
			FieldInfo field = typeof(c9v).GetField("d", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
			euz control = ((field == null) ? null : field.GetValue(screen) as euz);
			if (control != null)
			{
				control.ze((int)r.D == 4);
			}
			if (r.Custom != null)
			{
				MethodInfo methodInfo = typeof(c9v).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).FirstOrDefault((MethodInfo m) => m.Name == "a" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == r.Custom.GetType());
				if (methodInfo != null)
				{
					methodInfo.Invoke(screen, new object[1] { r.Custom });
				}
			}
			NewGameOptions.Show(r.Mods);
			Log.Write("world: the Rules screen shows " + r.Difficulty + ", " + r.Experience + " experience");
		}

		/// <summary>
		/// Returns true when no callback is pending, otherwise false. State is cleared before the
		/// callback runs, so a throwing or re-entrant callback cannot fire it twice. Only a result
		/// whose a() is 0 builds rules. For example, a null or any other result passes null to the
		/// callback. Workflow 3 is submitted before the callback runs.
		/// </summary>
		internal static bool RulesClosing(el5 result)
		{
			Action<NewGameRules> rulesChosen = RulesChosen;
			if (rulesChosen == null)
			{
				return true;
			}
			RulesChosen = null;
			CreationOnly = false;
			NewGameRules newGameRules = null;
			if (result != null && result.a() == (cku)0)
			{
				RulesTaken = true;
				cyt gameState = bpo.GetServiceOrThrow<cnk>().aqu();
				newGameRules = new NewGameRules
				{
					D = gameState.i(),
					X = ((e3q)gameState.v()).e(),
					Custom = CustomRules.GetValue(gameState),
					Mods = NewGameOptions.Values()
				};
				Log.Write("world: rules chosen: " + newGameRules.Difficulty + ", " + newGameRules.Experience + " experience");
			}
			bpo.GetServiceOrThrow<d4m>().avp(dla.a((TimelapseWorkflows)3, new object[0]));
			try
			{
				rulesChosen(newGameRules);
			}
			catch (Exception ex)
			{
				Log.Warn("world: rules chosen: a handler failed: " + ex);
			}
			return false;
		}

		/// <summary>
		/// Null rules fall back to the menu-press path. Otherwise the file is read now, and an
		/// exception from ReadFile reaches the caller wrapped in TargetInvocationException.
		/// Difficulty and custom rules go on the state returned after arf and kl.a, the experience
		/// system goes on the sheet, and mods are applied before workflow 4 starts the game. Custom
		/// is written only when non-null, so otherwise the state's "r" value stays as it was.
		/// </summary>
		public static bool StartNewGameAs(string characterFile, NewGameRules rules)
		{
			if (rules == null)
			{
				return StartNewGameAs(characterFile);
			}
			if (string.IsNullOrEmpty(characterFile) || !File.Exists(characterFile) || !(UiPopups.Screen() is a8k))
			{
				return false;
			}
			object file = World.ReadFile.Invoke(null, new object[1] { characterFile });
			au2 sheet = ((file == null) ? null : (World.FileSheet.GetValue(file) as au2));
			if (sheet == null)
			{
				return false;
			}
			cnk session = bpo.GetServiceOrThrow<cnk>();
			session.arf();
			kl.a();
			cyt gameState = session.aqu();
			gameState.a(rules.D);
			if (rules.Custom != null)
			{
				CustomRules.SetValue(gameState, rules.Custom);
			}
			((e3q)sheet).a(rules.X);
			gameState.a(sheet);
			NewGameOptions.Apply(rules.Mods);
			Log.Write("world: new game started as " + ((efk)sheet).Name + " (" + Path.GetFileName(characterFile) + "), " + rules.Difficulty + ", " + rules.Experience + " experience");
			bpo.GetServiceOrThrow<d4m>().avp(dla.a((TimelapseWorkflows)4, new object[0]));
			return true;
		}

		/// <summary>
		/// Null when the service, its state or the current sheet is missing.
		/// </summary>
		public static string ExperienceSystemName
		{
			get
			{
				cnk service = bpo.GetService<cnk>();
				au2 sheet = ((service != null && service.aqu() != null) ? service.aqu().v() : null);
				return ((sheet == null) ? null : ((e3q)sheet).e().ToString());
			}
		}

		/// <summary>
		/// Only checks that the file exists. The sheet is read later in CreationOpening, so an
		/// unreadable file falls back to character creation instead of failing here.
		/// </summary>
		public static bool StartNewGameAs(string characterFile)
		{
			if (string.IsNullOrEmpty(characterFile) || !File.Exists(characterFile))
			{
				return false;
			}
			StartAs = characterFile;
			if (StartNewGame())
			{
				return true;
			}
			// Cleared on failure so a stale path cannot take over a later, unrelated character
			// creation.
			StartAs = null;
			return false;
		}

		/// <summary>
		/// Returns true to let character creation continue, and false when it has started the game
		/// from StartAs. The path is cleared before reading, so a file that throws is tried only
		/// once.
		/// </summary>
		internal static bool CreationOpening()
		{
			string startAs = StartAs;
			StartAs = null;
			if (startAs == null)
			{
				return true;
			}
			try
			{
				object file = World.ReadFile.Invoke(null, new object[1] { startAs });
				au2 sheet = ((file == null) ? null : (World.FileSheet.GetValue(file) as au2));
				if (sheet == null)
				{
					Log.Write("world: " + startAs + " has no player sheet: character creation instead");
					return true;
				}
				bpo.GetServiceOrThrow<cnk>().aqu().a(sheet);
				Log.Write("world: new game started as " + ((efk)sheet).Name + " (" + Path.GetFileName(startAs) + ")");
				bpo.GetServiceOrThrow<d4m>().avp(dla.a((TimelapseWorkflows)4, new object[0]));
				return false;
			}
			catch (Exception ex)
			{
				Log.Warn("world: starting as " + startAs + ": " + ex.Message + "; character creation instead");
				return true;
			}
		}

		private static readonly ModHold NoImport = new ModHold("Session.CreationImport off");

		/// <summary>
		/// True while NoImport.On is false.
		/// </summary>
		public static bool CreationImport => !NoImport.On;

		public static void SetCreationImport(WorksMod mod, bool allowed)
		{
			if (mod == null)
			{
				throw new ArgumentNullException("mod");
			}
			NoImport.Set(mod.Id, !allowed);
		}

		/// <summary>
		/// Returns readable problems; an empty list means none were found. Expansion ids are
		/// compared in lower case, so "ABC" and "abc" match. A read failure or a file without a
		/// sheet returns one entry at once. With newOnly, level 2, or level 1 with 50 XP, is
		/// rejected. Skills are flagged only when StatPoints is above 0. Without "xpbl", a level
		/// above aiy.bk or any nonzero specialization total is reported. Items whose agj() is null
		/// are counted together.
		/// </summary>
		public static IList<string> CharacterFileProblems(string path, IEnumerable<string> expansions, bool newOnly = false)
		{
			List<string> list = new List<string>();
			HashSet<string> installed = new HashSet<string>((from x in expansions ?? new string[0]
				select x.ToLowerInvariant()));
			object value;
			try
			{
				// A missing path yields null and is reported below as not a character file, not as
				// a read error.
				value = (File.Exists(path) ? World.ReadFile.Invoke(null, new object[1] { path }) : null);
			}
			catch (Exception ex)
			{
				// The inner message is preferred because Invoke wraps the reader's exception.
				list.Add("the character file can't be read here (" + (ex.InnerException ?? ex).Message + ")");
				return list;
			}
			au2 sheet = ((value == null) ? null : World.FileSheet.GetValue(value) as au2);
			if (sheet == null)
			{
				list.Add("not a character file this game can read");
				return list;
			}
			if (newOnly)
			{
				int xp = ((sheet != null) ? ((e3q)sheet).i() : 0);
				if (((efk)sheet).q() > 1 || xp > 0)
				{
					list.Add("not a new character (level " + ((efk)sheet).q() + ", " + xp + " XP): only characters made in creation can join");
				}
			}
			Version version = World.FileVersion.GetValue(value) as Version;
			if (version != null && version > dm9.d)
			{
				list.Add("made with a newer game version (" + version + ")");
			}
			foreach (ai8 feat in ((efk)sheet).aj())
			{
				if (!string.IsNullOrEmpty(feat.au()) && !installed.Contains(feat.au().ToLowerInvariant()))
				{
					list.Add("the feat " + FeatName(feat) + " (" + Expansions.Name(feat.au()) + ")");
				}
			}
			foreach (csn skill in ((efk)sheet).bn())
			{
				if (!string.IsNullOrEmpty(skill.j6()) && !installed.Contains(skill.j6().ToLowerInvariant()) && StatPoints(skill) > 0)
				{
					list.Add("the skill " + skill.GetType().Name + " (" + Expansions.Name(skill.j6()) + ")");
				}
			}
			if (!installed.Contains("xpbl"))
			{
				if (((efk)sheet).q() > aiy.bk)
				{
					list.Add("level " + ((efk)sheet).q() + " (above " + aiy.bk + " needs Expedition)");
				}
				if (((efk)sheet).ba() != null && ((efk)sheet).ba().Count > 0 && ((efk)sheet).ba().Values.Sum((f v) => v.c()) > 0)
				{
					list.Add("specializations (Expedition)");
				}
			}
			List<coh> missing = (from i in ((efk)sheet).m().z2().Concat(((efk)sheet).w().i())
				where i != null && i.agj() == null
				select i).ToList();
			if (missing.Count > 0)
			{
				list.Add(missing.Count + " item(s) this game doesn't have");
			}
			return list;
		}

		private static string FeatName(ai8 feat)
		{
			// Falls back to the runtime type name when there is no public string Name or it is
			// empty.
			PropertyInfo property = feat.GetType().GetProperty("Name", BindingFlags.Instance | BindingFlags.Public);
			string text = ((property == null) ? null : property.GetValue(feat, null) as string);
			return string.IsNullOrEmpty(text) ? feat.GetType().Name : text;
		}

		/// <summary>
		/// Walks from the most derived type upward, and the first declared int field "b" wins.
		/// Returns 0 when no type declares one.
		/// </summary>
		private static int StatPoints(object stat)
		{
			for (Type type = stat.GetType(); type != null; type = type.BaseType)
			{
				FieldInfo field = type.GetField("b", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
				if (field != null && field.FieldType == typeof(int))
				{
					return (int)field.GetValue(stat);
				}
			}
			return 0;
		}

		/// <summary>
		/// Requires a player, then submits workflow 5.
		/// </summary>
		public static bool QuitToMainMenu()
		{
			if (World.Player == null)
			{
				return false;
			}
			bpo.GetServiceOrThrow<d4m>().avp(dla.a((TimelapseWorkflows)5, new object[0]));
			Log.Write("world: quitting to the main menu");
			return true;
		}

		/// <summary>
		/// Requires a player, the ps service being a dka, and DeathHooks.End. An active fight is
		/// ended first; if that throws, the error is logged and the game still ends. The simulation
		/// hold and FrozeForEnd are set before End is invoked on dka.
		/// </summary>
		public static bool EndGame()
		{
			dka dka = bpo.GetService<ps>() as dka;
			if (World.Player == null || dka == null || DeathHooks.End == null)
			{
				return false;
			}
			crp manager = Combat.Manager;
			try
			{
				if (manager != null && manager.ahg())
				{
					manager.ahr();
				}
			}
			catch (Exception ex)
			{
				Log.Warn("game over: ending the fight: " + ex.Message);
			}
			Simulation.FrozenHold.Set("UnderRailWorks", true);
			DeathHooks.FrozeForEnd = true;
			DeathHooks.End.Invoke(dka, null);
			return true;
		}
	}
	/// <summary>
	/// Built only inside this assembly, in RulesClosing; callers get it from the rules callback and
	/// pass it back to StartNewGameAs or ChooseNewGameRules.
	/// </summary>
	public sealed class NewGameRules
	{
		internal GameDifficulty D;

		internal ExperienceSystem X;

		internal object Custom;

		internal List<KeyValuePair<string, object>> Mods;

		internal NewGameRules()
		{
		}

		public string Difficulty => D.ToString();

		public string Experience => X.ToString();

		/// <summary>
		/// Builds a new dictionary on each read; null Mods gives an empty one.
		/// </summary>
		public IDictionary<string, object> ModValues => (Mods ?? new List<KeyValuePair<string, object>>()).ToDictionary((KeyValuePair<string, object> kv) => kv.Key, (KeyValuePair<string, object> kv) => kv.Value);
	}
}
