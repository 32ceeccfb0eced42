/*
 * Drives DacpClient against a real ITunes.exe process and reads each outcome from that process's
 * output. xUnit builds a new instance for every test, so each test gets its own process on a fresh
 * port, started in the temp folder. The constructor waits for the "Announced" line, so the DACP
 * port already answers before any test runs. Act and Wait turn the asynchronous client and process
 * into step-by-step checks, and Dispose logs out before killing the process.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Dmap;
using Xunit;

namespace HSPI_ITUNES_DAAP.Tests
{
    /// <summary>
    /// DacpClient against the stand-in iTunes, whose output tells its state after each change.
    /// </summary>
    public class DacpClientTests : IDisposable
    {
        /// <summary>
        /// Same value as the ITunes.exe default --guid; the refusal test uses a different one.
        /// </summary>
        private const string PAIRING_GUID = "0000000000000002";
        private readonly int m_port = Rig.FreePort();
        private readonly StandIn m_iTunes;
        private readonly DacpClient m_client;

        public DacpClientTests()
        {
            m_iTunes = new StandIn("ITunes.exe", "--address 127.0.0.1 --port " + m_port, Path.GetTempPath());
            m_iTunes.WaitFor("Announced");
            // The client is only built here; each test calls Login itself when it needs a session.
            m_client = new DacpClient(IPAddress.Loopback, (ushort)m_port);
        }

        public void Dispose()
        {
            m_client.Logout();
            m_iTunes.Dispose();
        }

        /// <summary>
        /// The line count is taken before the control runs, so WaitFor skips earlier "speakers:"
        /// lines and returns the first state line printed after this change. Without it, a previous
        /// state would match at once.
        /// </summary>
        private string Act(Action control)
        {
            var from = m_iTunes.Count;
            control();
            return m_iTunes.WaitFor("speakers:", from);
        }

        [Fact]
        public void Login_StatusChangesReachTheClientsEvents()
        {
            var tracks = new List<string>();
            var states = new List<int>();
            var covers = new List<int>();
            // Events arrive on the client's own threads, so each list is filled under a lock. Each
            // entry joins the four strings as name/artist/album/genre.
            m_client.TrackUpdated += (o, name, artist, album, genre) => { lock (tracks) { tracks.Add(string.Join("/", name, artist, album, genre)); } };
            m_client.StateUpdated += (o, play, repeat, shuffle) => { lock (states) { states.Add(play); } };
            // Only the top-left pixel's ARGB value is kept, which is enough to tell two covers
            // apart.
            m_client.CoverUpdated += (o, cover) => { lock (covers) { covers.Add(((Bitmap)cover).GetPixel(0, 0).ToArgb()); } };

            m_client.Login(PAIRING_GUID);
            // Login alone must deliver exactly one track, one state and one cover. Wait compares
            // with ==, so an extra event would make it time out.
            Wait(() => tracks.Count == 1 && states.Count == 1 && covers.Count == 1);
            Act(m_client.ControlNext);
            Act(m_client.ControlPlay);

            // Next then Play must add exactly one more of each: the second track, the playing
            // state and a different cover.
            Wait(() => tracks.Count == 2 && states.Count == 2 && covers.Count == 2);
            Assert.Equal(new[] { "Morning Light/The Harbour Band/Coastline/Folk", "Second Wind/Mara Voss/Open Roads/Rock" }, tracks);
            Assert.Equal(new[] { Status.STATE_PAUSED, Status.STATE_PLAYING }, states);
            Assert.NotEqual(covers[0], covers[1]);
        }

        [Fact]
        public void Controls_ChangeTheStandInsState()
        {
            m_client.Login(PAIRING_GUID);

            Assert.StartsWith("Playing \"Morning Light\"", Act(m_client.ControlPlay));
            m_client.ControlPlay();
            // Previous from the first track is expected to land on track 4, and Next from there
            // returns to track 1.
            Assert.StartsWith("Playing \"Paper Planes\" (track 4)", Act(m_client.ControlPrev));
            Assert.StartsWith("Paused", Act(m_client.ControlPause));
            Assert.Contains("(track 1)", Act(m_client.ControlNext));
            Assert.Contains("shuffle 1,", Act(() => m_client.ControlShuffle(Status.SHUFFLE_ON)));
            Assert.Contains("repeat 2,", Act(() => m_client.ControlRepeat(Status.REPEAT_ALL)));
            // Act only waits for the state line; the volume is then read back through the client.
            Act(() => m_client.SetMasterVolume(30));
            Assert.Equal(30, m_client.GetMasterVolume());

            double master;
            var speakers = m_client.GetSpeakers(out master);
            // Turns on only Kitchen and the local speaker. The expected line shows Living Room
            // off, still at its earlier level.
            speakers.ForEach(s => s.Active = s.Name == "Kitchen" || s.IsLocalSpeaker());
            Assert.EndsWith("Computer on 100, Living Room off 80, Kitchen on 50", Act(() => m_client.SetSpeakers(speakers)));
        }

        [Fact]
        public void SetSpeakerVolume_AboveTheMasterRaisesIt_BelowIsRelative()
        {
            m_client.Login(PAIRING_GUID);
            double master;
            var speakers = m_client.GetSpeakers(out master);
            var livingRoom = speakers.Single(s => s.Name == "Living Room");
            Assert.Equal(new double[] { 50, 40, 25 }, speakers.Select(s => s.AbsoluteVolume));

            // 70 is above the master, so the master rises to 70. The first speaker's relative
            // volume becomes 50/70 = 71 and Living Room's becomes 70/70 = 100.
            Assert.Equal(70, m_client.SetSpeakerVolume(speakers, livingRoom, 70, master));
            speakers = m_client.GetSpeakers(out master);
            Assert.Equal(70, master);
            Assert.Equal(new double[] { 71, 100 }, speakers.Take(2).Select(s => s.RelativeVolume));

            // 35 is below the master of 70, so the master stays. Living Room's relative volume
            // becomes 35/70 = 50, and the first speaker keeps 71.
            Assert.Equal(70, m_client.SetSpeakerVolume(speakers, speakers[1], 35, master));
            speakers = m_client.GetSpeakers(out master);
            Assert.Equal(new double[] { 70, 50, 71 }, new[] { master, speakers[1].RelativeVolume, speakers[0].RelativeVolume });
        }

        [Fact]
        public void Login_RefusedOrUnreachable_IsALoginExceptionWithItsCause()
        {
            // The process doesn't know this pairing guid, and the HTTP 403 must surface in the
            // inner exception's message.
            var refused = Assert.Throws<LoginException>(() => m_client.Login("00000000000000FF"));
            Assert.Contains("403", refused.InnerException.Message);

            // A fresh port with no listener, so the connection fails and the WebException is kept
            // as the cause.
            var unreachable = Assert.Throws<LoginException>(() => new DacpClient(IPAddress.Loopback, (ushort)Rig.FreePort()).Login(PAIRING_GUID));
            Assert.IsType<WebException>(unreachable.InnerException);
            // The refused login leaves m_client not logged in.
            Assert.False(m_client.IsLogged());
        }

        private static void Wait(Func<bool> done)
        {
            // Polls every 100 ms for up to 20 seconds. The final Assert.True reports a condition
            // that is still false at the deadline.
            for (var deadline = DateTime.Now.AddSeconds(20); !done() && DateTime.Now < deadline; Thread.Sleep(100))
            {
            }
            Assert.True(done());
        }
    }
}
