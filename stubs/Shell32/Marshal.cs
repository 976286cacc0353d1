// Stand-in for the three System.Runtime.InteropServices.Marshal members that FileTagReader calls,
// compiled into SolreVia only when not building on Windows. Inside namespace SolreVia.Shell this
// type takes precedence over the imported one, so FileTagReader creates the managed Shell stand-in
// and has no COM reference count to release.
namespace SolreVia.Shell
{
    using System;

    internal static class Marshal
    {
        public static Type GetTypeFromCLSID(Guid clsid) =>
            clsid == new Guid("13709620-C279-11CE-A49E-444553540000") ? typeof(Shell32.ShellStandIn) : null;

        public static int ReleaseComObject(object o) => 0;

        public static int FinalReleaseComObject(object o) => 0;
    }
}
