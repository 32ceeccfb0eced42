// Stand-in for iTunes: the DACP server and the player state it answers from, with its own small
// DMAP writer. Only the paths that the plug-in calls are answered.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace ITunesStandIn
{
    internal class DacpServer
    {
        private const int STATE_PAUSED = 3;
        private const int STATE_PLAYING = 4;

        /// <summary>
        /// A speaker: id 0 is the computer's own.
        /// </summary>
        private class Speaker
        {
            public long Id;
            public string Name;
            public bool Active;
            public int Volume;
        }

        private readonly List<string[]> m_tracks;
        private readonly string m_pairingGuid;
        private readonly HashSet<int> m_sessions = new HashSet<int>();
        private readonly List<Speaker> m_speakers = new List<Speaker>
        {
            new Speaker { Id = 0, Name = "Computer", Active = true, Volume = 100 },
            new Speaker { Id = 0x1A2B3C4D5E6F, Name = "Living Room", Active = true, Volume = 80 },
            new Speaker { Id = 0x66778899AABB, Name = "Kitchen", Active = false, Volume = 50 }
        };
        private int m_nextSession = 100;
        private int m_current;
        private int m_state = STATE_PAUSED;
        private int m_shuffle;
        private int m_repeat;
        private int m_volume = 50;
        private int m_revision = 1;

        /// <summary>
        /// Each track is name, artist, album and genre.
        /// </summary>
        public DacpServer(List<string[]> tracks, string pairingGuid)
        {
            m_tracks = tracks;
            m_pairingGuid = pairingGuid;
        }

        public void Start(ushort port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }) { IsBackground = true }.Start();
        }

        private void Answer(HttpListenerContext context)
        {
            var status = 200;
            var contentType = "application/x-dmap-tagged";
            byte[] body = null;
            var path = context.Request.Url.AbsolutePath;
            var query = context.Request.QueryString;
            int session;
            try
            {
                lock (this)
                {
                    if (path == "/login")
                    {
                        if (query["pairing-guid"] == "0x" + m_pairingGuid)
                        {
                            m_sessions.Add(++m_nextSession);
                        Console.WriteLine("Session {0} logged in", m_nextSession);
                            body = Container("mlog", Int("mstt", 200), Int("mlid", m_nextSession));
                        }
                        else
                        {
                            status = 403;
                        }
                    }
                    else if (!int.TryParse(query["session-id"], out session) || !m_sessions.Contains(session))
                    {
                        status = 403;
                    }
                    else
                    {
                        switch (path)
                        {
                            case "/logout":
                                m_sessions.Remove(session);
                            Console.WriteLine("Session {0} logged out", session);
                                break;
                            // This stub answers at once with the current revision and ignores any
                            // revision-number in the query, whereas iTunes holds an update request
                            // until its revision moves past the one asked for.
                            case "/update":
                                body = Container("mupd", Int("mstt", 200), Int("musr", m_revision));
                                break;
                            // The status is also answered at once here, with no wait on
                            // revision-number as iTunes does.
                            case "/ctrl-int/1/playstatusupdate":
                                body = PlayStatus();
                                break;
                            case "/ctrl-int/1/nowplayingartwork":
                                body = Artwork();
                                contentType = "image/png";
                                break;
                            // The properties named in the query are ignored: the answer always
                            // carries only the main volume, whereas iTunes returns the properties
                            // that were asked for.
                            case "/ctrl-int/1/getproperty":
                                body = Container("cmgt", Int("mstt", 200), Int("cmvo", m_volume));
                                break;
                            case "/ctrl-int/1/getspeakers":
                                body = Container("casp", new[] { Int("mstt", 200) }.Concat(m_speakers.Select(s => Container("mdcl",
                                    s.Active ? Char("caia", 1) : new byte[0], Str("minm", s.Name), Long("msma", s.Id), Int("cmvo", s.Volume)))).ToArray());
                                break;
                            default:
                                status = Control(path.Substring(path.LastIndexOf('/') + 1), query) ? 204 : 404;
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A request it cannot carry out, such as an unknown speaker, is refused.
                Console.WriteLine("Refused {0}: {1}", context.Request.Url.PathAndQuery, ex.Message);
                status = 400;
                body = null;
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            if (body != null)
            {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            context.Response.Close();
        }

        /// <summary>
        /// Changes the state as the command says; false for a path it does not know.
        /// </summary>
        private bool Control(string command, NameValueCollection query)
        {
            switch (command)
            {
                case "playpause":
                    m_state = m_state == STATE_PLAYING ? STATE_PAUSED : STATE_PLAYING;
                    break;
                case "pause":
                    m_state = STATE_PAUSED;
                    break;
                case "nextitem":
                    m_current = (m_current + 1) % m_tracks.Count;
                    break;
                case "previtem":
                    m_current = (m_current + m_tracks.Count - 1) % m_tracks.Count;
                    break;
                case "setproperty":
                    if (query["dacp.shufflestate"] != null)
                    {
                        m_shuffle = int.Parse(query["dacp.shufflestate"]);
                    }
                    if (query["dacp.repeatstate"] != null)
                    {
                        m_repeat = int.Parse(query["dacp.repeatstate"]);
                    }
                    if (query["dmcp.volume"] != null)
                    {
                        var volume = (int)Math.Round(double.Parse(query["dmcp.volume"]));
                        if (query["include-speaker-id"] != null)
                        {
                            m_speakers.First(s => s.Id == ParseId(query["include-speaker-id"])).Volume = volume;
                        }
                        else
                        {
                            m_volume = volume;
                        }
                    }
                    break;
                case "setspeakers":
                    var active = (query["speaker-id"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(ParseId).ToList();
                    m_speakers.ForEach(s => s.Active = active.Contains(s.Id));
                    break;
                default:
                    return false;
            }
            m_revision++;
            Console.WriteLine("{0} \"{1}\" (track {2}), shuffle {3}, repeat {4}, volume {5}; speakers: {6}",
                m_state == STATE_PLAYING ? "Playing" : "Paused", m_tracks[m_current][0], m_current + 1, m_shuffle, m_repeat, m_volume,
                string.Join(", ", m_speakers.Select(s => s.Name + (s.Active ? " on " : " off ") + s.Volume)));
            return true;
        }

        private static long ParseId(string id)
        {
            return id.StartsWith("0x") ? Convert.ToInt64(id.Substring(2), 16) : long.Parse(id);
        }

        private byte[] PlayStatus()
        {
            var track = m_tracks[m_current];
            var ids = new[] { 1, 1, 1000 + m_current, 2000 + m_current }.SelectMany(id => BitConverter.GetBytes(IPAddress.HostToNetworkOrder(id))).ToArray();
            return Container("cmst", Int("mstt", 200), Int("cmsr", m_revision), Char("caps", m_state), Char("cash", m_shuffle), Char("carp", m_repeat),
                Node("canp", ids), Str("cann", track[0]), Str("cana", track[1]), Str("canl", track[2]), Str("cang", track[3]));
        }

        /// <summary>
        /// A cover drawn for the current track: a square of its own colour.
        /// </summary>
        private byte[] Artwork()
        {
            using (var image = new Bitmap(320, 320))
            using (var graphics = Graphics.FromImage(image))
            {
                graphics.Clear(Color.FromArgb((m_current * 97 + 40) % 256, (m_current * 53 + 90) % 256, (m_current * 151 + 160) % 256));
                var png = new MemoryStream();
                image.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        private static byte[] Node(string code, byte[] value)
        {
            return Encoding.ASCII.GetBytes(code).Concat(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value.Length))).Concat(value).ToArray();
        }

        private static byte[] Container(string code, params byte[][] children)
        {
            return Node(code, children.SelectMany(c => c).ToArray());
        }

        private static byte[] Char(string code, int value)
        {
            return Node(code, new[] { (byte)value });
        }

        private static byte[] Int(string code, int value)
        {
            return Node(code, BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)));
        }

        private static byte[] Long(string code, long value)
        {
            return Node(code, BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)));
        }

        private static byte[] Str(string code, string value)
        {
            return Node(code, Encoding.UTF8.GetBytes(value));
        }
    }
}
