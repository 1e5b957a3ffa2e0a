/*
 * Runs once when the module loads, before other code in it: points the Windows App SDK base
 * directory variable at the app's own folder, then forces that runtime library to load.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using System;
    internal class AutoInitialize
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void AccessWindowsAppSDK()
        {
            // Initialize the location of MICROSOFT.WINDOWSAPPRUNTIME.BASE.dll.
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", global::System.AppContext.BaseDirectory);
            // This call ensures that MICROSOFT.WINDOWSAPPRUNTIME.BASE.dll is loaded.  Make sure the dll is loading before
            // using of any Windows App SDK from refreg code from customers.
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }

    internal static class NativeMethods
    {
        [global::System.Runtime.InteropServices.DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
