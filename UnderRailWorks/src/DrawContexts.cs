/*
 * Wraps cp9 and batch members reached by reflection: the device and resources fields, ending and
 * resuming the context's batch, beginning a game batch with an effect, and loading a cmk shader's
 * effect and setting its parameters. Every call goes through MethodInfo.Invoke, so a fault thrown
 * inside the game method arrives wrapped in a TargetInvocationException, and the argument arrays
 * must match each method's parameters in count and order.
 */
using System;
using System.Reflection;
using Microsoft.Xna.Framework.Graphics;

namespace UnderRailWorks {
    /// <summary>
    /// The drawing context, a <c>cp9</c>: its device, resources, and the
    /// operations a drawing uses on its batch.
    /// </summary>
    internal static class DrawContexts {
        static readonly FieldInfo DeviceField = typeof(cp9).GetField("c");
        static readonly FieldInfo ResourcesField = typeof(cp9).GetField("a");
        /// <summary>
        /// Both handles name a; the parameter type lists keep them apart, the empty one ending the
        /// batch and the RasterizerState one resuming it.
        /// </summary>
        static readonly MethodInfo EndMethod = typeof(cp9).GetMethod("a", Type.EmptyTypes);
        static readonly MethodInfo ResumeMethod = typeof(cp9).GetMethod("a", new[] { typeof(RasterizerState) });

        /// <summary>The batch's graphics device.</summary>
        public static GraphicsDevice Device(cp9 context) => (GraphicsDevice)DeviceField.GetValue(context);

        /// <summary>Ends the context's current batch.</summary>
        public static void EndBatch(cp9 context) => EndMethod.Invoke(context, null);

        /// <summary>Carries the batch on with the given rasterizer state.</summary>
        public static void ResumeBatch(cp9 context, RasterizerState rasterizer) => ResumeMethod.Invoke(context, new object[] { rasterizer });
        /// <summary>
        /// Found by name alone, so w3 must have no overload on ob; Begin passes its arguments in
        /// w3's parameter order.
        /// </summary>
        static readonly MethodInfo BeginMethod = typeof(ob).GetMethod("w3");
        /// <summary>
        /// d3 gets the context's resources object and the view; d4 below gets the effect, the
        /// caller's key and the view.
        /// </summary>
        static readonly MethodInfo ShaderMethod = typeof(cmk).GetMethod("d3");
        static readonly MethodInfo ParamsMethod = typeof(cmk).GetMethod("d4");

        /// <summary>Begins a batch on a game batch with the given states and
        ///   effect.</summary>
        public static void Begin(ob batch, SpriteSortMode sort, BlendState blend, SamplerState sampler,
            DepthStencilState depth, RasterizerState rasterizer, Effect effect) =>
            BeginMethod.Invoke(batch, new object[] { sort, blend, sampler, depth, rasterizer, effect });

        /// <summary>A shader's effect, loaded through the context's resources
        ///   for the view.</summary>
        public static Effect ShaderEffect(cmk shader, cp9 context, a7m view) =>
            (Effect)ShaderMethod.Invoke(shader, new object[] { ResourcesField.GetValue(context), view });

        /// <summary>Sets a shader's parameters on an effect under a key for the
        ///   view.</summary>
        public static void ShaderParameters(cmk shader, Effect effect, object key, a7m view) =>
            ParamsMethod.Invoke(shader, new object[] { effect, key, view });
    }
}
