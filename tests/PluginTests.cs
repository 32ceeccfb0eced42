/*
 * Runs the whole plug-in inside the HomeSeer process through Rig, then checks its devices, its log
 * and what ITunes.exe prints. Device checks go through Rig.Devices, whose fields are ref, name,
 * value, string and controls: index 2 is the value, 3 the string and 4 the control labels. Actions
 * use Rig.Press or the pages. Each action then waits on ITunes.exe output from a line count taken
 * beforehand, so only lines printed after the action count. Each test owns its own Rig and
 * processes.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace HSPI_ITUNES_DAAP.Tests
{
    /// <summary>
    /// The plug-in through HSPI in the stand-in HomeSeer, with the stand-in iTunes.
    /// </summary>
    public class PluginTests
    {
        [Fact]
        public void Start_MakesThePlayerAndSpeakerDevicesAndConnects()
        {
            using (var rig = new Rig())
            {
                // The Root string shows the connection, so this waits for the login before
                // listing.
                rig.WaitDevice("Root", 3, "Connected to 127.0.0.1:" + rig.ITunesPort);
                var devices = rig.Devices();
                // Root, nine player devices, then one device for each speaker the process reports.
                Assert.Equal(new[] { "Root", "Status", "Shuffle", "Repeat", "Track", "Artist", "Album", "Genre", "Cover", "Master Volume", "Computer", "Living Room", "Kitchen" }, devices.Keys);
                Assert.Equal("Play, Pause, Previous, Next", devices["Status"][4]);
                Assert.Equal("Repeat Off, Repeat One, Repeat All", devices["Repeat"][4]);
                Assert.Equal("Volume=(value)%, -, +", devices["Master Volume"][4]);
                Assert.Equal(new[] { "50", "40", "-2" }, new[] { "Master Volume", "Living Room", "Kitchen" }.Select(d => devices[d][2]));
                Assert.Equal("Off, On, Volume=(value)%, -, +", devices["Kitchen"][4]);
                // No line of the whole HomeSeer output may contain "Error".
                Assert.DoesNotContain(rig.HomeSeer.Lines(), l => l.Contains("Error"));
            }
        }

        [Fact]
        public void NoHostSaved_StartStillMakesTheDevicesAndShowsDisconnected()
        {
            using (var rig = new Rig(host: "", startITunes: false))
            {
                // Without a host, no speaker devices are made: 10 is Root plus the nine player
                // devices.
                rig.WaitDevice("Root", 3, "Disconnected");
                Assert.Equal(10, rig.Devices().Count);
                // Pressing a control while unpaired logs a message pointing to the config page.
                rig.Press("Status", "Play");
                Assert.Contains("not paired", rig.HomeSeer.WaitFor("Please go to iTunes plugin config page"));
                // The player page meets the same missing host and falls back to the no-cover
                // image.
                var page = rig.Page("itunesdaapplayer", "action=Play");
                Assert.Contains("No iTunes host is saved", page);
                Assert.Contains("src=\"images/iTunesDAAP/nocover.png\"", page);
            }
        }

        [Fact]
        public void TrackChange_ReachesTheStringsAndANewCoverFile()
        {
            using (var rig = new Rig())
            {
                rig.WaitDevice("Track", 3, "Morning Light");
                rig.WaitDevice("Status", 3, "Paused");
                // Next must update Track and the other three strings and replace the cover:
                // cover2.jpg is written and cover1.jpg is removed.
                rig.Press("Status", "Next");
                rig.WaitDevice("Track", 3, "Second Wind");
                var devices = rig.Devices();
                Assert.Equal(new[] { "Mara Voss", "Open Roads", "Rock" }, new[] { "Artist", "Album", "Genre" }.Select(d => devices[d][3]));
                rig.WaitDevice("Cover", 3, "<img align=\"absmiddle\" src=\"images/iTunesDAAP//covers/cover2.jpg\"  width=\"128\" height=\"128\">");
                Assert.True(File.Exists(Path.Combine(rig.Dir, "html/images/iTunesDAAP/covers/cover2.jpg")));
                Assert.False(File.Exists(Path.Combine(rig.Dir, "html/images/iTunesDAAP/covers/cover1.jpg")));
            }
        }

        [Fact]
        public void TransportButtons_ReachITunes()
        {
            using (var rig = new Rig())
            {
                Assert.StartsWith("Playing \"Morning Light\"", Pressed(rig, "Status", "Play"));
                rig.WaitDevice("Status", 3, "Playing");
                Assert.StartsWith("Paused", Pressed(rig, "Status", "Pause"));
                Assert.Contains("(track 2)", Pressed(rig, "Status", "Next"));
                // Previous from track 2 goes back to track 1.
                Assert.Contains("(track 1)", Pressed(rig, "Status", "Previous"));
                Assert.Contains("shuffle 1,", Pressed(rig, "Shuffle", "Shuffle On"));
                Assert.Contains("repeat 2,", Pressed(rig, "Repeat", "Repeat All"));
                Assert.Contains("repeat 1,", Pressed(rig, "Repeat", "Repeat One"));
                // The value 1 from Repeat One must also reach the Repeat device.
                rig.WaitDevice("Repeat", 2, "1");
                Assert.Contains("shuffle 0,", Pressed(rig, "Shuffle", "Shuffle Off"));
            }
        }

        [Fact]
        public void MasterVolume_SliderAndButtons()
        {
            using (var rig = new Rig())
            {
                // The slider label is sent with the value appended. Here + and - move the master
                // by 5: 30 → 35 → 30.
                Assert.Contains("volume 30;", Pressed(rig, "Master Volume", "Volume=(value)% 30"));
                rig.WaitDevice("Master Volume", 2, "30");
                Assert.Contains("volume 35;", Pressed(rig, "Master Volume", "+"));
                Assert.Contains("volume 30;", Pressed(rig, "Master Volume", "-"));
                // Living Room keeps its relative level of 80, so at a master of 30 its device
                // value is 80% of 30 = 24.
                rig.WaitDevice("Living Room", 2, "24");
            }
        }

        [Fact]
        public void Speakers_OnOffButtonsAndVolume_AndTheMasterThatMoves()
        {
            using (var rig = new Rig())
            {
                // Kitchen turns on at a relative 50 of the master's 50, so its device value is 25.
                Assert.EndsWith("Kitchen on 50", Pressed(rig, "Kitchen", "On"));
                rig.WaitDevice("Kitchen", 2, "25");
                Assert.Contains("Living Room off", Pressed(rig, "Living Room", "Off"));
                Assert.EndsWith("Kitchen on 60", Pressed(rig, "Kitchen", "+"));
                // 20 is below the master of 50, so it is kept relative: 20/50 = 40.
                Assert.EndsWith("Kitchen on 40", Pressed(rig, "Kitchen", "Volume=(value)% 20"));
                var from = rig.ITunes.Count;
                // 80 is above the master of 50, so the master rises to 80. Kitchen becomes 100,
                // and Computer, at 50 of 80, drops to 62.
                rig.Press("Kitchen", "Volume=(value)% 80");
                rig.WaitDevice("Master Volume", 2, "80");
                rig.ITunes.WaitFor("volume 80; speakers: Computer on 62, Living Room off 80, Kitchen on 100", from);
            }
        }

        [Fact]
        public void SpeakIn_PausesSpeaksAndResumesWithTheVolumeRamp()
        {
            // The extra ini line turns on pausing while HomeSeer speaks, which registers the proxy
            // speaker.
            using (var rig = new Rig(extra: "pause_when_hs_is_speaking=True\n"))
            {
                rig.HomeSeer.WaitFor("Proxy speaker: iTunesDAAP");
                Pressed(rig, "Status", "Play");
                rig.WaitDevice("Status", 3, "Playing");
                // Each later WaitFor starts at this same count. They prove that pause, volume 5,
                // playing and volume 50 all appear, but not their order.
                var from = rig.ITunes.Count;
                rig.HomeSeer.Send("speak Dinner is ready");
                rig.HomeSeer.WaitFor("Speaking: Dinner is ready");
                Assert.StartsWith("Paused", rig.ITunes.WaitFor("speakers:", from));
                rig.ITunes.WaitFor("volume 5;", from);
                Assert.StartsWith("Playing", rig.ITunes.WaitFor("Playing", from));
                Assert.Contains("volume 50;", rig.ITunes.WaitFor("volume 50;", from));
            }
        }

        [Fact]
        public void Instance_HasItsOwnIniPagesAndCovers()
        {
            // A named instance reads its own ini and gets its own covers folder and page link
            // name.
            using (var rig = new Rig(instance: "Living Room #2", ini: "iTunesDAAP_LivingRoom2.ini"))
            {
                rig.WaitDevice("Track", 3, "Morning Light");
                Assert.Contains("<td id=\"track\">Morning Light</td>", rig.Page("itunesdaapplayer"));
                var from = rig.ITunes.Count;
                rig.Page("itunesdaapplayer", "action=Next");
                Assert.Contains("(track 2)", rig.ITunes.WaitFor("speakers:", from));
                rig.WaitDevice("Cover", 3, "<img align=\"absmiddle\" src=\"images/iTunesDAAP//covers_LivingRoom2/cover2.jpg\"  width=\"128\" height=\"128\">");
                Assert.Contains("Link \"Player - Living Room #2\"", rig.HomeSeer.WaitFor("Player - "));
            }
        }

        [Fact]
        public void Shutdown_LogsOutAndStopsTheStatusThreads()
        {
            using (var rig = new Rig())
            {
                rig.WaitDevice("Root", 3, "Connected to 127.0.0.1:" + rig.ITunesPort);
                // "quit" on HomeSeer's input shuts the plug-in down, which must log out from
                // iTunes and stop both status threads.
                rig.HomeSeer.Send("quit");
                rig.ITunes.WaitFor("Session 101 logged out");
                rig.HomeSeer.WaitFor("Update Thread Killed!");
                rig.HomeSeer.WaitFor("Status update Thread Killed!");
                rig.HomeSeer.WaitFor("Plug-in shut down");
            }
        }

        [Fact]
        public void Discovery_LogsInWhenTheSavedHostIsAnnounced()
        {
            using (var rig = new Rig(startITunes: false))
            {
                rig.WaitDevice("Root", 3, "Disconnected");
                // Announced under another name and address, this process is logged as found but
                // not logged in to, since the saved host is 127.0.0.1.
                using (rig.StartITunes("Elsewhere", "127.0.0.2", Rig.FreePort()))
                {
                    rig.HomeSeer.WaitFor("iTunes found: Elsewhere");
                    rig.WaitDevice("Root", 3, "Disconnected");
                }
                // Started at the saved host and port, the announcement alone must bring the login,
                // the track and the master volume.
                rig.ITunes = rig.StartITunes("iTunes", "127.0.0.1", rig.ITunesPort);
                rig.WaitDevice("Root", 3, "Connected to 127.0.0.1:" + rig.ITunesPort);
                rig.WaitDevice("Track", 3, "Morning Light");
                rig.WaitDevice("Master Volume", 2, "50");
                // Exactly one login line, so discovery didn't log in twice.
                Assert.Single(rig.ITunes.Lines(), l => l.Contains("logged in"));
            }
        }

        [Fact]
        public void ITunesGone_PollingStopsAfterFiveFailures_SpeakersShowUnknown_DiscoveryLogsInAgain()
        {
            using (var rig = new Rig())
            {
                rig.WaitDevice("Track", 3, "Morning Light");
                // Killing the process makes polling fail until both threads stop.
                rig.ITunes.Dispose();
                rig.HomeSeer.WaitFor("Update Thread Killed!");
                rig.HomeSeer.WaitFor("Status update Thread Killed!");
                // Saving the host again tries to connect while nothing listens. The speakers then
                // show -1000, the unknown value named in the test.
                rig.Page("itunesdaapconfig", "form=host&host=127.0.0.1");
                rig.WaitDevice("Kitchen", 2, "-1000");
                // Same port as before; discovery must log in again with no further page action.
                rig.ITunes = rig.StartITunes("iTunes", "127.0.0.1", rig.ITunesPort);
                rig.ITunes.WaitFor("Session 101 logged in");
            }
        }

        /// <summary>
        /// Presses the control and answers the state the stand-in iTunes tells next.
        /// </summary>
        private static string Pressed(Rig rig, string device, string label)
        {
            // The count is taken first so the returned line comes from this press.
            var from = rig.ITunes.Count;
            rig.Press(device, label);
            return rig.ITunes.WaitFor("speakers:", from);
        }
    }
}
