using System.Runtime.InteropServices;

namespace ScolarStore;

/// <summary>
/// Les quelques appels au système pour ramener une fenêtre au premier plan.
/// </summary>
internal static class Interop
{
    /// <summary>
    /// ShowWindow command that restores a minimized window before it is brought forward.
    /// </summary>
    public const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint hWnd, int nCmdShow);
}
