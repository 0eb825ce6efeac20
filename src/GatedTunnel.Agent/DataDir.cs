using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using GatedTunnel.Core;

namespace GatedTunnel.Agent;

public static class DataDir
{
    public const string DirName = Brand.DataDirName;

    /// State here outlives the per-user cache directory and reaches every logged-in user.
    public static string Default() => OperatingSystem.IsMacOS()
        ? Path.Combine("/Library/Application Support", DirName)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DirName);

    public static string Logs(string dataDir) => Path.Combine(dataDir, "logs");

    /// <summary>Where an accepted self-upgrade stages its package and its helper's log.</summary>
    public static string Update(string dataDir) => Path.Combine(dataDir, "update");

    public static string SingBoxExe(string dataDir) => Path.Combine(dataDir,
        OperatingSystem.IsWindows() ? "sing-box.exe" : "sing-box");

    public static string Config(string dataDir) => Path.Combine(dataDir, "config.json");

    public static string Run(string dataDir) => Path.Combine(dataDir, "run.json");

    /// <summary>
    /// Created world-traversable so the per-user app can reach what it needs inside, but
    /// user-<i>write</i>-free so nobody else can plant or replace anything inside.
    /// </summary>
    public static void Ensure(string dataDir)
    {
        // All three directories exist before any ownership or mode change, so every stamp below
        // has a path to act on. CreateDirectory leaves an existing directory as it is.
        Directory.CreateDirectory(dataDir);
        Directory.CreateDirectory(Logs(dataDir));
        Directory.CreateDirectory(Update(dataDir));

        if (!OperatingSystem.IsWindows())
        {
            // When the service runs as root these become root:root first, so the owner-write bit
            // in the modes below belongs to root.
            Posix.Own(dataDir);
            Posix.Own(Logs(dataDir));
            Posix.Own(Update(dataDir));

            File.SetUnixFileMode(dataDir, Posix.Dir755);
            File.SetUnixFileMode(Logs(dataDir), Posix.Dir755);

            // The helper's directory is root-only like the store: the binary it
            // launches and the log it writes must not be replaceable by another
            // user. Restamp the exact path the installer created—never "whatever
            // is there", and never a recursive chmod that could widen a planted
            // directory here.
            RestrictDirToSystem(Update(dataDir));
            return;
        }

        var di = new DirectoryInfo(dataDir);
        var acl = di.GetAccessControl();
        // Protecting without preserving inheritance drops every rule inherited from the parent
        // folder. The loop then clears the explicit rules, so only the three added below remain.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (FileSystemAccessRule r in acl.GetAccessRules(true, false, typeof(SecurityIdentifier)))
            acl.RemoveAccessRule(r);

        var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        acl.AddAccessRule(new FileSystemAccessRule(
            Sid(WellKnownSidType.LocalSystemSid), FileSystemRights.FullControl,
            inherit, PropagationFlags.None, AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(
            Sid(WellKnownSidType.BuiltinAdministratorsSid), FileSystemRights.FullControl,
            inherit, PropagationFlags.None, AccessControlType.Allow));
        // Users get read and execute, inherited by new files and folders, so the per-user app can
        // read inside. No write, delete or permission-change right is granted.
        acl.AddAccessRule(new FileSystemAccessRule(
            Sid(WellKnownSidType.BuiltinUsersSid), FileSystemRights.ReadAndExecute,
            inherit, PropagationFlags.None, AccessControlType.Allow));
        di.SetAccessControl(acl);

        // The update directory gets its own protected DACL. This keeps out the Users read it would
        // otherwise inherit from the rules just set.
        RestrictDirToSystem(Update(dataDir));
    }

    /// <summary>
    /// Reclaims a directory for SYSTEM and Administrators full control, nobody else
    /// mentioned. The self-upgrade helper runs elevated out of it, so it is restamped
    /// rather than trusted to be that way already.
    /// </summary>
    public static void RestrictDirToSystem(string dir)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Mode 700 is owner only, which is root once Ensure has run Own as root.
            File.SetUnixFileMode(dir, Posix.Dir700);
            return;
        }
        var di = new DirectoryInfo(dir);
        var acl = di.GetAccessControl();
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (FileSystemAccessRule r in acl.GetAccessRules(true, false, typeof(SecurityIdentifier)))
            acl.RemoveAccessRule(r);
        // Container and object inherit carry both grants down to everything staged inside, since
        // files created here get no rules of their own.
        var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        acl.AddAccessRule(new FileSystemAccessRule(
            Sid(WellKnownSidType.LocalSystemSid), FileSystemRights.FullControl,
            inherit, PropagationFlags.None, AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(
            Sid(WellKnownSidType.BuiltinAdministratorsSid), FileSystemRights.FullControl,
            inherit, PropagationFlags.None, AccessControlType.Allow));
        di.SetAccessControl(acl);
    }

    /// <summary>
    /// Locks a file the same way <see cref="RestrictDirToSystem"/> locks a directory: SYSTEM
    /// and Administrators only. The enrolment token is a secret that an inherited-DACL
    /// file (%ProgramData% grants Users read) would leave readable by any account.
    /// </summary>
    public static void RestrictToSystem(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Mode 600 gives owner read and write, no execute, and nothing for group or others.
            File.SetUnixFileMode(path, Posix.File600);
            return;
        }

        var fi = new FileInfo(path);
        var acl = fi.GetAccessControl();
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (FileSystemAccessRule r in acl.GetAccessRules(true, false, typeof(SecurityIdentifier)))
            acl.RemoveAccessRule(r);
        // Files have no children, so these rules carry no inheritance flags.
        acl.AddAccessRule(new FileSystemAccessRule(
            Sid(WellKnownSidType.LocalSystemSid), FileSystemRights.FullControl,
            AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(
            Sid(WellKnownSidType.BuiltinAdministratorsSid), FileSystemRights.FullControl,
            AccessControlType.Allow));
        fi.SetAccessControl(acl);
    }

    /// <summary>
    /// Writes a file that is locked as <see cref="RestrictToSystem"/> locks one from the moment it
    /// exists, so no other account can open it while the secret goes in. A copy left by an earlier
    /// run is removed first, since a file that already exists keeps the access it had.
    /// </summary>
    public static void WriteRestricted(string path, byte[] bytes)
    {
        File.Delete(path);
        using var file = OperatingSystem.IsWindows()
            ? new FileInfo(path).Create(FileMode.CreateNew, FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, SystemOnlyFile())
            : new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = Posix.File600 });
        file.Write(bytes);
    }

    /// <summary>The DACL <see cref="RestrictToSystem"/> gives a file, for a file created with it.</summary>
    [SupportedOSPlatform("windows")]
    private static FileSecurity SystemOnlyFile()
    {
        var acl = new FileSecurity();
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        acl.AddAccessRule(new FileSystemAccessRule(
            Sid(WellKnownSidType.LocalSystemSid), FileSystemRights.FullControl, AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(
            Sid(WellKnownSidType.BuiltinAdministratorsSid), FileSystemRights.FullControl, AccessControlType.Allow));
        return acl;
    }

    /// <summary>
    /// True when a non-administrative account can modify entries here. <see cref="Ensure"/>
    /// grants such accounts read only, so anything this finds was put there by something
    /// else—which is what a planted directory looks like.
    /// </summary>
    public static bool IsUserWritable(string dir)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Group or world writable is enough on its own. Otherwise the owner
            // decides: an owner other than root counts as a user.
            var mode = File.GetUnixFileMode(dir);
            // Any group or other write bit is enough, whoever the owner is.
            if ((mode & (UnixFileMode.GroupWrite | UnixFileMode.OtherWrite)) != 0) return true;
            // OwnerOf returns -1 when stat fails, which also counts as writable. Off macOS it
            // returns 0, so there only the mode bits decide.
            return Posix.OwnerOf(dir) != 0;
        }

        var acl = new DirectoryInfo(dir).GetAccessControl();
        var nonAdmin = new[]
        {
            Sid(WellKnownSidType.BuiltinUsersSid),
            Sid(WellKnownSidType.AuthenticatedUserSid),
            Sid(WellKnownSidType.WorldSid),
            Sid(WellKnownSidType.InteractiveSid),
        };
        // CreateFiles shares its value with WriteData, and AppendData with CreateDirectories. So
        // this also catches writing into existing files and making subfolders.
        const FileSystemRights Dangerous =
            FileSystemRights.CreateFiles | FileSystemRights.AppendData |
            FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete |
            FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

        // Inherited rules are read as well as explicit ones, since a right inherited from a parent
        // is just as usable. Only allow rules are weighed.
        foreach (FileSystemAccessRule r in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (r.AccessControlType != AccessControlType.Allow) continue;
            // The cast holds because the rules were requested as SecurityIdentifier above.
            if (!nonAdmin.Contains((SecurityIdentifier)r.IdentityReference)) continue;
            if ((r.FileSystemRights & Dangerous) != 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Every caller reaches this only inside an OperatingSystem.IsWindows branch.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static SecurityIdentifier Sid(WellKnownSidType t) => new(t, null);

    /// <summary>
    /// POSIX mode bits and ownership the service writes with.
    /// </summary>
    private static class Posix
    {
        public const UnixFileMode Dir755 =
            UnixFileMode.UserRead  | UnixFileMode.UserWrite  | UnixFileMode.UserExecute |
            UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
            UnixFileMode.OtherRead | UnixFileMode.OtherExecute;

        public const UnixFileMode Dir700 = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

        public const UnixFileMode File600 = UnixFileMode.UserRead | UnixFileMode.UserWrite;

        [DllImport("libc")] private static extern uint geteuid();
        [DllImport("libc", SetLastError = true)]
        private static extern int chown(string path, uint owner, uint group);

        public static void Own(string path)
        {
            // Running as root already: anything created here was root's to give.
            if (geteuid() == 0) chown(path, 0, 0);
        }

        /// <summary>
        /// The owner of an existing path, or -1 when stat(2) fails. Only the macOS
        /// layout is read, where the owner sits at byte 16; on other unixes this
        /// reports root.
        /// </summary>
        public static unsafe int OwnerOf(string path)
        {
            if (!OperatingSystem.IsMacOS()) return 0;
            byte* buf = stackalloc byte[256];
            if (stat(path, buf) != 0) return -1;
            return *(int*)(buf + 16);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern unsafe int stat(string path, byte* buf);
    }
}
