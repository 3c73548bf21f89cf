/*
 * Pins two URL rules. OriginPinning.TryResolve must accept only a single-slash path and place it
 * on the base's scheme, host and port, dropping the base's /api/ path. Anything else must come
 * back with a null URI and a reason that hides query values and stays under 200 characters.
 * DevTls.IsLoopback decides which hosts get relaxed development TLS.
 */
using Tuner.Services;
using Xunit;

namespace Tuner.Tests;

public class OriginAndTlsTests
{
    private static readonly Uri Base = new("https://control.example:8443/api/");

    [Fact]
    public void An_origin_relative_path_resolves_on_the_base_origin()
    {
        Assert.True(OriginPinning.TryResolve(Base, "/listen/f1/index.m3u8?ticket=t", out var uri, out var why));
        Assert.Equal("https://control.example:8443/listen/f1/index.m3u8?ticket=t", uri!.ToString());
        Assert.Equal("", why);
    }

    [Theory]
    [InlineData(null, "empty")]
    [InlineData("//evil.test/x", "network-path")]
    [InlineData("listen/x", "not an origin-relative")]
    [InlineData("https://evil.test/x", "not an origin-relative")]
    public void Anything_else_is_refused_with_a_reason(string? path, string reason)
    {
        Assert.False(OriginPinning.TryResolve(Base, path, out var uri, out var why));
        Assert.Null(uri);
        Assert.Contains(reason, why);
    }

    [Fact]
    public void The_refusal_is_redacted_and_bounded()
    {
        OriginPinning.TryResolve(Base, "x?token=secret" + new string('a', 300), out _, out var why);
        Assert.DoesNotContain("secret", why);
        Assert.True(why.Length < 200);
    }

    [Theory]
    [InlineData("http://localhost:5080/", true)]
    [InlineData("http://127.0.0.1/", true)]
    [InlineData("http://[::1]:5080/", true)]
    [InlineData("http://127.0.0.2/", false)]
    [InlineData("https://control.example/", false)]
    public void Development_tls_is_relaxed_for_loopback_only(string url, bool loopback) =>
        Assert.Equal(loopback, DevTls.IsLoopback(new Uri(url)));
}
