using System;

namespace Branelor.ValveControl.Annotations
{
    /// <summary>
    /// Specify what is considered to be used implicitly when marked
    /// with <see cref="MeansImplicitUseAttribute"/> or <see cref="UsedImplicitlyAttribute"/>
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Default covers access, assignment and construction through a fixed constructor
        /// signature, so it equals 7.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

        /// <summary>Indicates implicit access to the target (read/get, call methods, for delegates also invocation)</summary>
        Access = 1,

        /// <summary>Indicates implicit assignment or initialization of the target (write/set value, property initializer
        /// in object initializer is allowed at the moment)</summary>
        Assign = 2,

        /// <summary>
        /// Indicates implicit instantiation of a type with fixed constructor signature. 
        /// That means any unused constructor parameters won't be reported as such.
        /// </summary>
        InstantiatedWithFixedConstructorSignature = 4,

        /// <summary>
        /// Indicates implicit instantiation of a type. 
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 8,
    }
}
