/*
 * Lets mods dim the game's lighting, rewrite the light colour of single objects, and read light
 * data per area. A Harmony postfix on a7m.a(b0b, bool) hands each computed object light to Light,
 * which runs every Modify handler in turn on one shared ObjectLight and writes the final colour
 * back. GameLighting callbacks feed Frame, which multiplies their clamped results into one
 * strength. While any callback is registered, Listen keeps a handler in Modify that blends
 * in-sight lights toward white by that strength. Sources groups the Guid-keyed dictionaries read
 * from each tile into LightSource summaries, cached per area.Game for half a second.
 */
using HarmonyLib;
using Ouroboros.Playfield.Lightning;
using System;
using System.Reflection;
using Microsoft.Xna.Framework;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>
    /// Summary of one light group as Collect builds it: Center is in tile units with tile centres
    /// at +0.5, Radius is the distance from Center to the farthest tile centre in the group, and
    /// Tiles counts every stamp added to the group.
    /// </summary>
    public sealed class LightSource
    {
        internal LightSource() { }
        public Guid Id { get; internal set; }
        public Vector2 Center { get; internal set; }
        public float Radius { get; internal set; }
        public Color Color { get; internal set; }
        public bool Darkens { get; internal set; }
        public int Tiles { get; internal set; }
    }

    public static class Lights
    {
        /// <summary>
        /// Callbacks are read once per Frame, each clamped to 0..1 and multiplied together, so two
        /// mods returning 0.5 and 0.8 give 0.4; registering the first one also starts the handler
        /// that applies it.
        /// </summary>
        public static void GameLighting(WorksMod mod, Func<float> strength)
        {
            if (mod == null || strength == null) throw new ArgumentNullException(mod == null ? "mod" : "strength");
            requests.Add(mod, strength);
            Listen();
        }

        /// <summary>
        /// Removal is keyed by the delegate alone, so the caller must pass the instance it
        /// registered; once none remain, Listen drops the handler and resets the strength to 1.
        /// </summary>
        public static void RemoveGameLighting(WorksMod mod, Func<float> strength)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            requests.Remove(strength);
            Listen();
        }

        /// <summary>
        /// The product from the last Frame; 1 before any Frame has run and after the last callback
        /// is removed.
        /// </summary>
        public static float GameStrength { get { return strength; } }

        public static Color? At(Area area, int x, int y)
        {
            // Null for a null area, for coordinates outside 0..Width-1 by 0..Height-1, or when
            // Areas.Tile finds no tile there.
            if (area == null || x < 0 || y < 0 || x >= area.Width || y >= area.Height) return null;
            var tile = Areas.Tile(area.Game, x, y);
            return tile == null ? (Color?)null : tile.f();
        }

        /// <summary>
        /// With no area this falls back to white; Darkest falls back to black and Brightest to
        /// white.
        /// </summary>
        public static Color Ambient(Area area)
        {
            return area == null ? Color.White : area.Game.p();
        }

        public static Color Darkest(Area area)
        {
            return area == null ? Color.Black : area.Game.h();
        }

        public static Color Brightest(Area area)
        {
            return area == null ? Color.White : area.Game.k();
        }

        /// <summary>
        /// The groups are rebuilt at most once every 500 ms per area.Game, and callers within that
        /// window get the same read-only list; the table holds its keys weakly, so an entry goes
        /// away once its game object is collected.
        /// </summary>
        public static System.Collections.Generic.IList<LightSource> Sources(Area area)
        {
            // A null area gets a new empty array, not a cached list.
            if (area == null) return new LightSource[0];
            Cached cached;
            if (cache.TryGetValue(area.Game, out cached) && cached.At.ElapsedMilliseconds < 500)
                return cached.List;
            var list = Collect(area);
            // ConditionalWeakTable.Add throws on a key that is already present, so the stale entry
            // is removed first.
            cache.Remove(area.Game);
            cache.Add(area.Game, new Cached { List = list, At = System.Diagnostics.Stopwatch.StartNew() });
            return list;
        }

        /// <summary>
        /// Scans every tile row by row and folds each stamp into the group for its Guid, weighting
        /// tile centres by the stamp's brightness; a second pass turns each group into a
        /// LightSource.
        /// </summary>
        private static System.Collections.Generic.IList<LightSource> Collect(Area area)
        {
            var groups = new System.Collections.Generic.Dictionary<Guid, LightGroup>();
            int W = area.Width;
            for (int y = 0, h = area.Height; y < h; y++)
            for (int x = 0; x < W; x++)
            {
                var tile = Areas.Tile(area.Game, x, y);
                var dict = tile == null ? null : Stamps.GetValue(tile) as System.Collections.Generic.Dictionary<Guid, c3y>;
                if (dict == null || dict.Count == 0) continue;
                foreach (var stamped in dict.Values)
                {
                    var light = stamped == null ? null : stamped.a();
                    if (light == null) continue;
                    ae8 l = light.aej();
                    var colour = l.b();
                    // Mean channel brightness in 0..1; for example, a colour of (255,128,0) gives
                    // 383/765 ≈ 0.5.
                    float strength = (colour.R + colour.G + colour.B) / (3f * 255f);
                    LightGroup group;
                    // The first stamp seen for a group fixes its Darkens flag; later stamps only
                    // add to the sums.
                    if (!groups.TryGetValue(stamped.c(), out group))
                        groups[stamped.c()] = group = new LightGroup { Darkens = l.a() == LightType.Darken };
                    // The 0.01 floor keeps black stamps in the centre and keeps W above zero, so
                    // the division for the centre never divides by zero.
                    double w = Math.Max(0.01, strength);
                    // Stamps at (2,3) with weight 1 and (4,3) with weight 0.5 give a centre of
                    // (4.75/1.5, 5.25/1.5) ≈ (3.17, 3.5).
                    group.X += (x + 0.5) * w;
                    group.Y += (y + 0.5) * w;
                    group.W += w;
                    group.Tiles++;
                    group.At.Add(new Point(x, y));
                    // Best starts at -1, so the first stamp always sets Colour, even a black one;
                    // after that, the brightest stamp's colour wins.
                    if (strength > group.Best) { group.Best = strength; group.Colour = colour; }
                }
            }

            var list = new System.Collections.Generic.List<LightSource>(groups.Count);
            foreach (var kv in groups)
            {
                var group = kv.Value;
                var center = new Vector2((float)(group.X / group.W), (float)(group.Y / group.W));
                // The radius is the farthest tile centre from the weighted centre; in the example
                // above, (4.5,3.5) lies ≈1.33 away. A group with a single tile gets 0.
                float reach = 0f;
                foreach (var p in group.At)
                    reach = Math.Max(reach, Vector2.Distance(center, new Vector2(p.X + 0.5f, p.Y + 0.5f)));
                list.Add(new LightSource { Id = kv.Key, Center = center, Radius = reach, Color = group.Colour, Darkens = group.Darkens, Tiles = group.Tiles });
            }
            // Read-only because the same list instance is handed out again from the cache.
            return list.AsReadOnly();
        }
        private sealed class Cached
        {
            public System.Collections.Generic.IList<LightSource> List;
            public System.Diagnostics.Stopwatch At;
        }

        private sealed class LightGroup
        {
            public double X, Y, W;
            public float Best = -1f;
            public Color Colour;
            public bool Darkens;
            public int Tiles;
            public System.Collections.Generic.List<Point> At = new System.Collections.Generic.List<Point>();
        }
        /// <summary>
        /// Whether gameLightingHandler is currently in Modify.
        /// </summary>
        private static bool listening;

        /// <summary>
        /// Changes Modify only when the wanted state differs from the current one, so repeated
        /// calls never add the handler twice.
        /// </summary>
        private static void Listen()
        {
            bool want = requests.Any;
            if (want == listening) return;
            listening = want;
            if (want) Modify.Add("UnderRailWorks", gameLightingHandler, HookOrder.First);
            else { Modify.Remove(gameLightingHandler); strength = 1f; }
        }

        private static void GameLightingOn(ObjectLight light)
        {
            // Lights out of sight, and every light once the strength reaches 1, keep their colour.
            if (!light.InSight || strength >= 1f) return;
            // Lerp from white: at strength 0.25, grey (100,100,100) becomes about (216,216,216),
            // and at 0 every in-sight light is white.
            light.Color = Color.Lerp(Color.White, light.Color, strength);
        }

        /// <summary>
        /// Runs once a frame: it rechecks Listen, then multiplies all callbacks into a fresh
        /// product; a callback that throws is reported through requests.Failed and leaves the
        /// product as it was.
        /// </summary>
        internal static void Frame()
        {
            Listen();
            Func<float>[] requested = requests.Snapshot;
            float strength = 1f;
            for (int i = 0; i < requested.Length; i++)
            {
                long at = requests.Starting();
                // A return of 2 counts as 1, and any return of 0 or less makes the whole product
                // 0.
                try { strength *= MathHelper.Clamp(requested[i](), 0f, 1f); requests.Succeeded(requested, i); }
                catch (Exception ex) { requests.Failed(requested, i, ex); }
                finally { requests.Done(requested, i, at); }
            }
            // Qualified because the local of the same name hides the static field.
            Lights.strength = strength;
        }

        private static readonly FieldInfo Stamps = typeof(ak1).GetField("d", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        public static readonly Hook<Action<ObjectLight>> Modify = new Hook<Action<ObjectLight>>("Lights.Modify");
        private static readonly Hook<Func<float>> requests = new Hook<Func<float>>("Lights.GameLighting");
        private static float strength = 1f;
        private static readonly Action<ObjectLight> gameLightingHandler = GameLightingOn;
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<aud, Cached> cache = new System.Runtime.CompilerServices.ConditionalWeakTable<aud, Cached>();
        /// <summary>
        /// Called from the postfix for every object light; it returns before touching anything when
        /// Modify is empty. Handlers run in order, each seeing the Color the previous one left, and
        /// a handler that throws keeps whatever it had already set.
        /// </summary>
        internal static void Light(b0b thing, bool inSight, ref Color light)
        {
            var hook = Modify;
            if (!hook.Any) return;
            // The one static ObjectLight is reused for every call rather than allocated.
            var light2 = lightArgs;
            light2.Object = new MapObject(thing);
            light2.InSight = inSight;
            light2.Color = light;
            Action<ObjectLight>[] methods = hook.Snapshot;
            for (int i = 0; i < methods.Length; i++)
            {
                long at = hook.Starting();
                try { methods[i](light2); hook.Succeeded(methods, i); }
                catch (Exception ex) { hook.Failed(methods, i, ex); }
                finally { hook.Done(methods, i, at); }
            }
            light = light2.Color;
            // Cleared so the shared args object does not keep the last thing reachable between
            // calls.
            light2.Object = default(MapObject);
        }

        private static readonly ObjectLight lightArgs = new ObjectLight();
    }

    /// <summary>
    /// Mods may change only Color; Object and InSight are set by Light before each handler runs.
    /// </summary>
    public sealed class ObjectLight
    {
        internal ObjectLight() { }
        public MapObject Object { get; internal set; }
        public bool InSight { get; internal set; }
        public Color Color { get; set; }
    }

    internal static class LightsHooks
    {
        /// <summary>
        /// Finds the instance method a on a7m taking (b0b, bool) and returning Color, and postfixes
        /// it with Lit; if the method is not found, setup throws instead of running without the
        /// hook.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            var method = typeof(a7m).GetMethod(
                "a",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new[] { typeof(b0b), typeof(bool) },
                null);
            if (method == null || method.ReturnType != typeof(Color))
                throw new MissingMethodException("a7m.a(b0b, bool) -> Color (a thing's light)");
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(LightsHooks).GetMethod("Lit", BindingFlags.Static | BindingFlags.NonPublic)));
        }

        /// <summary>
        /// Harmony binds the arguments by position to __0 and __1 and the return value to __result
        /// by reference, so what Light writes there becomes the method's result; exceptions go to
        /// PatchGuard.Failed instead of into the game's method.
        /// </summary>
        private static void Lit(b0b __0, bool __1, ref Color __result)
        {
            try { Lights.Light(__0, __1, ref __result); }
            catch (Exception ex) { PatchGuard.Failed("Lights.Light", ex); }
        }
    }
}
