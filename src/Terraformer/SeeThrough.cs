using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Terraformer
{
    /// <summary>
    /// The settings for drawing the line and the measure lines where they are behind the ground,
    /// as set through <see cref="Settings.SeeThroughGround"/>.
    /// </summary>
    internal static class SeeThrough
    {
        /// <summary>The shader the material is built from.</summary>
        internal const string ShaderName = "Hidden/Internal-Colored";

        /// <summary>The depth test for the part in front.</summary>
        internal const CompareFunction FrontTest = CompareFunction.LessEqual;

        /// <summary>The depth test for the part behind.</summary>
        internal const CompareFunction BehindTest = CompareFunction.Greater;

        /// <summary>Not to write depth at all.</summary>
        internal const int ZWrite = 0;

        /// <summary>
        /// The alpha the part behind is drawn at.
        /// </summary>
        internal const float BehindAlpha = 0.45f;

        /// <summary>The render queue the part behind is drawn in.</summary>
        internal const int BehindQueue = 3100;

        /// <summary>
        /// <see cref="BlendMode.SrcAlpha"/> as the source blend.
        /// </summary>
        internal const BlendMode SourceBlend = BlendMode.SrcAlpha;

        /// <summary>
        /// <see cref="BlendMode.OneMinusSrcAlpha"/> as the destination blend.
        /// </summary>
        internal const BlendMode DestinationBlend = BlendMode.OneMinusSrcAlpha;

        /// <summary>
        /// <see cref="CullMode.Off"/> — both faces are drawn.
        /// </summary>
        internal const CullMode Cull = CullMode.Off;

        /// <summary>Whether the shader was found and has every property this needs.</summary>
        /// <param name="shaderFound">Whether the game has a Hidden/Internal-Colored to copy from.</param>
        /// <param name="hasProperty">Whether a material carrying one has a property.</param>
        internal static bool Usable(bool shaderFound, Func<string, bool> hasProperty)
        {
            // A missing shader or a missing property check makes the drawing unusable, so nothing
            // behind the ground is drawn.
            if (!shaderFound || hasProperty == null)
            {
                return false;
            }

            // Every property in Properties must be there; one missing makes the shader unusable.
            foreach (string name in Properties)
            {
                if (!hasProperty(name))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Whether the part behind the ground is drawn.</summary>
        internal static bool BehindShows(bool usable, bool settingOn, bool lineShown)
            => usable && settingOn && lineShown;

        /// <summary>The material properties the shader must have.</summary>
        internal static readonly string[] Properties = { "_ZTest", "_ZWrite", "_Color", "_SrcBlend", "_DstBlend", "_Cull" };
    }
}
