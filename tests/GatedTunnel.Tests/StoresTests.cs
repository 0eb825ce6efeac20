/*
 * Tests the small stores and helpers kept in a data directory. These are the credential and
 * wanted-connection files, the rollout bucket, the relaunch marker, log pruning, the file logger's
 * rolling and the data directory permission check. Each test works in its own temporary directory.
 * Tests write files by hand to see how the readers handle absent, malformed or out-of-range
 * contents.
 */
using GatedTunnel.Agent;
using Microsoft.Extensions.Logging;
using Xunit;

namespace GatedTunnel.Tests;

public class StoresTests
{
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void CredentialStoreTellsAbsentFromCorruptAndRefusesAMalformedToken()
    {
        var store = new CredentialStore(_dir);
        // A missing file reads as null, whereas a corrupt one throws.
        Assert.Null(store.Load());
        var c = new Credential(FakeApi.Token, "u", DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch);
        store.Save(c);
        Assert.Equal(c, store.Load());
        // The saved file is readable and writable by its owner only, mode 0600.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(store.Path));
        // Save checks the token format and rejects ABC with ArgumentException.
        Assert.Throws<ArgumentException>(() => store.Save(c with { AccessToken = "ABC" }));
        // An upper-cased token in the file fails Load with InvalidDataException, distinct from the
        // JsonException that unparsable JSON raises.
        File.WriteAllText(store.Path, File.ReadAllText(store.Path).Replace(FakeApi.Token, FakeApi.Token.ToUpperInvariant()));
        Assert.Throws<InvalidDataException>(() => store.Load());
        File.WriteAllText(store.Path, "{");
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => store.Load());
    }

    [Fact]
    public void WantedStoreReadsOnlyAConnectAsWanted()
    {
        var store = new WantedStore(_dir);
        Assert.False(store.Load());
        store.Save(true);
        Assert.True(store.Load());
        // Unreadable contents count as not wanted instead of throwing.
        File.WriteAllText(store.Path, "garbage");
        Assert.False(store.Load());
    }

    [Fact]
    public void RolloutBucketIsKeptAndAnOutOfRangeOneRedrawn()
    {
        var bucket = RolloutBucket.For(_dir);
        Assert.InRange(bucket, 0, 99);
        Assert.Equal(bucket, RolloutBucket.For(_dir));
        // 100 is one past the 0 to 99 range, so For draws a new bucket and writes it back.
        File.WriteAllText(RolloutBucket.PathFor(_dir), "100");
        Assert.InRange(RolloutBucket.For(_dir), 0, 99);
        Assert.NotEqual("100", File.ReadAllText(RolloutBucket.PathFor(_dir)));
    }

    [Fact]
    public void RelaunchMarkerIsTakenOnce()
    {
        // The marker lives under the update directory, which has to exist before Mark.
        Directory.CreateDirectory(DataDir.Update(_dir));
        RelaunchMarker.Mark(_dir, [3, 5]);
        Assert.Equal([3, 5], RelaunchMarker.TakeMarker(_dir));
        Assert.Empty(RelaunchMarker.TakeMarker(_dir));
        RelaunchMarker.Mark(_dir, [3]);
        // Marking an empty list deletes the marker instead of writing an empty one.
        RelaunchMarker.Mark(_dir, []);
        Assert.False(File.Exists(RelaunchMarker.MarkerPath(_dir)));
        File.WriteAllText(RelaunchMarker.MarkerPath(_dir), "{torn");
        // A torn marker reads as empty and is deleted.
        Assert.Empty(RelaunchMarker.TakeMarker(_dir));
        Assert.False(File.Exists(RelaunchMarker.MarkerPath(_dir)));
    }

    [Fact]
    public void LogSweeperPrunesOnlyTopLevelFilesPastRetention()
    {
        var now = DateTime.UtcNow;
        // Creates an empty file and backdates its write time by the given number of days before
        // now.
        string F(string name, int daysAgo) { var p = Path.Combine(_dir, name); File.WriteAllText(p, ""); File.SetLastWriteTimeUtc(p, now.AddDays(-daysAgo)); return p; }
        var old = F("old.log", 15);
        var recent = F("recent.log", 13);
        Directory.CreateDirectory(Path.Combine(_dir, "sub"));
        File.Move(F("inner.log", 30), Path.Combine(_dir, "sub", "inner.log"));
        // The 15-day file goes and the 13-day one stays, so Retention lies between them; the
        // 30-day file in sub stays because only the top level is pruned.
        Assert.Equal(1, LogSweeper.Prune(_dir, now, LogSweeper.Retention));
        Assert.Equal((false, true, true), (File.Exists(old), File.Exists(recent), File.Exists(Path.Combine(_dir, "sub", "inner.log"))));
        // A missing directory prunes nothing and does not throw.
        Assert.Equal(0, LogSweeper.Prune(Path.Combine(_dir, "missing"), now, LogSweeper.Retention));
    }

    [Fact]
    public void FileLoggerRollsBySizeAndByDay()
    {
        var path = Path.Combine(_dir, "service.log");
        File.WriteAllText(path, "yesterday\n");
        var yesterday = DateTime.UtcNow.AddDays(-1);
        File.SetLastWriteTimeUtc(path, yesterday);
        var dated = Path.Combine(_dir, $"service-{yesterday:yyyy-MM-dd}.log");
        // service.log dated yesterday forces a day roll on the first write; a dated file for that
        // day already exists, so the roll takes the .1 name instead of overwriting it.
        File.WriteAllText(dated, "earlier\n");
        using (var provider = new FileLoggerProvider(path))
        {
            var log = provider.CreateLogger("GatedTunnel.Agent.Worker");
            // Debug is below the logger's level and is dropped.
            log.LogDebug("not written");
            log.LogInformation("today");
            Assert.Equal("yesterday\n", File.ReadAllText(Path.Combine(_dir, $"service-{yesterday:yyyy-MM-dd}.1.log")));
            // Each line is a UTC timestamp ending in Z, a three-letter level and the last segment
            // of the category.
            Assert.Matches(@"^\S+Z INF Worker: today\r?\n$", File.ReadAllText(path));

            var line = new string('x', 1024);
            // 5121 lines of over 1 KiB each pass 5 MiB and force a size roll to service.log.1,
            // unlike the dated name a day roll uses.
            for (var i = 0; i < 5 * 1024 + 1; i++) log.LogWarning("{Line}", line);
        }
        Assert.True(new FileInfo(path + ".1").Length > 5 * 1024 * 1024);
        // After the roll the current file holds only the remainder, between 1 byte and 1 MiB.
        Assert.InRange(new FileInfo(path).Length, 1, 1024 * 1024);
    }

    [Fact]
    public void DataDirIsUserWritableWhenGroupOrOthersMayWrite()
    {
        File.SetUnixFileMode(_dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Mode 0700 lets only the owner write, so the directory does not count as user-writable;
        // adding write for others makes it so.
        Assert.False(DataDir.IsUserWritable(_dir));
        File.SetUnixFileMode(_dir, File.GetUnixFileMode(_dir) | UnixFileMode.OtherWrite);
        Assert.True(DataDir.IsUserWritable(_dir));
    }
}
