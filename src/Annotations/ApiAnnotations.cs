/*
 * Declares attribute metadata only: several flag enums and one attribute, with no logic. Flag
 * members combine by bitwise OR, so each composite equals the OR of its bits.
 */
using System;
namespace ActOutlookAddIn.Annotations
{
    public enum AssertionConditionType
    {
        IS_TRUE = 0,
        IS_FALSE = 1,
        IS_NULL = 2,
        IS_NOT_NULL = 3
    }

    [Flags]
    public enum CollectionAccessType
    {
        None,
        Read = 1,
        ModifyExistingContent = 2,
        /// <summary>
        /// 6 sets bit 2 (ModifyExistingContent) plus bit 4, which has no name of its own.
        /// </summary>
        UpdatedContent = 6
    }
    
    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Evaluates to 7 (1 | 2 | 4); InstantiatedNoFixedConstructorSignature (8) is left out.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
        Access = 1,
        Assign = 2,
        InstantiatedWithFixedConstructorSignature = 4,
        InstantiatedNoFixedConstructorSignature = 8
    }

    [Flags]
    public enum ImplicitUseTargetFlags
    {
        Default = Itself,
        Itself = 1,
        Members = 2,
        WithMembers = Itself | Members
    }

    /// <summary>
    /// Marks the method that raises PropertyChanged with the name of the property that changed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}
