/*
 * Walks each user-visible job end to end: Session starts the device process and the Browser, the
 * test types commands (click, type, key, answer, show) and reads the printed page or output lines.
 * Device settings and extension lists are edited in the Session prepare callback, because the
 * constructor starts the device only after that callback has run. StopDevice and StartDevice are
 * used to fail or restart the device partway through a job. Element numbers come from
 * Session.Number or CheckBoxAfter and are sent back as "click <number>".
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace WIFCore.Tests
{
    /// <summary>One test a job of jobs.md, from the start through the Browser.</summary>
    public class JobTests
    {
        /// <summary>
        /// Sets the Security attribute on device.xml's root. It only takes effect when called from
        /// the prepare callback, before the device reads the file.
        /// </summary>
        private static void Security(Session session, string status)
        {
            session.Device(d => d.SetAttributeValue("Security", status));
        }

        /// <summary>
        /// Fills in the login dialog without submitting it, so callers can submit with OKButton or
        /// the Enter key.
        /// </summary>
        private static void Login(Session session, string user, string password)
        {
            session.Send("click _loginButton");
            session.Send("type _userNameTextBox " + user);
            session.Send("type _passwordBox " + password);
        }

        /// <summary>The number of the first check box after the line that holds the text.</summary>
        private static string CheckBoxAfter(string page, string text)
        {
            // SkipWhile starts at the line that holds the text, and First takes the first CheckBox
            // line from there on. For example, lines "20 TextBlock "Log"" and "21 CheckBox" give
            // "21". If no CheckBox line follows, First throws.
            return page.Split('\n').SkipWhile(l => !l.Contains(text)).First(l => l.Contains("CheckBox")).Split(' ')[0];
        }

        [Fact]
        public void StartShowsTheMenuAndTheHomePage()
        {
            using (var session = new Session().Open())
            {
                // The banner title starts with the hostname from device.xml, and the Clock icon is
                // loaded from the device's port.
                string page = session.ShowUntil("tooltip=\"Clock\"", "_extensionsButton", "lab-controller : Windows Import Framework",
                    "image=http://127.0.0.1:" + session.Port + "/WIF/Clock/Icon.png");
                Assert.Contains("image=Images/NI_Logo_White.png", page);
                Assert.Contains("_homeButton tag=\"Home\" checked", page);
                // Log's button is absent with the extensions.xml as shipped;
                // HelpOpensThePageOfTheCurrentPage enables it.
                Assert.DoesNotContain("tooltip=\"Log\"", page);
                Assert.Contains("WIFCorePage title=\"Device Web Interface\"", page);
            }
        }

        [Fact]
        public void ListThatCannotBeDownloadedShowsOnlyAMessage()
        {
            using (var session = new Session())
            {
                // The constructor has already started the device, so it is stopped before Open to
                // make the extensions list download fail.
                session.StopDevice();
                session.Open();
                session.Expect("MessageBox: Import Framework Error: There was an error while retrieving the extensions list.");
                Assert.DoesNotContain("MainPage", session.Show());
            }
        }

        [Fact]
        public void HomePageShowsTheDeviceOrTheDesktop()
        {
            using (var session = new Session().Open())
            {
                // Each label is paired with its value from device.xml; the Browser prints them as
                // separate quoted texts.
                string page = session.ShowUntil("\"Device settings loaded\"", "\"Hostname\"", "\"lab-controller\"", "\"Model\"", "\"Example Controller 100\"",
                    "\"Serial Number\"", "\"0A1B2C3D\"", "\"Device Class\"", "\"ExampleRT\"", "\"IP Address\"", "\"Current Version\"", "\"11.0\"",
                    "\"System State\"", "\"Running\"", "\"Description\"", "\"Bench unit\"");
                Assert.Contains("_desktopSection collapsed", page);
                Assert.Contains("_rebootButton \"Restart\"\n", page);
            }

            // DeviceCode "0" marks a desktop (see
            // DeviceInfoTellsDesktopFromDeviceAndNotifiesChanges), and hostname "unknown" makes
            // the title fall back to the address and port.
            using (var session = new Session(s => s.Device(d =>
            {
                d.Element("DeviceInfo").Element("DeviceCode").Value = "0";
                d.Element("DeviceInfo").Element("Hostname").Value = "unknown";
            })).Open())
            {
                string page = session.ShowUntil("_desktopSection\n", "_deviceSettingsSection collapsed", "127.0.0.1:" + session.Port + " : Windows Import Framework");
                // On a desktop the restart button and the device's serial number do not appear.
                Assert.DoesNotContain("_rebootButton", page);
                Assert.DoesNotContain("0A1B2C3D", page);
            }
        }

        [Fact]
        public void ExtensionOpensFromItsButtonButNotPastSecurity()
        {
            using (var session = new Session().Open())
            {
                string page = session.ShowUntil("tooltip=\"Clock\"");
                session.Send("click " + Session.Number(page, "tooltip=\"Clock\""));
                page = session.ShowUntil("\"Opened at", "lab-controller : Clock");
                Assert.Contains("ClockPage title=\"Device Web Interface\"", page);
                Assert.Contains("tooltip=\"Clock\" checked", page);
                Assert.Contains("tag=\"http://127.0.0.1:" + session.Port + "/WIF/Clock/Help/en/index.htm\"", page);
                // The extension's assembly is fetched from the device when its page opens.
                session.DeviceSaid("GET /WIF/Clock/ExampleClock.dll 200");
            }

            // With security on, a link in the fragment straight to LogPage neither opens the page
            // nor adds Log to the menu.
            using (var session = new Session(s => Security(s, "Enabled")).Open("#/ExampleLog;component/Views/LogPage.xaml"))
            {
                string page = session.ShowUntil("tooltip=\"Clock\"");
                Assert.DoesNotContain("LogPage", page);
                Assert.DoesNotContain("tooltip=\"Log\"", page);
            }

            // A link to an extension that does not exist must leave the home button working and
            // report no error.
            using (var session = new Session(s => Security(s, "Enabled")).Open("#/Gone;component/Views/Page.xaml"))
            {
                session.ShowUntil("_homeButton");
                session.Send("click _homeButton");
                session.ShowUntil("WIFCorePage");
                Assert.DoesNotContain("Eval:", session.All());
            }
        }

        [Fact]
        public void ExtensionsPageChangesReachTheDeviceAndTheMenu()
        {
            using (var session = new Session().Open())
            {
                session.ShowUntil("_extensionsButton");
                session.Send("click _extensionsButton");
                string page = session.ShowUntil("columns=\"Control|Enabled|Description|System Permissions\"", "\"Lists the device's log entries.\"", "\"ViewLog\"");
                // The extensions page lists the extensions but not the core itself.
                Assert.DoesNotContain("TextBlock \"Windows Import Framework\"", page);
                // Checking Log's box adds its button to the menu and is posted to the device.
                session.Send("click " + CheckBoxAfter(page, "TextBlock \"Log\""));
                session.ShowUntil("tooltip=\"Log\"");
                session.DeviceSaid("POST /niwif/extensions/Log 200");
            }

            using (var session = new Session(s => Security(s, "Enabled")).Open())
            {
                session.ShowUntil("tooltip=\"Clock\"");
                Login(session, "admin", "admin-pass");
                session.Send("click OKButton");
                session.ShowUntil("_extensionsButton");
                session.Send("click _extensionsButton");
                string page = session.ShowUntil("\"Lists the device's log entries.\"");
                // The checkbox line is captured before the click so that it can be compared after
                // a refused change.
                string number = CheckBoxAfter(page, "TextBlock \"Log\"");
                string box = page.Split('\n').First(l => l.StartsWith(number + " "));
                // StartDevice clears the device's output, so the 403 below can only come from the
                // restarted device.
                session.StopDevice();
                session.StartDevice();
                session.Send("click " + number);
                session.DeviceSaid("POST /niwif/extensions/Log 403");
                // The refused POST leaves the checkbox line exactly as captured (the "\n" pins the
                // whole line) and keeps Log out of the menu.
                Assert.DoesNotContain("tooltip=\"Log\"", session.ShowUntil(box + "\n"));
            }
        }

        [Fact]
        public void NamesDescriptionsAndIconsFollowTheDisplayInfo()
        {
            using (var session = new Session(s =>
            {
                // Adds an extension, Bare, whose icon file does not exist, then runs the Browser
                // in German.
                XDocument list = s.Load("extensions.xml");
                list.Root.Add(new XElement("Extension", new XElement("Directory", "Bare"),
                    new XElement("Control", new XAttribute("ControlPath", "Bare.dll"), new XAttribute("EntryPoint", "Views/Page.xaml"), "ExampleBare"),
                    new XElement("Icon", "Missing.png"), new XElement("Help", "Help/index.htm"), new XElement("ACL", new XElement("RequiredPermissions"))));
                s.Save(list, "extensions.xml");
            }).Open("", "--lang de-DE"))
            {
                // Clock takes its German name from DisplayInfo.de.xml, while Bare is shown as
                // Unknown Extension.
                string page = session.ShowUntil("tooltip=\"Uhr\"", "tooltip=\"Unknown Extension\"");
                // The element right after Bare's button is its image, which falls back to
                // Images/Error.png because Missing.png is absent.
                session.ShowUntil("tooltip=\"Unknown Extension\"\n" + (int.Parse(Session.Number(page, "Unknown Extension")) + 1) + "               Image image=Images/Error.png");
                session.Send("click _extensionsButton");
                // The German Clock description sits next to Log's English description on the same
                // page.
                session.ShowUntil("\"Zeigt die Uhrzeit beim Öffnen der Seite.\"", "\"Lists the device's log entries.\"", "\"Unavailable\"");
                session.DeviceSaid("GET /WIF/Clock/DisplayInfo.de.xml 200");
            }
        }

        [Fact]
        public void LoginAndLogoutChangeTheMenuAndTheRestartButton()
        {
            using (var session = new Session(s => Security(s, "Enabled")).Open())
            {
                // With security on and no login, the restart button is disabled and the help link
                // points at the core's English help.
                string page = session.ShowUntil("tooltip=\"Clock\"", "_rebootButton \"Restart\" disabled", "\"lab-controller : Windows Import Framework\"",
                    "tag=\"" + session.Url + "Core/Help/en/WIFHelp.htm\"", "WIFCorePage");
                Assert.DoesNotContain("_extensionsButton", page);

                session.Send("click _loginButton");
                // Cancel closes the dialog and leaves the label "Login"; after a logout the label
                // reads "LOGIN", as asserted below.
                session.Send("click CancelButton");
                page = session.Show();
                Assert.DoesNotContain("LoginDialog", page);
                Assert.Contains("_loginButton \"Login\"", page);

                Login(session, "admin", "wrong");
                session.Send("click OKButton");
                session.Expect("MessageBox: Login Error: Login error. Invalid username or password.");

                Login(session, "admin", "admin-pass");
                // Enter in the password box submits the dialog just as OKButton does.
                session.Send("key _passwordBox Enter");
                page = session.ShowUntil("_loginButton \"LOGOUT\"", "_extensionsButton", "_rebootButton \"Restart\"\n");

                session.Send("click _loginButton");
                page = session.ShowUntil("_loginButton \"LOGIN\"", "_rebootButton \"Restart\" disabled");
                Assert.DoesNotContain("_extensionsButton", page);
            }
        }

        [Fact]
        public void RestartWaitsForTheDeviceThenReloads()
        {
            using (var session = new Session().Open("", "RebootWait=5"))
            {
                session.ShowUntil("_rebootButton \"Restart\"\n", "tooltip=\"Clock\"");
                // The preset answer cancels the next message box, so the first click only shows
                // the warning and no wait dialog opens.
                session.Send("answer cancel");
                session.Send("click _rebootButton");
                session.Expect("MessageBox: Reboot Warning: Pressing this button will cause the device to reboot.");
                Assert.DoesNotContain("WaitDialog", session.Show());

                // The second click goes through, since the cancel answer was used up by the first
                // box.
                session.Send("click _rebootButton");
                session.Expect("Invoke: NotifyRebootStarted");
                session.ShowUntil("WaitDialog title=\"Rebooting Please Wait\"");
                session.DeviceSaid("Device restarting");
                // The Reload is checked before the ping, and the ping must have reached the device
                // too, so the Browser contacted the device again after the restart.
                session.Expect("Reload", 30);
                session.DeviceSaid("GET /niwif/ping 200");
            }
        }

        [Fact]
        public void RestartThatNeverEndsShowsTheError()
        {
            // RebootSeconds is passed to the device as --reboot-seconds, so it stays down for 60
            // seconds, longer than RebootWait=5 and RebootTimeout=5 allow for within the 30-second
            // wait.
            using (var session = new Session(s => s.RebootSeconds = 60).Open("", "RebootWait=5 RebootTimeout=5"))
            {
                session.ShowUntil("_rebootButton \"Restart\"\n");
                session.Send("click _rebootButton");
                session.Expect("MessageBox: Reboot Error: There was an error during the reboot.", 30);
                string page = session.Show();
                // After the error the main grid is collapsed and the wait dialog is closed.
                Assert.Contains("_mainGrid collapsed", page);
                Assert.DoesNotContain("WaitDialog", page);
            }
        }

        [Fact]
        public void LostConnectionShowsTheDialogUntilTheDeviceAnswers()
        {
            // HeartbeatTimer=1 makes the lost connection show quickly after the device stops.
            using (var session = new Session().Open("", "HeartbeatTimer=1"))
            {
                session.ShowUntil("tooltip=\"Clock\"");
                session.StopDevice();
                session.ShowUntil("LostConnectionDialog title=\"Connection Lost\"");
                // Retry is clicked while the device is still down; the reload must come once it
                // starts again.
                session.Send("click RetryNowButton");
                session.StartDevice();
                session.Expect("Reload", 20);
            }
        }

        [Fact]
        public void HelpOpensThePageOfTheCurrentPage()
        {
            using (var session = new Session(s =>
            {
                XDocument list = s.Load("extensions.xml");
                // Enables the last extension in the list, which gives the Log button that is
                // waited for below.
                list.Root.Elements("Extension").Last().SetAttributeValue("IsEnabled", "true");
                s.Save(list, "extensions.xml");
            }).Open("", "--lang de-DE"))
            {
                string page = session.ShowUntil("tooltip=\"Log\"", "WIFCorePage");
                session.Send("click _helpButton");
                session.Expect("Navigate: " + session.Url + "Core/Help/de/WIFHelp.htm _blank");
                session.Send("click _extensionsButton");
                session.Send("click _helpButton");
                session.Expect("Navigate: " + session.Url + "Core/Help/de/ExtensionsHelp.htm _blank");
                // Element numbers are taken from the first page, so this relies on the menu
                // buttons keeping their numbers after navigation.
                session.Send("click " + Session.Number(page, "tooltip=\"Uhr\""));
                session.ShowUntil("ClockPage");
                session.Send("click _helpButton");
                session.Expect("Navigate: " + session.Url + "Clock/Help/de/index.htm _blank");
                session.Send("click " + Session.Number(page, "tooltip=\"Log\""));
                session.ShowUntil("LogPage");
                session.Send("click _helpButton");
                // Log opens English help while the others open German help, even though the
                // language is de-DE.
                session.Expect("Navigate: " + session.Url + "Log/Help/en/index.htm _blank");
            }
        }

        [Fact]
        public void MalformedExtensionListIsReportedToThePage()
        {
            // Replaces extensions.xml with a document whose root is not the list, so loading
            // fails.
            using (var session = new Session(s => File.WriteAllText(Path.Combine(s.Data, "extensions.xml"), "<Extension />")).Open())
            {
                session.Expect("Eval: throw new Error(\"Unhandled Error in Silverlight Application There is an error in XML document");
            }
        }

        [Fact]
        public void ChineseOtherThanMainlandFallsBackToEnglish()
        {
            // zh-TW must fall back to English help, while zh-CN maps to the zh-Hans folder.
            using (var session = new Session().Open("", "--lang zh-TW"))
            {
                session.ShowUntil("WIFCorePage");
                session.Send("click _helpButton");
                session.Expect("Navigate: " + session.Url + "Core/Help/en/WIFHelp.htm _blank");
            }

            using (var session = new Session().Open("", "--lang zh-CN"))
            {
                session.ShowUntil("WIFCorePage");
                session.Send("click _helpButton");
                session.Expect("Navigate: " + session.Url + "Core/Help/zh-Hans/WIFHelp.htm _blank");
            }
        }
    }
}
