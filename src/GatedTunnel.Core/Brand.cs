namespace GatedTunnel.Core;

/// <summary>
/// The single source of truth for the visible identity: every name below is the
/// part a user can see in Settings → Apps, Task Manager, the log folder, the
/// installer, or an update check.
/// </summary>
public static class Brand
{
    public const string Product = "DallefenConnect";
    public const string Company = "Dallefen";

    /// <summary>The GUI process and its binary.</summary>
    public const string GuiAssembly = Product;
    public const string GuiExe = Product + ".exe";

    /// <summary>What an administrator's <c>sc stop</c> names.</summary>
    public const string ServiceName = Product;

    /// <summary>The folder name under <c>%ProgramData%</c>.</summary>
    public const string DataDirName = Product;

    /// <summary>
    /// Windows lets only an administrator's process create a pipe under this prefix, so only an
    /// elevated process can serve this name.
    /// </summary>
    public const string PipeName = @"ProtectedPrefix\Administrators\" + Product;
    /// <summary>
    /// Local\ scopes the mutex and the event to the logon session, so each signed-in user gets one
    /// GUI instance.
    /// </summary>
    public const string InstanceMutex = @"Local\" + Product + ".Gui";
    public const string ShowEvent = @"Local\" + Product + ".Gui.Show";

    /// <summary>The installer and the update feed it is downloaded from.</summary>
    public const string InstallerFileName = Product + "-Setup.msi";
    /// <summary>
    /// These are spelled out in lowercase rather than built from Product, so a rename must change
    /// them by hand.
    /// </summary>
    public const string UpdateFeedBase = "/update/dallefenconnect";
    public const string UpdateFeedPath = "/update/dallefenconnect/win";
    public const string UpdateInstallerPath = UpdateFeedPath + "/installer";

    /// <summary>The file name prefix of an exported log bundle.</summary>
    public const string LogExportPrefix = "dallefenconnect-logs-";

    /// <summary>Shared so a notification, a tray label and a Settings button
    /// cannot drift apart.</summary>
    public const string SitesNoun = "your Dallefen sites";
}
