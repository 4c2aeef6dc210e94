/*
 * Calls native macOS frameworks to check or request screen recording permission and to check
 * accessibility trust, and opens a System Settings privacy pane through the open command.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace PriraRen.Helpers;

public static class MacPermissionsService
{
    /// <summary>
    /// I1 marshals the native one-byte Boolean result, since the default four-byte bool marshaling
    /// would not match it.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CGPreflightScreenCaptureAccess();

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CGRequestScreenCaptureAccess();

    [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool AXIsProcessTrusted();

    public static bool HasScreenRecordingPermission()
    {
        return CGPreflightScreenCaptureAccess();
    }

    public static void RequestScreenRecordingPermission()
    {
        // The native result is discarded, so callers learn the outcome only by calling
        // HasScreenRecordingPermission afterwards.
        CGRequestScreenCaptureAccess();
    }

    public static bool HasAccessibilityPermission()
    {
        return AXIsProcessTrusted();
    }

    public static void OpenSystemSettings(string privacySection)
    {
        // For example, privacySection "ScreenCapture" gives a URL ending in
        // ?Privacy_ScreenCapture.
        string url = $"x-apple.systempreferences:com.apple.preference.security?Privacy_{privacySection}";
        var startInfo = new ProcessStartInfo
        {
            FileName = "open",
            Arguments = url,
            UseShellExecute = true
        };
        Process.Start(startInfo);
    }
}
