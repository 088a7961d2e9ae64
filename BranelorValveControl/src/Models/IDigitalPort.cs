/*
 * Describes a digital port by label, index and a validity flag.
 */
using System;

namespace Branelor.ValveControl.Models
{
    public interface IDigitalPort
    {
        string Label { get; }
        int Index { get; }
        bool IsValid { get; }
    }
}
