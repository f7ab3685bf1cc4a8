using System;
using System.Windows.Forms;

namespace CropArchive
{
    public static class ClientUpdater
    {
        public const string DisplayVersion = "1.0.0";
        public static void CheckBackground() { throw new NotImplementedException("[settings]"); }
        public static void CheckManual(IWin32Window owner, Config cfg) { throw new NotImplementedException("[settings]"); }
        public static void ShowNotes(IWin32Window owner, Config cfg) { throw new NotImplementedException("[settings]"); }
    }
}
