/*
 * Severity levels, ordered from Verbose (0) to Fatal (5), one per ISimpleLogger method.
 */
using System;
using CyroTo.Abstractions;

namespace CyroTo.Events
{
    [Flags]
    public enum TraceType : int
    {
        Verbose = 0,
        Debug = 1,
        Information = 2,
        Warning = 3,
        Error = 4,
        Fatal = 5
    }

    
}
