/*
 * Lets one mod call another mod's object through an interface the caller declares, so the two need
 * no shared type. For pairs each interface method with one public instance method of the object
 * and compiles a delegate per pair with expression trees. It then emits a sealed class that
 * implements the interface and forwards each call to the delegate at the same index. Finished
 * recipes and forwarders live in two weak tables, and all building happens under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace UnderRailWorks.Internal
{
    /// <summary>
    /// Deliver what another mod published under the name of an interface of its
    /// own design. <see cref="For"/> builds a small forwarder at runtime that
    /// mirrors the interface and hands each call to the object's real member,
    /// matched by name, parameter list, and return type (any two enums count as
    /// the same, and are passed on by their numbers). Anything that doesn't line
    /// up is reported once in the log and nothing is offered. Failures are
    /// cached, too, so a mismatch costs one look.
    /// </summary>
    internal static class ApiProxy
    {
        /// <summary>
        /// Holds either a built forwarder type with its delegate array or a Problem text, and For
        /// treats a non-null Problem as failure. The entries of Calls are in the same order as the
        /// list from Members.
        /// </summary>
        sealed class Recipe
        {
            internal Type Type;
            internal Func<object, object[], object>[] Calls;
            internal string Problem;
        }

        /// <summary>
        /// Keyed first by interface, then by target type. Both levels hold their keys weakly.
        /// </summary>
        static readonly ConditionalWeakTable<Type, ConditionalWeakTable<Type, Recipe>> recipes = new ConditionalWeakTable<Type, ConditionalWeakTable<Type, Recipe>>();
        /// <summary>
        /// Maps each target object to the forwarder made for each interface. Asking twice for the
        /// same object and interface returns the same instance.
        /// </summary>
        static readonly ConditionalWeakTable<object, ConditionalWeakTable<Type, object>> made = new ConditionalWeakTable<object, ConditionalWeakTable<Type, object>>();
        static readonly object gate = new object();
        /// <summary>
        /// Holds the interface's full name joined with the mod id by "|". A mismatch is therefore
        /// logged once per interface and mod, even when several objects fail.
        /// </summary>
        static readonly HashSet<string> told = new HashSet<string>();

        /// <summary>
        /// Returns null rather than throwing when the object doesn't fit. An exception from Make is
        /// turned into a Problem recipe, so it is cached like any mismatch. A null target throws,
        /// because it is used as a table key and GetType is called on it.
        /// </summary>
        internal static T For<T>(object target, string modId) where T : class
        {
            lock (gate)
            {
                // Remember the forwarders already made for this object and interface.
                ConditionalWeakTable<Type, object> pairs = made.GetOrCreateValue(target);
                object cached;
                if (pairs.TryGetValue(typeof(T), out cached)) return (T)cached;

                ConditionalWeakTable<Type, Recipe> byTarget = recipes.GetOrCreateValue(typeof(T));
                Recipe recipe;
                if (!byTarget.TryGetValue(target.GetType(), out recipe))
                {
                    try { recipe = Make(typeof(T), target.GetType()); }
                    catch (Exception ex) { recipe = new Recipe { Problem = ex.GetType().Name + ": " + ex.Message }; }
                    byTarget.Add(target.GetType(), recipe);
                }

                if (recipe.Problem != null)
                {
                    if (told.Add(typeof(T).FullName + "|" + modId))
                        Log.Write("mods: " + modId + "'s API (" + target.GetType().Name + ") doesn't fit " + typeof(T).FullName + " (" + typeof(T).Assembly.GetName().Name + "): " + recipe.Problem);
                    return null;
                }

                // The emitted constructor takes the object and then the delegate array, in that
                // order. Every forwarder built from one recipe shares the same Calls array.
                object proxy = Activator.CreateInstance(recipe.Type, target, recipe.Calls);
                pairs.Add(typeof(T), proxy);
                return (T)proxy;
            }
        }

        // methods declared by the interface, or by one it extends.
        static IEnumerable<MethodInfo> Members(Type iface)
        {
            // Calling GetMethods on an interface returns only its own methods, so the interfaces
            // it extends are added by hand and Distinct drops repeats. The order of this list
            // fixes each method's index in Calls and in the emitted code.
            return new[] { iface }.Concat(iface.GetInterfaces())
                .SelectMany(i => i.GetMethods()).Distinct();
        }

        static Recipe Make(Type iface, Type target)
        {
            if (!iface.IsInterface) return new Recipe { Problem = "only an interface can be matched (or the API's own type)" };
            if (!iface.IsVisible) return new Recipe { Problem = "the interface must be public (nested ones in public types)" };
            if (iface.IsGenericTypeDefinition) return new Recipe { Problem = "an open generic interface" };

            List<MethodInfo> wanted = Members(iface).ToList();
            MethodInfo[] have = target.GetMethods(BindingFlags.Public | BindingFlags.Instance);
            var calls = new Func<object, object[], object>[wanted.Count];
            var problems = new List<string>();

            for (int i = 0; i < wanted.Count; i++)
            {
                MethodInfo m = wanted[i];
                ParameterInfo[] ps = m.GetParameters();
                // Methods with ref or out parameters and generic methods are rejected before any
                // search, because the object[] argument array cannot carry them.
                if (m.IsGenericMethodDefinition || ps.Any(p => p.ParameterType.IsByRef))
                {
                    problems.Add(Describe(m) + " (generic or ref/out: not supported)");
                    continue;
                }

                List<MethodInfo> matches = have
                    .Where(o => o.Name == m.Name && !o.IsGenericMethodDefinition && Fits(o, m))
                    .ToList();
                // Loose matching can keep several overloads. For example, Get(EnumA) and
                // Get(EnumB) both fit an interface Get(EnumC), since any two enums count as the
                // same. Only those with exactly the interface's parameter types then stay. If none
                // has them, the count falls to zero and the method is reported missing.
                if (matches.Count > 1)
                    matches = matches.Where(o => o.GetParameters().Select(p => p.ParameterType)
                        .SequenceEqual(ps.Select(p => p.ParameterType))).ToList();   // prefer ones with the identical signature

                if (matches.Count != 1)
                {
                    problems.Add(Describe(m) + (matches.Count == 0 ? " is missing" : " matches more than one"));
                    continue;
                }

                calls[i] = Invoker(matches[0], m);
            }

            // Every unmatched method is collected before returning, so the single log line in For
            // names them all. Calls is never used when a Problem is set, which is why its unfilled
            // slots do no harm.
            if (problems.Count > 0) return new Recipe { Problem = String.Join("; ", problems.ToArray()) };
            return new Recipe { Type = Emit(iface, wanted), Calls = calls };
        }

        static string Describe(MethodInfo m)
        {
            // Produces, for example, "Int32 Count(String)", using the short type names only.
            return m.ReturnType.Name + " " + m.Name + "(" + String.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name).ToArray()) + ")";
        }

        static bool Same(Type theirs, Type mine)
        {
            // any two enums are taken as the same, since they are passed on by their numbers.
            return theirs == mine || (theirs.IsEnum && mine.IsEnum);
        }

        // whether theirs can be driven by mine: same parameter types, and the same kind of "nothing" or a return that fits.
        static bool Fits(MethodInfo theirs, MethodInfo mine)
        {
            // Parameter types must be identical or both enums, with no widening, so a long
            // parameter does not fit an int one. The return may be narrower than the interface's:
            // returning string fits a wanted object, but void matches only void.
            ParameterInfo[] a = theirs.GetParameters(), b = mine.GetParameters();
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i].ParameterType.IsByRef || !Same(a[i].ParameterType, b[i].ParameterType)) return false;
            if (mine.ReturnType == typeof(void)) return theirs.ReturnType == typeof(void);
            return Same(theirs.ReturnType, mine.ReturnType) || (mine.ReturnType.IsAssignableFrom(theirs.ReturnType) && theirs.ReturnType != typeof(void));
        }

        // null comes back as null; an enum of another type is turned into the wanted enum with the same number.
        public static object Convert(object value, Type to)
        {
            // ToInt64 reads the source enum's number and Enum.ToObject builds the wanted enum from
            // it. A value numbered 2 becomes number 2 of the other type, whether or not that
            // number has a name there.
            if (value != null && to.IsEnum && value.GetType().IsEnum && value.GetType() != to)
                return Enum.ToObject(to, System.Convert.ToInt64(value));
            return value;
        }

        // One compiled forwarder per (interface method, object member) pair. It converts enums on the way in and out again.
        static Func<object, object[], object> Invoker(MethodInfo theirs, MethodInfo mine)
        {
            ParameterExpression target = Expression.Parameter(typeof(object), "target");
            ParameterExpression args = Expression.Parameter(typeof(object[]), "args");
            // Convert is looked up by name with public static binding. Renaming it or making it
            // non-public would make conv null and break every forwarder.
            MethodInfo conv = typeof(ApiProxy).GetMethod("Convert", BindingFlags.Public | BindingFlags.Static);

            // Each argument is read from args by position, passed through Convert with the matched
            // method's parameter type, and then cast to that type. For value types the cast is an
            // unbox, so a null in such a slot throws.
            Expression[] pass = theirs.GetParameters()
                .Select((p, i) => (Expression)Expression.Convert(
                    Expression.Call(conv, Expression.ArrayIndex(args, Expression.Constant(i)), Expression.Constant(p.ParameterType, typeof(Type))),
                    p.ParameterType))
                .ToArray();
            // The object is cast to the matched method's declaring type, which holds because that
            // method came from the target's own GetMethods.
            Expression call = Expression.Call(Expression.Convert(target, theirs.DeclaringType), theirs, pass);

            // A void call yields null, so every delegate keeps the same object-returning shape.
            // Otherwise the result is boxed and converted to the interface's enum when both types
            // are enums.
            if (theirs.ReturnType == typeof(void))
                call = Expression.Block(call, Expression.Constant(null, typeof(object)));
            else
                call = Expression.Call(conv, Expression.Convert(call, typeof(object)), Expression.Constant(mine.ReturnType, typeof(Type)));

            return Expression.Lambda<Func<object, object[], object>>(call, target, args).Compile();
        }

        static Type Emit(Type iface, List<MethodInfo> wanted)
        {
            // The counter gives each dynamic assembly a unique name. It is only reached through
            // For, inside its lock.
            string name = "UnderRailWorks.ApiProxy" + (++count);
            // RunAndCollect lets the runtime unload the emitted assembly once nothing refers to it
            // anymore.
            AssemblyBuilder asm = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.RunAndCollect);
            ModuleBuilder module = asm.DefineDynamicModule(name);
            TypeBuilder type = module.DefineType("ApiProxy_" + iface.Name, TypeAttributes.Public | TypeAttributes.Sealed, typeof(object), new[] { iface });
            FieldBuilder target = type.DefineField("target", typeof(object), FieldAttributes.Private | FieldAttributes.InitOnly);
            FieldBuilder calls = type.DefineField("calls", typeof(Func<object, object[], object>[]), FieldAttributes.Private | FieldAttributes.InitOnly);

            ConstructorBuilder ctor = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new[] { typeof(object), typeof(Func<object, object[], object>[]) });
            ILGenerator il = ctor.GetILGenerator();
            // The constructor calls object's constructor first, then stores argument 1 into target
            // and argument 2 into calls.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(object).GetConstructor(Type.EmptyTypes));
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Stfld, target);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_2); il.Emit(OpCodes.Stfld, calls);
            il.Emit(OpCodes.Ret);

            MethodInfo invoke = typeof(Func<object, object[], object>).GetMethod("Invoke");
            for (int i = 0; i < wanted.Count; i++)
            {
                MethodInfo m = wanted[i];
                Type[] ps = m.GetParameters().Select(p => p.ParameterType).ToArray();
                // Each method is an explicit implementation: private, final, virtual, new slot and
                // named Interface.Method. Two interfaces with methods of the same name therefore
                // get distinct methods, and DefineMethodOverride binds each one to its interface
                // method.
                MethodBuilder mb = type.DefineMethod(m.DeclaringType.Name + "." + m.Name, MethodAttributes.Private | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot, m.ReturnType, ps);

                il = mb.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld, calls);
                // i is the same index Make used for calls[i], so each method reaches its own
                // delegate.
                il.Emit(OpCodes.Ldc_I4, i);
                il.Emit(OpCodes.Ldelem_Ref);
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld, target);
                il.Emit(OpCodes.Ldc_I4, ps.Length);
                il.Emit(OpCodes.Newarr, typeof(object));
                for (int j = 0; j < ps.Length; j++)
                {
                    il.Emit(OpCodes.Dup);
                    il.Emit(OpCodes.Ldc_I4, j);
                    // Argument 0 is this, so parameter j is at j + 1. Value types are boxed to fit
                    // the object[] array.
                    il.Emit(OpCodes.Ldarg, (short)(j + 1));
                    if (ps[j].IsValueType || ps[j].IsGenericParameter) il.Emit(OpCodes.Box, ps[j]);
                    il.Emit(OpCodes.Stelem_Ref);
                }
                il.Emit(OpCodes.Callvirt, invoke);
                if (m.ReturnType == typeof(void)) il.Emit(OpCodes.Pop);
                else il.Emit(OpCodes.Unbox_Any, m.ReturnType);
                il.Emit(OpCodes.Ret);

                type.DefineMethodOverride(mb, m);
            }
            return type.CreateType();
        }

        static int count;
    }
}
