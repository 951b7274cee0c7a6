/*
 * Declares assertion condition kinds and three flag enums. In the flag enums, each composite
 * member is the bitwise union of single bits.
 */
using System;

namespace Camera.Common.Annotations
{
    public enum AssertionConditionType
    {
        IS_TRUE = 0,
        IS_FALSE = 1,
        IS_NULL = 2,
        IS_NOT_NULL = 3,
    }

    [Flags]
    public enum CollectionAccessType
    {
        None = 0,
        Read = 1,
        ModifyExistingContent = 2,
        /// <summary>
        /// 6 is ModifyExistingContent (2) plus the 4 bit, which has no named member of its own.
        /// </summary>
        UpdatedContent = 6,
    }

    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// 7 is Access|Assign|InstantiatedWithFixedConstructorSignature (1|2|4) and leaves out the
        /// 8 bit.
        /// </summary>
        Default = 7,
        Access = 1,
        Assign = 2,
        InstantiatedWithFixedConstructorSignature = 4,
        InstantiatedNoFixedConstructorSignature = 8,
    }

    [Flags]
    public enum ImplicitUseTargetFlags
    {
        Default = 1,
        Itself = 1,
        Members = 2,
        /// <summary>
        /// 3 is Itself|Members, and Default shares the value 1 with Itself.
        /// </summary>
        WithMembers = 3,
    }
}
