/*
 * Tests Config loading, saving and Normalize against the real file at AppPaths.ConfigPath. xUnit
 * builds a fresh instance for each fact, so the constructor and Dispose delete that file around
 * every fact. The collection defined here also holds the AutoStart and Log tests, which keeps them
 * from running alongside these.
 */
using System;
using System.IO;
using Xunit;

// Mono 6.8 crashed (SIGSEGV) now and then while test classes were started side by side, so the
// assembly runs its tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SydaLor.Tests
{
    /// <summary>Config.Current, config.json and the Run value are shared, so these tests never run in parallel.</summary>
    [CollectionDefinition("Config", DisableParallelization = true)]
    public class ConfigCollection { }

    [Collection("Config")]
    public class ConfigTests : IDisposable
    {
        public ConfigTests()
        {
            AppPaths.Init();
            // Starting without a file makes the first Load in each fact produce pure defaults.
            File.Delete(AppPaths.ConfigPath);
        }

        public void Dispose() { File.Delete(AppPaths.ConfigPath); }

        [Fact]
        public void Missing_or_broken_file_gives_the_defaults()
        {
            Config.Load();
            AssertDefaults(Config.Current);

            // A truncated JSON object loads as the defaults rather than throwing or keeping the
            // one readable key.
            File.WriteAllText(AppPaths.ConfigPath, "{ \"Width\": 500, broken");
            Config.Load();
            AssertDefaults(Config.Current);
        }

        [Fact]
        public void Save_then_Load_keeps_every_changed_value()
        {
            Config.Load();
            var c = Config.Current;
            c.Url = "http://other.example/w"; c.X = 10; c.Y = 20; c.Width = 520; c.Height = 700;
            c.FitMode = "fixed"; c.Opacity = 0.65; c.CornerRadius = 32; c.CardPadding = 3; c.ScreenMargin = 5;
            c.CardView = "today"; c.Skin = "glass"; c.CardVisible = false; c.LastLoggedIn = true;
            c.AutoStart = true; c.AutoRetrySeconds = 7;
            Config.Save();

            Config.Load();
            // Load replaces Current with a new object, so equality is checked through Dump rather
            // than by reference.
            Assert.NotSame(c, Config.Current);
            Assert.Equal(c.Dump(), Config.Current.Dump());
            // Opacity is checked on its own because 0.65 must round-trip as a fraction.
            Assert.Equal(0.65, Config.Current.Opacity);
        }

        [Fact]
        public void A_file_with_some_keys_keeps_the_other_defaults()
        {
            File.WriteAllText(AppPaths.ConfigPath, "{\"Width\":500,\"Skin\":\"glass\",\"CardVisible\":false}");
            Config.Load();
            var c = Config.Current;
            Assert.Equal(500, c.Width);
            Assert.Equal("glass", c.Skin);
            Assert.False(c.CardVisible);
            Assert.Equal("https://widget.example/widget", c.Url);
            Assert.Equal("auto", c.FitMode);
            Assert.Equal("week", c.CardView);
            // Both position defaults are negative.
            Assert.True(c.X < 0 && c.Y < 0);
            Assert.Equal(30, c.AutoRetrySeconds);
        }

        [Fact]
        public void Normalize_brings_values_into_range_and_words_back()
        {
            // Each value is out of range or unknown: width below its minimum, height above its
            // maximum, opacity given as 65, negative sizes, unknown words, padded mixed-case skin,
            // a non-http URL and a zero retry interval.
            var c = new Config
            {
                Width = 10, Height = 5000, Opacity = 65, CornerRadius = -3, ScreenMargin = -5, CardPadding = -1,
                FitMode = "bogus", CardView = "month", Skin = " Glass ", Url = "ftp://x.example/w", AutoRetrySeconds = 0
            };
            c.Normalize();
            Assert.Equal(300, c.Width);
            // Width 10 rises to 300 and height 5000 drops to 1200.
            Assert.Equal(1200, c.Height);
            // 65 is clamped to 1.0 rather than read as a percentage.
            Assert.Equal(1.0, c.Opacity);
            Assert.Equal(0, c.CornerRadius);
            Assert.Equal(0, c.ScreenMargin);
            Assert.Equal(0, c.CardPadding);
            Assert.Equal("auto", c.FitMode);
            Assert.Equal("week", c.CardView);
            // Skin is trimmed and lowercased.
            Assert.Equal("glass", c.Skin);
            Assert.Equal("https://widget.example/widget", c.Url);
            Assert.Equal(30, c.AutoRetrySeconds);

            // SelfTest's look values are inside the slider ranges and stay as they are.
            c = new Config { Width = 520, CornerRadius = 32, Opacity = 0.65, Height = double.NaN, Url = "not a url" };
            c.Normalize();
            Assert.Equal(520, c.Width);
            Assert.Equal(32, c.CornerRadius);
            Assert.Equal(0.65, c.Opacity);
            Assert.Equal(640, c.Height);
            Assert.Equal("https://widget.example/widget", c.Url);
        }

        /// <summary>
        /// Only a subset of the defaults is checked.
        /// </summary>
        private static void AssertDefaults(Config c)
        {
            Assert.Equal("https://widget.example/widget", c.Url);
            Assert.Equal(420, c.Width);
            Assert.Equal("auto", c.FitMode);
            Assert.Equal("week", c.CardView);
            Assert.Equal("standard", c.Skin);
            Assert.True(c.X < 0 && c.Y < 0);
            Assert.True(c.CardVisible);
        }
    }
}
