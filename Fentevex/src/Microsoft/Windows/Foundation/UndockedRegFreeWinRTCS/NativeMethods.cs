/*
 * Imports one native Windows App Runtime function, bound by its exact name with Unicode strings,
 * returning an int.
 */
using System.Runtime.InteropServices;
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal static class NativeMethods
{
  [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
  internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
