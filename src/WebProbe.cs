using System;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.Core;

namespace ObraNor
{
    // Losgetrokken in eigen aanroep: de JIT laadt de WebView2-DLL pas binnen
    // deze methode, als AssemblyResolve al is ingesteld.
    internal static class WebProbe
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string RuntimeVersion(string loaderDir)
        {
            try { CoreWebView2Environment.SetLoaderDllFolderPath(loaderDir); }
            catch (InvalidOperationException) { /* al gezet */ }
            // The null arguments make it look up the installed runtime in the default locations.
            return CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
        }
    }
}
