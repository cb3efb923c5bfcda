/*
 * Compile-time constants for the base version and the full build version string.
 */
using System;

namespace IxteTix.Build
{
    static class ReleaseIdentity
    {
        internal const string BaseVersion = "0.1.0";
        internal const string Version = "0.1.0+20261126005400";
    }
}
