/*
 * Provides scriptable fakes for the agent's machine API, sing-box runner and profile checker, plus
 * a manually advanced clock. Tests replace the public delegates to choose each answer and read the
 * counters to see how often each call was made. The runner keeps a fake process id and raises
 * Exited both when it is stopped and when a test calls Exit, so the code under test sees the same
 * event either way.
 */
using System.Text;
using GatedTunnel.Agent;

namespace GatedTunnel.Tests;

/// <summary>The machine API as a test scripts it; every call is counted.</summary>
public sealed class FakeApi : IMachineApi
{
    public const string Token = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// By default every answer is a healthy one: a valid token, an expiry 30 days out, and a
    /// profile that carries an ETag.
    /// </summary>
    public Func<EnrolResult> Enrol = () => new(Token, "uuid", DateTimeOffset.UtcNow.AddDays(30));
    public Func<DateTimeOffset> Renew = () => DateTimeOffset.UtcNow.AddDays(30);
    public Func<string?, ProfileFetch> Fetch = _ => Ok(SingBoxStandIn.Profile(1, 2));
    public Func<UpdateFeed?> Feed = () => null;
    public Func<string, byte[]> Download = _ => [];
    /// <summary>
    /// Each counter goes up on entry to its call, before the scripted delegate runs, so a delegate
    /// that throws is still counted.
    /// </summary>
    public int Enrols, Renewals, Fetches, Downloads;

    public static ProfileFetch Ok(string profile, string? etag = "\"e1\"") => new(ProfileOutcome.Ok, Encoding.UTF8.GetBytes(profile), etag);

    public Task<EnrolResult?> EnrolAsync(CancellationToken ct) { Enrols++; return Task.FromResult<EnrolResult?>(Enrol()); }
    public Task<DateTimeOffset> RenewAsync(string token, CancellationToken ct) { Renewals++; return Task.FromResult(Renew()); }
    public Task<ProfileFetch> FetchProfileAsync(string token, string? etag, CancellationToken ct) { Fetches++; return Task.FromResult(Fetch(etag)); }
    /// <summary>
    /// Throws for any caller, so a test path that reaches InfoAsync fails instead of getting a
    /// made-up answer.
    /// </summary>
    public Task<CredentialInfo> InfoAsync(string token, CancellationToken ct) => throw new NotSupportedException();
    public Task<UpdateFeed?> UpdateFeedAsync(int rolloutBucket, CancellationToken ct) => Task.FromResult(Feed());

    public Task DownloadInstallerAsync(string destPath, long expectedBytes, CancellationToken ct)
    {
        Downloads++;
        File.WriteAllBytes(destPath, Download(destPath));
        return Task.CompletedTask;
    }
}

/// <summary>sing-box as a test drives it: starts, stays up or exits, raises a TUN or not.</summary>
public sealed class FakeRunner : ISingBoxRunner
{
    /// <summary>
    /// Process ids start above 100 and grow by one on each start, so a restart shows up as a new
    /// id.
    /// </summary>
    int _next = 100;
    public int? Pid { get; private set; }
    public event Action<int, int>? Exited;
    public bool ExitsAtStart, TunComes = true;
    public int Starts;
    public string? LastConfig;

    public Task StartAsync(string configPath, string workDir, string logPath, CancellationToken ct)
    {
        Starts++;
        LastConfig = configPath;
        // With ExitsAtStart set, Pid stays null, so the process seems to have died before anyone
        // could observe it.
        Pid = ExitsAtStart ? null : ++_next;
        return Task.CompletedTask;
    }

    /// <summary>
    /// A stop reports exit code 137. The event fires only when a process was running, so stopping
    /// twice raises it once.
    /// </summary>
    public Task StopAsync(CancellationToken ct) { if (Pid is { } p) { Pid = null; Exited?.Invoke(p, 137); } return Task.CompletedTask; }
    /// <summary>
    /// Honours cancellation before answering, so a test can see the caller give up on the TUN wait.
    /// </summary>
    public Task<bool> WaitForTunAsync(string ipv4, TimeSpan timeout, CancellationToken ct) =>
        ct.IsCancellationRequested ? Task.FromCanceled<bool>(ct) : Task.FromResult(TunComes);
    public int KillStrays() => 0;

    /// <summary>The process ends on its own.</summary>
    public void Exit(int code) { var p = Pid!.Value; Pid = null; Exited?.Invoke(p, code); }
}

public sealed class FakeChecker : IProfileChecker
{
    public Func<string, string?> Verdict = _ => null;
    /// <summary>
    /// The verdict is given the file's text, not its path, so a test can reject a candidate by
    /// content; null means accepted.
    /// </summary>
    public Task<string?> CheckAsync(string path, CancellationToken ct) => Task.FromResult(Verdict(File.ReadAllText(path)));
}

public sealed class Clock
{
    /// <summary>
    /// Time moves only through Advance, so code reading this clock sees fixed, repeatable steps.
    /// </summary>
    public DateTimeOffset Now = DateTimeOffset.UtcNow;
    public void Advance(TimeSpan by) => Now += by;
}
