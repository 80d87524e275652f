/*
 * Declares internal nullable-annotation attributes in System.Runtime.CompilerServices and an
 * EmbeddedAttribute marker in Microsoft.CodeAnalysis. NullableAttribute holds an array of flag
 * bytes; NullableContextAttribute holds a single flag byte.
 */
namespace System.Runtime.CompilerServices {
    using System;
    using System.Runtime.CompilerServices;
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute {
        public readonly byte[]? NullableFlags;
        /// <summary>
        /// The single flag is wrapped in a one-element array, so NullableFlags has the same shape
        /// as with the array constructor.
        /// </summary>
        public NullableAttribute(byte flag) {
            NullableFlags = new byte[] { flag};
        }
        public NullableAttribute(byte[] flags) {
            this.NullableFlags = flags;
        }
    }
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute {
        public readonly byte Flag;
        public NullableContextAttribute(byte flag) {
            Flag = flag;
        }
    }
}
namespace Microsoft.CodeAnalysis
{
    using System;
    /// <summary>
    /// Marker attribute with no members.
    /// </summary>
    internal sealed class EmbeddedAttribute : Attribute
    { }
}
