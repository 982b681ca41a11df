namespace QuataLix.Services;

/// <summary>The running program's version.</summary>
public static class AppVersion
{
    public static Version Current { get; } = typeof(AppVersion).Assembly.GetName().Version ?? new Version(0, 0, 0);

    /// <summary>Major.minor.build, as the program shows it and the backend compares it.</summary>
    public static string DisplayString => Current.ToString(3);

    /// <summary>False when the program runs without a package identity (unpackaged).</summary>
    public static bool IsPackaged
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            try { return Windows.ApplicationModel.Package.Current != null; }
            catch (Exception) { return false; }
        }
    }
}

/// <summary>The user's autopilot consent, persisted through the settings.</summary>
public static class ComputerUseSettings
{
    private static ComputerUseConsent? _sessionConsent;

    /// <summary>SessionOnly is kept in memory alone; the other answers are saved.</summary>
    public static ComputerUseConsent Consent
    {
        get => _sessionConsent
            ?? (Enum.TryParse<ComputerUseConsent>(SettingsStore.GetString("computerUseConsent"), out var c) ? c : ComputerUseConsent.None);
        set
        {
            _sessionConsent = value == ComputerUseConsent.SessionOnly ? value : null;
            if (value != ComputerUseConsent.SessionOnly) SettingsStore.SaveString("computerUseConsent", value.ToString());
        }
    }

    /// <summary>A consent given for one session ends with that session.</summary>
    public static void ClearIfSessionOnly() => _sessionConsent = null;
}
