/*
 * Checks that SessionEndNotice carries a session end through command-line arguments to a
 * relaunched process. It also checks that detail text is cleaned to one line and that each reason
 * gets a distinct notice hiding token values.
 */
using Tuner.Services;
using Xunit;

namespace Tuner.Tests;

public class SessionEndTests
{
    [Fact]
    public void Every_session_end_survives_the_relaunch()
    {
        foreach (var reason in Enum.GetValues<SessionEndReason>())
        {
            var end = new SessionEnd(reason, "signed out from the web");
            // The successor may be handed other arguments too, before and after.
            string[] args = ["--relaunched", .. SessionEndNotice.ToArgs(end), "--other"];
            Assert.Equal(end, SessionEndNotice.FromArgs(args));
        }
        // Whitespace-only detail round-trips as no detail at all.
        Assert.Equal(new SessionEnd(SessionEndReason.AccountDeleted),
            SessionEndNotice.FromArgs(SessionEndNotice.ToArgs(new SessionEnd(SessionEndReason.AccountDeleted, "  "))));
    }

    /// <summary>
    /// FromArgs must return null for no flag, a flag without a value, a number, or a name it does
    /// not accept in that exact spelling.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("--relaunched")]
    [InlineData("--session-ended")]
    [InlineData("--session-ended", "1")]
    [InlineData("--session-ended", "revokedbyuser")]
    [InlineData("--session-ended", "Banned")]
    public void Arguments_without_a_known_reason_carry_no_session_end(params string[] args) =>
        Assert.Null(SessionEndNotice.FromArgs(args));

    [Fact]
    public void Clean_keeps_one_line_and_drops_blank_detail()
    {
        Assert.Null(SessionEndNotice.Clean(null));
        Assert.Null(SessionEndNotice.Clean(" \r\n\t"));
        // Line breaks, control characters and runs of spaces collapse to single spaces, and the
        // ends are trimmed.
        Assert.Equal("revoked fake line", SessionEndNotice.Clean("revoked\r\n\u0007fake   line "));
    }

    [Fact]
    public void Each_reason_has_its_own_notice()
    {
        var notices = Enum.GetValues<SessionEndReason>()
            .Select(r => SessionEndNotice.Describe(new SessionEnd(r, "token=abc"))).ToList();
        Assert.Equal(notices.Count, notices.Distinct().Count());
        Assert.All(notices, n => Assert.DoesNotContain("abc", n));
    }
}
