/*
 * Declares hooks to snapshot state, register an install, and remove one by directory.
 */
using System;

namespace IxteTix.Setup
{
    public interface IIntegration
    {
        Action Snapshot();
        void Register(string directory, PackageManifest manifest, long bytes);
        void Remove(string directory);
    }
}
