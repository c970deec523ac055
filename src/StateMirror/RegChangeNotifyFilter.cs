/*
 * Powers of two marked [Flags], so any of the four change kinds can be OR-ed into one filter.
 */
using System;

namespace StateMirror
{
    [Flags]
    public enum RegChangeNotifyFilter
    {		
        Key        = 1,
        Attribute  = 2,
        Value      = 4,
        Security   = 8
    };
}
