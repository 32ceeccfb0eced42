/*
 * Posts and fetches the plug-in's web pages through Rig.Page, then checks the returned HTML, the
 * ini file and the HomeSeer process's output. Each test builds its own Rig, so settings and
 * processes don't carry over between tests.
 */
using System.IO;
using Xunit;

namespace HSPI_ITUNES_DAAP.Tests
{
    /// <summary>
    /// The Config, Player and Forum pages as the stand-in HomeSeer serves them.
    /// </summary>
    public class PagesTests
    {
        [Fact]
        public void Config_SavesTheHostAndLogsIn_RefusesAMalformedOne_RegistersTheProxySpeaker()
        {
            // The ini has an empty host, so the plug-in starts unconnected even though ITunes.exe
            // runs on the port.
            using (var rig = new Rig(host: ""))
            {
                Assert.Contains("<p id=\"connection\">Not connected</p>", rig.Page("itunesdaapconfig"));

                // A three-part address must be refused, with its quotes HTML-encoded in the
                // message, and must leave the connection unchanged.
                var page = rig.Page("itunesdaapconfig", "form=host&host=10.0.0");
                Assert.Contains("Not saved: &quot;10.0.0&quot; is not an IP address", page);
                Assert.Contains("<p id=\"connection\">Not connected</p>", page);

                // A valid host is written to the ini and logged in at once. The page already
                // reports the connection, and the Track device then fills from the running
                // process.
                page = rig.Page("itunesdaapconfig", "form=host&host=127.0.0.1");
                Assert.Contains("<p id=\"connection\">Connected to 127.0.0.1:" + rig.ITunesPort + "</p>", page);
                Assert.Contains("host=127.0.0.1", File.ReadAllText(Path.Combine(rig.Dir, "Config/iTunesDAAP.ini")));
                rig.WaitDevice("Track", 3, "Morning Light");

                // Saving the pause checkbox as on registers the proxy speaker with HomeSeer.
                Assert.Contains("name=\"pause\" value=\"on\" checked>", rig.Page("itunesdaapconfig", "form=speech&pause=on"));
                rig.HomeSeer.WaitFor("Proxy speaker: iTunesDAAP");
                // An unchecked box isn't posted, so a speech form with no pause field turns the
                // option off and removes the proxy speaker.
                rig.Page("itunesdaapconfig", "form=speech");
                rig.HomeSeer.WaitFor("Proxy speaker removed: iTunesDAAP");
            }
        }

        [Fact]
        public void Player_ShowsWhatPlaysAndItsButtonsAndFieldsAct()
        {
            using (var rig = new Rig())
            {
                // Waits for the first cover so the page is read from a fully loaded player.
                rig.WaitDevice("Cover", 3, "<img align=\"absmiddle\" src=\"images/iTunesDAAP//covers/cover1.jpg\"  width=\"128\" height=\"128\">");
                var page = rig.Page("itunesdaapplayer");
                Assert.Contains("<td id=\"track\">Morning Light</td>", page);
                Assert.Contains("<td id=\"state\">Paused</td>", page);
                Assert.Contains("src=\"images/iTunesDAAP//covers/cover1.jpg\"", page);
                Assert.Contains("<td id=\"airplay\">On</td>", page);

                // Later waits search from this count, so they see only output printed after the
                // page actions.
                var from = rig.ITunes.Count;
                rig.Page("itunesdaapplayer", "action=Next");
                Assert.Contains("(track 2)", rig.ITunes.WaitFor("speakers:", from));
                Assert.Contains("value=\"30\"> 30%", rig.Page("itunesdaapplayer", "action=volume&volume=30"));
                rig.ITunes.WaitFor("volume 30;", from);
                // The speaker is chosen by its id; toggling it turns Kitchen on at 50.
                rig.Page("itunesdaapplayer", "action=toggle&speaker=66778899AABB");
                rig.ITunes.WaitFor("Kitchen on 50", from);
            }
        }

        [Fact]
        public void Forum_SendsTheBrowserToTheForum()
        {
            // With no host and no ITunes.exe, the forum page must still answer with a zero-delay
            // refresh.
            using (var rig = new Rig(host: "", startITunes: false))
            {
                Assert.Contains("<meta http-equiv=\"refresh\" content=\"0; url=http://board.homeseer.com/forumdisplay.php?f=1147\">", rig.Page("itunesdaapforum"));
            }
        }
    }
}
