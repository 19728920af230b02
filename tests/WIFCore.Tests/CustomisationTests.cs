/*
 * Starts the Browser through Session with a query string and "Key=Value" arguments, then reads the
 * printed page to check what each customisation does. The customisations covered are the title and
 * starting extension, a custom home page, personality white and black lists, and theme and logo
 * files. Each Session has its own data folder and port, so a file written in its prepare callback
 * affects only that run. Checks use ShowUntil because the page fills in after the Browser starts,
 * and DeviceSaid to make sure a file was really requested from the device.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace WIFCore.Tests
{
    /// <summary>Customisation by init parameters and query string, from the start through the Browser.</summary>
    public class CustomisationTests
    {
        [Fact]
        public void TitleAndPersonalityExtensionGoStraightToIt()
        {
            using (var session = new Session().Open("?title=Lab", "personality=ExampleClock"))
            {
                // The trailing "\n" ends the match right after "Restart", so a disabled restart
                // button (printed as "Restart" disabled) would fail this check.
                session.ShowUntil("ClockPage title=\"Lab\"", "\"Lab : Clock\"", "_buttonPanel collapsed", "_rebootButton \"Restart\"\n");
            }
        }

        [Fact]
        public void CustomHomePageTakesTheHomeButtonsPlace()
        {
            using (var session = new Session().Open("", "CustomHomePage=ExampleClock CustomHomePageIgnoreIcon=true"))
            {
                // ShowUntil waits for the menu only; the device log line below confirms that the
                // icon request has been answered before the page is read once more.
                string page = session.ShowUntil("ClockPage", "tooltip=\"Clock\" checked", "_extensionsButton");
                session.DeviceSaid("GET /WIF/Clock/Icon.png 200");
                page = session.Show();
                // Number gives the element number printed on the Clock button line, and the image
                // is the next element. If the button is 12, the following line must start with 13
                // and show Images/Home.png: with CustomHomePageIgnoreIcon=true the Clock button
                // shows the home icon instead of its own.
                Assert.Contains("tooltip=\"Clock\" checked\n" + (int.Parse(Session.Number(page, "tooltip=\"Clock\"")) + 1) + "               Image image=Images/Home.png", page);
                // The custom home page replaces the home button instead of adding a second one.
                Assert.DoesNotContain("_homeButton", page);
            }
        }

        [Fact]
        public void PersonalityFileWhiteOrBlackListsExtensions()
        {
            using (var session = new Session().Open("", "personality=WIF/personality.xml"))
            {
                // The personality file shipped in the data folder hides the extensions button but
                // keeps Clock and the home button.
                string page = session.ShowUntil("tooltip=\"Clock\"", "_rebootButton \"Restart\"\n");
                Assert.DoesNotContain("_extensionsButton", page);
                Assert.Contains("_homeButton", page);
            }

            // The black list names ExampleClock, and the path is given with a leading slash, so
            // both path forms are accepted.
            using (var session = new Session(s => File.WriteAllText(Path.Combine(s.Data, "WIF/black.xml"),
                "<Personality><WhiteList /><BlackList><Extension>ExampleClock</Extension></BlackList></Personality>")).Open("", "personality=/WIF/black.xml"))
            {
                string page = session.ShowUntil("_extensionsButton", "_rebootButton \"Restart\"\n");
                Assert.DoesNotContain("tooltip=\"Clock\"", page);
            }

            // A black list alone, arriving after the menu was built, still hides its extension.
            using (var session = new Session(s => Process.Start("mkfifo", Path.Combine(s.Data, "WIF/late.xml")).WaitForExit()).Open("", "personality=WIF/late.xml"))
            {
                // mkfifo made late.xml a named pipe, so the Browser's read of it is still pending
                // while the menu, with Clock, is built.
                session.ShowUntil("tooltip=\"Clock\"", "_rebootButton \"Restart\"\n");
                // Writing into the pipe completes the pending read, only after the menu exists.
                File.WriteAllText(Path.Combine(session.Data, "WIF/late.xml"), "<Personality><BlackList><Extension>ExampleClock</Extension></BlackList></Personality>");
                session.DeviceSaid("GET /WIF/late.xml 200");
                session.Send("wait 1");
                // A single Show, not ShowUntil, so Clock must already be gone once the device has
                // served the file and the wait command has run.
                Assert.DoesNotContain("tooltip=\"Clock\"", session.Show());
            }
        }

        [Fact]
        public void ThemeAndLogoApplyOrFallBackToTheDefaults()
        {
            using (var session = new Session().Open("", "theme=WIF/theme.xaml logo=WIF/logo.png RebootTimeout=-5"))
            {
                // The logo is loaded from the device's own address, which includes this session's
                // port. The negative RebootTimeout does not stop the theme from being applied.
                session.ShowUntil("_banner brush=#FF003366", "_borderRect brush=#FFFFCC00", "_buttonBackground brush=#FFDDE6F0",
                    "_bannerLogo image=http://127.0.0.1:" + session.Port + "/WIF/logo.png");
            }

            using (var session = new Session(s => File.WriteAllText(Path.Combine(s.Data, "WIF/half.xaml"),
                "<ResourceDictionary xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">"
                + "<SolidColorBrush x:Key=\"BannerBackgroundBrush\" Color=\"#FF003366\" /></ResourceDictionary>"))
                .Open("", "theme=WIF/half.xaml logo=WIF/missing.png HeartbeatTimer=soon RebootTimeout=never RebootWait=x"))
            {
                // half.xaml sets the banner brush, yet all three brushes show the defaults, so an
                // incomplete theme is dropped as a whole. The timer values that are not numbers
                // still let WIFCorePage appear.
                session.ShowUntil("_banner brush=#FF2B2B2B", "_borderRect brush=#FF7FA800", "_buttonBackground brush=#FFE6E6E6",
                    "_bannerLogo image=Images/NI_Logo_White.png", "WIFCorePage");
                session.DeviceSaid("GET /WIF/missing.png 404");
                // The default logo stays in place after the device answers 404 for the missing
                // logo.
                Assert.Contains("_bannerLogo image=Images/NI_Logo_White.png", session.Show());
            }

            // Two broken themes: an unclosed root element, and a root element that is not a
            // ResourceDictionary.
            foreach (string theme in new[] { "<ResourceDictionary", "<SolidColorBrush xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" />" })
            {
                using (var session = new Session(s => File.WriteAllText(Path.Combine(s.Data, "WIF/bad.xaml"), theme)).Open("", "theme=WIF/bad.xaml"))
                {
                    session.ShowUntil("_banner brush=#FF2B2B2B", "_borderRect brush=#FF7FA800", "_buttonBackground brush=#FFE6E6E6");
                    // Eval: lines are how errors reach the page (see
                    // MalformedExtensionListIsReportedToThePage), so a broken theme must fall back
                    // quietly.
                    Assert.DoesNotContain("Eval:", session.All());
                }
            }
        }
    }
}
