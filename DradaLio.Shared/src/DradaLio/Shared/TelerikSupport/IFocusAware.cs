/*
 * Settable focus flag, paired with an event for implementers to raise on change.
 */
using System;

namespace DradaLio.Shared.TelerikSupport
{
    public interface IFocusAware
    {
        event EventHandler HasFocusChanged;

        bool HasFocus { get; set; }
    }
}
