namespace NeoZip.Services;

/// <summary>Fragt im Firmen-Build beim Start nach einem neueren Firmen-Theme.</summary>
public static class UpdateService
{
    /// <summary>
    /// Returns at once; the check runs on the thread pool, and only its report comes back to the
    /// window. The normal build does nothing.
    /// </summary>
    public static async void CheckOnStartup(MainWindow window)
    {
        if (!CompanyBranding.IsCompanyBuild) return;
        if (await Task.Run(() => CompanyBranding.CheckForUpdateAsync()) is { } version)
            window.StatusFlash($"Neuere Version {version} des Firmen-Themes geladen – sie gilt ab dem nächsten Start.");
    }
}
