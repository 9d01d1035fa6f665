/*
 * Creates one random GUID when the class is first used and keeps it, along with its 32-digit
 * hyphenless string form.
 */
using System;

namespace MosswartMassacre
{
    internal static class SessionInfo
    {
        internal static readonly Guid Guid = Guid.NewGuid();
        internal static readonly string GuidString = Guid.ToString("N");
    }
}
