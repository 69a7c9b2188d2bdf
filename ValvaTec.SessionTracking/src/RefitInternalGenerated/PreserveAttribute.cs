/*
 * Declares an internal, sealed marker attribute for types and their members; it holds two boolean
 * flags and has no behavior of its own.
 */
using System;

namespace ValvaTec.SessionTracking.RefitInternalGenerated {

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [AttributeUsage (
        AttributeTargets.Class |
        AttributeTargets.Struct |
        AttributeTargets.Enum |
        AttributeTargets.Constructor |
        AttributeTargets.Method |
        AttributeTargets.Property |
        AttributeTargets.Field |
        AttributeTargets.Event |
        AttributeTargets.Interface |
        AttributeTargets.Delegate)]
    sealed class PreserveAttribute : System.Attribute {
        /// <summary>
        /// Being public fields, both can be set as named arguments, e.g. [Preserve(AllMembers =
        /// true)]; unset, they stay false.
        /// </summary>
        public bool AllMembers;
        public bool Conditional;
    }
}
