/*
 * Declares attributes that only mark code elements for static analysis and carry no logic of their
 * own. Only LocalizationRequired and BaseTypeRequired keep a value, and each is set once in a
 * constructor. The AttributeUsage on each class limits where it may be placed, so applying one to
 * another kind of element fails to compile.
 */
using System;

namespace Branelor.ValveControl.Annotations
{
    /// <summary>
    /// Can be placed on parameters only, and needs no arguments.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class InvokerParameterNameAttribute : Attribute
    {
        #region constructors

        public InvokerParameterNameAttribute()
        {
        }
        #endregion
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class LocalizationRequiredAttribute : Attribute
    {
        #region constructors

        /// <summary>
        /// The parameterless constructor chains to the bool one with true, so a bare use of this
        /// attribute leaves Required true.
        /// </summary>
        public LocalizationRequiredAttribute() : this(true)
        {
        }

        public LocalizationRequiredAttribute(bool required)
        {
            this.Required = required;
        }

        #endregion

        #region public properties

        /// <summary>
        /// Has a private setter, so it holds whatever value the constructor received.
        /// </summary>
        public bool Required { get; private set; }
        #endregion
    }

    /// <summary>
    /// Can be placed on classes, structs and interfaces, but not on members.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
    public sealed class CannotApplyEqualityOperatorAttribute : Attribute
    {
        #region constructors

        public CannotApplyEqualityOperatorAttribute()
        {
        }
        #endregion
    }

    /// <summary>
    /// Can be repeated on one class, and it is applied to its own declaration with
    /// typeof(Attribute).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    [BaseTypeRequired(typeof (Attribute))]
    public sealed class BaseTypeRequiredAttribute : Attribute
    {
        #region constructors

        /// <summary>
        /// baseType is stored as given; the NotNull mark informs analysis only, and the constructor
        /// does no null check.
        /// </summary>
        public BaseTypeRequiredAttribute([NotNull] Type baseType)
        {
            BaseType = baseType;
        }
        #endregion

        #region public properties

        [NotNull]
        public Type BaseType { get; private set; }
        #endregion
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class InstantHandleAttribute : Attribute
    {
        #region constructors

        public InstantHandleAttribute()
        {
        }
        #endregion
    }

    /// <summary>
    /// Can be placed on methods only, like SourceTemplate, and takes no arguments.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PureAttribute : Attribute
    {
        #region constructors

        public PureAttribute()
        {
        }
        #endregion
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SourceTemplateAttribute : Attribute
    {
        #region constructors

        public SourceTemplateAttribute()
        {
        }
        #endregion
    }

    /// <summary>
    /// Marks an element whose value may be null, so code analysis asks for a null check.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
                    AttributeTargets.Field | AttributeTargets.Delegate | AttributeTargets.Event)]
    public sealed class CanBeNullAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks an element whose value is never null.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
                    AttributeTargets.Field | AttributeTargets.Delegate | AttributeTargets.Event)]
    public sealed class NotNullAttribute : Attribute
    {
    }
}
