/*
 * Exercises the string helpers of AuthBridge with literal inputs. They cover building a login URL
 * from the widget address, unwrapping a JSON-quoted bridge result and reading its pipe-separated
 * fields, choosing a dark or light card from wall brightness, opacity and skin, and reading the
 * content-probe and auth-state strings.
 */
using Xunit;

namespace SydaLor.Tests
{
    public class AuthBridgeTests
    {
        [Fact]
        public void LoginUrl_KeepsHostAndRedirectsToWidgetPath()
        {
            // Scheme, host and port are kept; the input's path becomes the URL-encoded redirect
            // target and its query is dropped.
            Assert.Equal("https://kb.example.com:8443/login?redirect=%2Fapp%2Fwidget",
                AuthBridge.LoginUrl("https://kb.example.com:8443/app/widget?x=1"));
            // A bare root path falls back to /widget as the redirect target.
            Assert.Equal("http://h.example/login?redirect=%2Fwidget", AuthBridge.LoginUrl("http://h.example/"));
            // An unparseable address falls back to the default host with the /widget redirect.
            Assert.Equal("https://widget.example/login?redirect=%2Fwidget", AuthBridge.LoginUrl("not a url"));
        }

        [Fact]
        public void BridgeResult_UnwrapsAndParsesActionAndPersistLength()
        {
            // UnwrapJson strips the JSON string quotes; ActionOf reads the first field and
            // PersistLenOf the third.
            var bridged = AuthBridge.UnwrapJson("\"bridged|12|12\"");
            Assert.Equal("bridged", AuthBridge.ActionOf(bridged));
            Assert.Equal(12, AuthBridge.PersistLenOf(bridged));

            // A failed storage read: the lengths are -1, so the caller ignores it instead of taking it for a logout.
            var err = AuthBridge.UnwrapJson(" \"err|-1|-1|no \\\"localStorage\\\"\" ");
            // Surrounding spaces are trimmed and the escaped inner quotes come back as plain
            // quotes.
            Assert.Equal("err|-1|-1|no \"localStorage\"", err);
            Assert.Equal("err", AuthBridge.ActionOf(err));
            Assert.Equal(-1, AuthBridge.PersistLenOf(err));

            // The short polling state has no third field.
            var shortState = AuthBridge.UnwrapJson("\"logged|12\"");
            Assert.Equal("logged", AuthBridge.ActionOf(shortState));
            // A missing third field reads as -1, the same value as the failed read above.
            Assert.Equal(-1, AuthBridge.PersistLenOf(shortState));
        }

        [Fact]
        public void IsDarkCard_NoWallIsLight_GlassMixesLessFill_DeadZoneKeepsPrevious()
        {
            // A negative wall brightness means no wall, and the card is light even though the
            // previous answer passed is dark.
            Assert.False(AuthBridge.IsDarkCard(-1, 0, false, true));

            // Wall 0.2 at alpha 0.5: standard fill gives 0.6 (light), glass fill 0.06 gives 0.248 (dark).
            Assert.False(AuthBridge.IsDarkCard(0.2, 0.5, false));
            Assert.True(AuthBridge.IsDarkCard(0.2, 0.5, true));

            // 0.30 lies in the dead zone around 0.35: dark on its own, the previous answer wins.
            Assert.True(AuthBridge.IsDarkCard(0.3, 0, false));
            Assert.False(AuthBridge.IsDarkCard(0.3, 0, false, false));
            // Outside the dead zone the previous answer is ignored.
            Assert.True(AuthBridge.IsDarkCard(0.2, 0, false, false));
        }

        [Fact]
        public void ContentProbe_ReadsNumbersAndJudgesContent()
        {
            // Probe fields after the first are key=value pairs.
            const string probe = "content|rows=3|text=5|pane=0";
            Assert.Equal(3, AuthBridge.ContentProbeNumber(probe, "rows"));
            // A key absent from the probe reads as 0.
            Assert.Equal(0, AuthBridge.ContentProbeNumber(probe, "vh"));

            Assert.True(AuthBridge.ContentProbeHasContent(probe));
            Assert.False(AuthBridge.ContentProbeHasContent("err|rows=3"));
            // With no rows, text must exceed 10: 10 is not content, 11 is.
            Assert.False(AuthBridge.ContentProbeHasContent("content|rows=0|text=10|pane=0"));
            Assert.True(AuthBridge.ContentProbeHasContent("content|rows=0|text=11|pane=0"));
        }

        [Fact]
        public void AuthState_ErrFormIsNeitherLoggedInNorAnonymousNorForm()
        {
            // An err state satisfies none of the three checks, so a failed read is not taken as
            // logged in, anonymous or showing a form.
            const string err = "err|0|pane=0|form=0|skin=0";
            Assert.False(AuthBridge.ShowsLoginForm(err));
            Assert.False(AuthBridge.IsLoggedIn(err));
            Assert.False(AuthBridge.IsAnonymous(err));

            Assert.True(AuthBridge.IsLoggedIn("logged|12|pane=0|form=1|skin=1"));
            Assert.True(AuthBridge.ShowsLoginForm("logged|12|pane=0|form=1|skin=1"));
            // ShowsLoginForm is true here with form=0, so the form flag alone does not decide it.
            Assert.True(AuthBridge.IsAnonymous("anonymous|0|pane=1|form=0|skin=0"));
            Assert.True(AuthBridge.ShowsLoginForm("anonymous|0|pane=1|form=0|skin=0"));
        }
    }
}
