using System;
using System.IO;

namespace ValnoMex.Tests
{
    // Les dossiers des tests qui passent par les remplaçants de stubs/.
    static class Dossiers
    {
        // stubs/, depuis tests/bin/Debug/net48.
        public static readonly string Stubs = Path.GetFullPath(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));

        public static string Temporaire()
        {
            string dossier = Path.Combine(Path.GetTempPath(), "valnomex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            return dossier;
        }
    }
}
