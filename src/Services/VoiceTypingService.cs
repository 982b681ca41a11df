using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace QuataLix.Services;

/// <summary>What stands between the chat's microphone button and Windows voice typing.</summary>
public enum VoiceTypingAvailability
{
    Available,
    /// <summary>Windows' online speech recognition setting is off; voice typing needs it.</summary>
    OnlineSpeechDisabled,
    /// <summary>A group policy turns speech input off; the user cannot change it.</summary>
    BlockedByPolicy
}

/// <summary>
/// Windows voice typing (Win+H), which writes into whichever control has focus, and the online
/// speech recognition setting it depends on.
/// </summary>
public static class VoiceTypingService
{
    private const string OnlineSpeechKey = @"Software\Microsoft\Speech_OneCore\Settings\OnlineSpeechPrivacy";
    private const string SpeechPolicyKey = @"SOFTWARE\Policies\Microsoft\InputPersonalization";

    private const byte VK_LWIN = 0x5B;
    private const byte VK_H = 0x48;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

    public static VoiceTypingAvailability CheckAvailability()
    {
        if (IsBlockedByPolicy()) return VoiceTypingAvailability.BlockedByPolicy;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(OnlineSpeechKey);
            return key?.GetValue("HasAccepted") is int accepted && accepted == 1
                ? VoiceTypingAvailability.Available
                : VoiceTypingAvailability.OnlineSpeechDisabled;
        }
        catch (Exception)
        {
            return VoiceTypingAvailability.OnlineSpeechDisabled;
        }
    }

    /// <summary>True when nothing the user can do in this session makes voice typing available.</summary>
    public static bool IsPermanentlyUnavailable() => !OperatingSystem.IsWindows() || IsBlockedByPolicy();

    /// <summary>Opens the voice typing panel (Win+H) for the focused control.</summary>
    public static bool TryLaunch()
    {
        try
        {
            keybd_event(VK_LWIN, 0, 0, UIntPtr.Zero);
            keybd_event(VK_H, 0, 0, UIntPtr.Zero);
            keybd_event(VK_H, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
            keybd_event(VK_LWIN, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>The display name of the current keyboard input language, or empty if unknown.</summary>
    public static string GetCurrentInputLanguageName()
    {
        try
        {
            return new Windows.Globalization.Language(
                Windows.Globalization.Language.CurrentInputMethodLanguageTag).DisplayName;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>Writes the current user's online speech recognition setting; throws when it cannot.</summary>
    public static void SetOnlineSpeechRecognitionEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(OnlineSpeechKey, writable: true);
        key.SetValue("HasAccepted", enabled ? 1 : 0, RegistryValueKind.DWord);
    }

    /// <summary>Turns online speech recognition on; true when voice typing is available afterwards.</summary>
    public static bool TryEnableOnlineSpeech()
    {
        try
        {
            SetOnlineSpeechRecognitionEnabled(true);
        }
        catch (Exception)
        {
            return false;
        }
        return CheckAvailability() == VoiceTypingAvailability.Available;
    }

    private static bool IsBlockedByPolicy()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(SpeechPolicyKey);
            return key?.GetValue("AllowInputPersonalization") is int allowed && allowed == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
