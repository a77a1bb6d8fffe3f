/*
 * On runtimes with major version 5 or later, patches every BinaryFormatter constructor so that
 * each new formatter gets a selector that handles System.Random. On save, Random is written under
 * its mscorlib name with inext, inextp and SeedArray. On load, a fresh Random is built and those
 * values are written into its runtime internals. Startup must run before the game creates
 * formatters, because only formatters constructed after patching get the selector.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Permissions;
using HarmonyLib;

namespace UnderRailWorks.Internal
{
    // On .NET 5 and later the game's saves still go through BinaryFormatter.
    // A surrogate writes and reads Random in the .NET Framework's form,
    // carrying its seed array and position across, so a loaded game
    // continues the saved sequence.
    public static class CoreCompat
    {
        /// <summary>
        /// Environment.Version reports 4.x on .NET Framework, so this is false there and Startup
        /// and FrameworkNames do nothing.
        /// </summary>
        public static readonly bool Active = Environment.Version.Major >= 5;
        internal const string Mscorlib = "mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";

        internal static void Startup()
        {
            if (!Active) return;

            try
            {
                // A throwing lookup: a missing formatter assembly lands in the catch and is
                // logged, and saves stay unpatched.
                var formatter = Type.GetType("System.Runtime.Serialization.Formatters.Binary.BinaryFormatter, System.Runtime.Serialization.Formatters", true);
                var harmony = new Harmony("UnderRailWorks.CoreCompat");
                var made = new HarmonyMethod(typeof(CoreCompat).GetMethod(nameof(Made), BindingFlags.Static | BindingFlags.NonPublic));
                foreach (var ctor in formatter.GetConstructors())
                    harmony.Patch(ctor, postfix: made);
                Log.Write("modern .NET " + Environment.Version + ": BinaryFormatter surrogates (Random) and .NET Framework type names on");
            }
            catch (Exception e) { Log.Error("modern .NET compatibility failed: " + e); }
        }

        // Chains our selector in front of whatever the formatter already
        // has, so the game's own surrogates still work.
        static void Made(object __instance)
        {
            try
            {
                var f = (IFormatter)__instance;
                // If the postfix runs again for the same formatter, this check stops our selector
                // from being stacked on itself.
                if (!(f.SurrogateSelector is Selector))
                    f.SurrogateSelector = new Selector(f.SurrogateSelector);
            }
            catch (Exception e) { PatchGuard.Failed("CoreCompat.Made", e); }
        }

        // Answers for Random only; everything else goes on to the next
        // selector.
        sealed class Selector : ISurrogateSelector
        {
            ISurrogateSelector next;
            public Selector(ISurrogateSelector next) { this.next = next; }
            public void ChainSelector(ISurrogateSelector selector) { next = selector; }
            public ISurrogateSelector GetNextSelector() { return next; }

            public ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector)
            {
                if (type == typeof(Random))
                {
                    // Reports itself as the answering selector, as the out parameter requires.
                    selector = this;
                    return RandomSurrogate.Instance;
                }
                if (next != null) return next.GetSurrogate(type, context, out selector);
                selector = null;
                return null;
            }
        }

        sealed class RandomSurrogate : ISerializationSurrogate
        {
            internal static readonly RandomSurrogate Instance = new RandomSurrogate();
            const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

            static readonly FieldInfo Impl = typeof(Random).GetField("_impl", Any);

            // Runtime internals behind Random's public surface.
            static FieldInfo Prng(object impl) { return impl == null ? null : impl.GetType().GetField("_prng", Any); }

            public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
            {
                var random = (Random)obj;
                var impl = Impl.GetValue(random);
                var pr = Prng(impl);
                // When this Random's implementation has no _prng, a new Random seeded from
                // random.Next() is saved in its place. That draws one value from the original, and
                // the saved sequence is the new one's.
                if (pr == null) { impl = Impl.GetValue(new Random(random.Next())); pr = Prng(impl); }
                var sr = pr.GetValue(impl);
                var srType = sr.GetType();
                // The type name System.Random in mscorlib matches the .NET Framework's own
                // serialized Random, so the stream reads back there too.
                info.FullTypeName = "System.Random";
                info.AssemblyName = Mscorlib;
                info.AddValue("inext", (int)srType.GetField("_inext", Any).GetValue(sr));
                info.AddValue("inextp", (int)srType.GetField("_inextp", Any).GetValue(sr));
                // Cloned so draws made after saving cannot change the array already handed to the
                // formatter.
                info.AddValue("SeedArray", ((int[])srType.GetField("_seedArray", Any).GetValue(sr)).Clone());
            }

            // Builds a seeded Random and puts the saved state into it.
            public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                // Seeded, so that its implementation is one whose _prng can take the loaded
                // fields; the seed itself is overwritten.
                var random = new Random(0);
                var impl = Impl.GetValue(random);
                var pr = Prng(impl);
                var sr = pr.GetValue(impl);
                var srType = sr.GetType();
                srType.GetField("_inext", Any).SetValue(sr, info.GetInt32("inext"));
                srType.GetField("_inextp", Any).SetValue(sr, info.GetInt32("inextp"));
                srType.GetField("_seedArray", Any).SetValue(sr, (int[])info.GetValue("SeedArray", typeof(int[])));
                // Writing the object back matters if the field holds a struct, because GetValue
                // then returns a boxed copy.
                pr.SetValue(impl, sr);
                return random;
            }
        }
    }
}
