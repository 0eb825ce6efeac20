/*
 * Checks the shared pipe contract and status model. Length-prefixed JSON frames are written to a
 * memory stream and read back. Broken or oversized frames are refused with exact exceptions and
 * messages. DaysRemaining is tested for rounding down and for its floor at zero, and
 * AccessToken.IsValid is tested against letter case, length and trailing characters.
 */
using GatedTunnel.Core.Ipc;
using Xunit;

namespace GatedTunnel.Tests;

public class CoreTests
{
    /// <summary>
    /// One fully populated status shared by the frame and days tests; variants are made with `with`
    /// so only the field under test changes.
    /// </summary>
    static readonly Status Sample = new(TunnelState.Connected, true, DateTimeOffset.UnixEpoch, null, null, 42,
        UpdateState.Staged, "1.2.3", "1.3.0", true);

    [Fact]
    public async Task FrameRoundTripsARequestAndAResponse()
    {
        var s = new MemoryStream();
        await PipeContract.WriteFrameAsync(s, new Request(Command.RefreshSubscription), default);
        await PipeContract.WriteFrameAsync(s, Response.Failure("no", Sample), default);
        // Rewinds so both frames are read back in the order they were written.
        s.Position = 0;
        Assert.Equal(Command.RefreshSubscription, (await PipeContract.ReadFrameAsync<Request>(s, default))!.Command);
        var r = (await PipeContract.ReadFrameAsync<Response>(s, default))!;
        Assert.Equal((false, "no"), (r.Ok, r.Error));
        Assert.Equal(Sample, r.Status);
        // A read at the very end of the stream yields null instead of throwing, which tells a
        // clean end apart from a truncated frame.
        Assert.Null(await PipeContract.ReadFrameAsync<Response>(s, default));
        // Checks the wire form: the property name is camel-cased and the enum goes out as its
        // name, not its number.
        Assert.Contains("\"command\":\"RefreshSubscription\"", System.Text.Encoding.UTF8.GetString(s.ToArray()));
    }

    /// <summary>
    /// The first four bytes are a little-endian length. {5,0,0,0} announces 5 body bytes but only 2
    /// follow, {1,16,0,0} reads as 1 + 16×256 = 4097, which is past the limit, and a zero length is
    /// refused as well.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 5, 0 }, "truncated frame header")]
    [InlineData(new byte[] { 5, 0, 0, 0, (byte)'{', (byte)'}' }, "truncated frame body")]
    [InlineData(new byte[] { 0, 0, 0, 0 }, "invalid frame length 0")]
    [InlineData(new byte[] { 1, 16, 0, 0 }, "invalid frame length 4097")]
    public async Task BrokenFramesAreRefused(byte[] bytes, string why)
    {
        var ex = await Assert.ThrowsAsync<InvalidDataException>(
            () => PipeContract.ReadFrameAsync<Request>(new MemoryStream(bytes), default));
        Assert.Equal(why, ex.Message);
    }

    [Fact]
    public async Task AFrameOverTheLimitIsNotWritten()
    {
        // A last error as long as the whole frame limit makes sure the serialized response exceeds
        // it, so the writer has to throw instead of writing.
        var big = Sample with { LastError = new string('x', PipeContract.MaxFrameBytes) };
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => PipeContract.WriteFrameAsync(new MemoryStream(), Response.Success(big), default));
    }

    [Theory]
    [InlineData(2.9, 2)]
    [InlineData(-1.0, 0)]
    public void DaysRemainingRoundsDownAndNeverGoesNegative(double days, int expected)
    {
        var now = DateTimeOffset.UnixEpoch;
        Assert.Equal(expected, (Sample with { ExpiresAt = now.AddDays(days) }).DaysRemaining(now));
        Assert.Null((Sample with { ExpiresAt = null }).DaysRemaining(now));
    }

    [Theory]
    [InlineData("0123456789abcdef0123456789abcdef", true)]
    [InlineData("0123456789ABCDEF0123456789abcdef", false)]
    [InlineData("0123456789abcdef0123456789abcdef\n", false)]
    [InlineData("0123456789abcdef0123456789abcde", false)]
    [InlineData(null, false)]
    public void AccessTokenIs32LowercaseHex(string? token, bool valid) => Assert.Equal(valid, AccessToken.IsValid(token));
}
