/*
 * Follows a remote player's state by polling a DAAP/DACP server on two background threads, and
 * raises events when play state, track or cover art change. Start launches both loops. Each loop
 * sleeps a second, then fetches with its own revision number and keeps the revision the server
 * returns. Both loops share a stop flag and a failure counter; after more than five failures they
 * stop and zero the fetcher's SessionId. A track change bumps a request counter under a lock and
 * starts a cover fetch thread, which keeps its image only if no newer change came first.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Dmap;
using System.Net.Sockets;
using System.Drawing;

namespace HSPI_ITUNES_DAAP
{
    internal class Status
    {
        public delegate void TrackUpdatedEventHandler(object o, string trackName, string trackArtist, string trackAlbum, string trackGenre);
        public delegate void StateUpdatedEventHandler(
            object o, int playStatus, int repeatStatus, int shuffleStatus);
        public delegate void CoverUpdatedEventHandler(object o, Image cover);

        /// <summary>
        /// These events are raised on the polling or cover threads, not on the thread that called
        /// Start.
        /// </summary>
        public event TrackUpdatedEventHandler TrackUpdated;
        public event StateUpdatedEventHandler StateUpdated;
        public event CoverUpdatedEventHandler CoverUpdated;
        public static int REPEAT_OFF = 0;
        public static int REPEAT_SINGLE = 1;
        public static int REPEAT_ALL = 2;
        public static int SHUFFLE_OFF = 0;
        public static int SHUFFLE_ON = 1;
        public static int STATE_PAUSED = 3;
        public static int STATE_PLAYING = 4;

        public static int UPDATE_PROGRESS = 2;
        public static int UPDATE_STATE = 3;
        public static int UPDATE_TRACK = 4;
        public static int UPDATE_COVER = 5;
        public static int UPDATE_RATING = 6;
        public static int UPDATE_REVISION = 7;

        private static int MAX_FAILURES = 5;
        private static int UNKNOWN_STATUS = -1;

        /// <summary>
        /// Shared stop flag read by both loops. It is volatile, so each thread sees a write from
        /// Stop or from the other loop without a lock.
        /// </summary>
        protected volatile bool m_stopThread;
        /// <summary>
        /// The four ids decoded from the now-playing blob. Comparing them with their earlier values
        /// is how a track change is found.
        /// </summary>
        private long m_databaseId;
        private long m_playlistId;
        private long m_containerItemId;
        private long m_trackId;

        public string albumId = "";
        /// <summary>
        /// These start at -1, which no byte from the server can equal, so the first parsed status
        /// always differs and raises StateUpdated.
        /// </summary>
        private int m_repeatStatus = UNKNOWN_STATUS;
        private int m_shuffleStatus = UNKNOWN_STATUS;
        private int m_playStatus = UNKNOWN_STATUS;
        private long m_rating = -1;

        private ContentFetcher m_fetcher;

        private string m_trackName = "";
        private string m_trackArtist = "";
        private string m_trackAlbum = "";
        private string m_trackGenre = "";
        /// <summary>
        /// Both loops increment this counter and nothing resets it, so failures add up across both
        /// threads for the life of this object.
        /// </summary>
        private int m_failures;
        private Thread m_updateThread;
        private Thread m_playStatusUpdateThread;
        /// <summary>
        /// Guarded by m_coverLock together with m_coverRequest, which counts track changes so a
        /// late cover fetch can tell it is stale.
        /// </summary>
        private Image m_coverCache;
        private readonly object m_coverLock = new object();
        private int m_coverRequest;

        /// <summary>
        /// Revision numbers sent with each poll. They start at 1 and are replaced by the value each
        /// response returns.
        /// </summary>
        private long m_revision = 1;
        private long m_playStatusRevision = 1;

        public Status(ContentFetcher fetcher)
        {
            m_fetcher = fetcher;          
            // The threads are only created here. Start must be called once, since a Thread cannot
            // be started twice.
            m_updateThread = new Thread(Update);
            m_playStatusUpdateThread = new Thread(PlayStatusUpdate);
        }

        public void Start()
        {
            m_updateThread.Start();
            m_playStatusUpdateThread.Start();
        }

        private void Update()
        {
            while (true)
            {
                try
                {
                    // Sleep comes before the stop check, so Stop's Interrupt wakes it with
                    // ThreadInterruptedException, which ends the loop below.
                    Thread.Sleep(1000);
                    if (m_stopThread)
                    {
                        break;
                    }
                    
                    ContentNode response = ContentParser.Parse(ContentCodeBag.Default, m_fetcher.Fetch("/update", string.Format("revision-number={0}&daap-no-disconnect=1", m_revision)), false);
                    // Only the server revision is kept from this response and sent back on the
                    // next poll. Unboxing to int needs a boxed int; any other type throws
                    // InvalidCastException and counts as a failure.
                    m_revision = (int)response.GetChild("dmap.serverrevision").Value;
                }
                catch (Exception ex)
                {
                    // An interrupt from Stop ends the loop and is not counted as a failure.
                    if (ex is ThreadInterruptedException)
                    {
                        break;
                    }

                    Logger.LogError(string.Format("Exception in update thread, try#{0}: {1}", m_failures, ex.Message));
                    Logger.LogDebug("Stack: " + ex.StackTrace);
                    // Interlocked because the other loop increments the same counter. The log line
                    // above shows the count before this increment.
                    Interlocked.Increment(ref m_failures);

                    // With MAX_FAILURES at 5, the sixth failure trips this. The flag stops both
                    // loops at their next check, and SessionId is set to 0 on the shared fetcher.
                    if (m_failures > MAX_FAILURES)
                    {
                        m_stopThread = true;
                        m_fetcher.SessionId = 0;
                    }
                }
            }

            Logger.LogInfo("Update Thread Killed!");
        }

        private void PlayStatusUpdate()
        {
            while (true)
            {
                try
                {
                    Thread.Sleep(1000);
                    if (m_stopThread)
                    {
                        break;
                    }
                    // Same pattern as Update, but against the play status endpoint and with its
                    // own revision.
                    ContentNode response = ContentParser.Parse(ContentCodeBag.Default, m_fetcher.Fetch("/ctrl-int/1/playstatusupdate", string.Format("revision-number={0}", m_playStatusRevision)), false);
                    ParsePlayStatusUpdate(response);
                }
                catch (Exception ex)
                {
                    if (ex is ThreadInterruptedException)
                    {
                        break;
                    }

                    Logger.LogError(string.Format("Exception in play status update thread, try#{0}: {1}", m_failures, ex.Message));
                    Logger.LogDebug("Stack: " + ex.StackTrace);
                    Interlocked.Increment(ref m_failures);

                    if (m_failures > MAX_FAILURES)
                    {
                        m_stopThread = true;
                        m_fetcher.SessionId = 0;
                    }
                }
            }

            Logger.LogInfo("Status update Thread Killed!");
        }

        /**
         * Stop the background threads that fetch updates from the server
         */

        public void Stop()
        {
            Logger.LogDebug("trying to destroy internal status thread");
            // With the flag set first, a loop already past its sleep exits at its next check.
            // Interrupt wakes a loop blocked in Sleep or at its next blocking call.
            m_stopThread = true;
            if (m_updateThread.IsAlive)
            {
                m_updateThread.Interrupt();
                // Join waits for the loop to finish, including any fetch it is in the middle of.
                m_updateThread.Join();
            }

            if (m_playStatusUpdateThread.IsAlive)
            {
                m_playStatusUpdateThread.Interrupt();
                m_playStatusUpdateThread.Join();
            }
        }

        /**
         * Parses a playstatus response from the server.
         */

        private void ParsePlayStatusUpdate(ContentNode response)
        {
            int updateMask = UPDATE_PROGRESS;
            ContentNode playStatus = response.GetChild("dmcp.status");
            if (playStatus == null)
            {
                // A response without dmcp.status is ignored and the revision is kept, so the next
                // poll sends the same number.
                return;
            }
            else
            {
                m_playStatusRevision = (int)response.GetChild("dmcp.mediarevision").Value;
            }


            // Check for track changes
            ContentNode nowplaying = playStatus.GetChild("dacp.nowplaying");

            // Snapshot of the ids before ExtractNowPlaying overwrites them.
            long previousDatabaseId = m_databaseId;
            long previousPlaylistId = m_playlistId;
            long previousContainerItemId = m_containerItemId;
            long previousTrackId = m_trackId;

            string newTrackName = "";
            string newTrackArtist = "";
            string newTrackAlbum = "";
            string newTrackGenre = "";

            // With no now-playing node the ids keep their old values, so no track change is seen
            // and the empty names are never applied.
            if (nowplaying != null)
            {
                // The blob needs at least 16 bytes; a shorter one throws inside BitConverter, and
                // the polling loop counts that as a failure.
                ExtractNowPlaying((byte[])nowplaying.Value);
                newTrackName = (string)playStatus.GetChild("dacp.nowplayingname").Value;
                newTrackArtist = (string)playStatus.GetChild("dacp.nowplayingartist").Value;
                newTrackAlbum = (string)playStatus.GetChild("dacp.nowplayingalbum").Value;
                newTrackGenre = (string)playStatus.GetChild("dacp.nowplayinggenre").Value;
            }

            // These casts unbox bytes, so state, shuffle and repeat fall in 0 to 255. State 4
            // matches STATE_PLAYING and state 3 matches STATE_PAUSED.
            int newPlayStatus = (byte)playStatus.GetChild("dacp.state").Value;
            int newShuffleStatus = (byte)playStatus.GetChild("dacp.shuffle").Value;
            int newRepeatStatus = (byte)playStatus.GetChild("dacp.repeat").Value;

            // If any one of the three differs, all three are stored and StateUpdated fires once
            // with them.
            if ((m_playStatus != newPlayStatus) || (m_shuffleStatus != newShuffleStatus) || (m_repeatStatus != newRepeatStatus))
            {
                updateMask |= UPDATE_STATE;
                m_playStatus = newPlayStatus;
                m_shuffleStatus = newShuffleStatus;
                m_repeatStatus = newRepeatStatus;
                if (StateUpdated != null)
                {
                    StateUpdated(this, m_playStatus, m_repeatStatus, m_shuffleStatus);
                }
            }
            // A change in any of the four ids counts as a new track, even when the names are the
            // same.
            if ((m_trackId != previousTrackId) || (m_containerItemId != previousContainerItemId) || (m_playlistId != previousPlaylistId) || (m_databaseId != previousDatabaseId))
            {
                updateMask |= UPDATE_TRACK;
                m_trackName = newTrackName;
                m_trackArtist = newTrackArtist;
                m_trackAlbum = newTrackAlbum;
                m_trackGenre = newTrackGenre;
                // The old image is disposed and cleared first; otherwise FetchCover would see a
                // cached cover and skip the fetch. Under the lock no fetch thread is using the
                // image, and the new request number makes a fetch still running for an earlier
                // track drop its cover.
                lock (m_coverLock)
                {
                    m_coverRequest++;
                    if (m_coverCache != null)
                    {
                        m_coverCache.Dispose();
                        m_coverCache = null;
                    }
                }
                // Called after the cache is cleared, so the null check in FetchCover passes and a
                // fetch starts.
                FetchCover();
                // Fires without waiting for the cover; CoverUpdated follows later from the fetch
                // thread.
                if (TrackUpdated != null)
                    TrackUpdated(this, m_trackName, m_trackArtist, m_trackAlbum, m_trackGenre);
            }
        }

        /**
         * Extracts the 4 ids from the nowplaying parameter
         */
        private void ExtractNowPlaying(byte[] bs)
        {
            // Each id is a 4-byte big-endian int at offsets 0, 4, 8 and 12. NetworkToHostOrder
            // swaps the bytes on little-endian hosts, so 00 00 00 2A gives 42, which is then
            // widened to long.
            m_databaseId = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bs, 0));
            m_playlistId = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bs, 4));
            m_containerItemId = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bs, 8));
            m_trackId = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bs, 12));
        }


        /**
         * Fetcher for the now playing cover
         */

        private void FetchCover()
        {
            // The cache is read without the lock here; a non-null cover means one is already held,
            // and no fetch starts.
            if (m_coverCache == null)
            {
                // The request number is captured now, so the thread can tell whether a newer track
                // change happened before its image arrived.
                int request = m_coverRequest;
                new Thread(() =>
                {
                    try
                    {
                        // Asks for artwork with mw and mh set to 320. This call blocks on the
                        // network outside the lock.
                        Image cover = m_fetcher.FetchImage("/ctrl-int/1/nowplayingartwork", "mw=320&mh=320", null, 0);
                        lock (m_coverLock)
                        {
                            // The counter has moved on, so this image belongs to an earlier track
                            // and is disposed instead of cached.
                            if (request != m_coverRequest)
                            {
                                cover.Dispose();
                                return;
                            }
                            m_coverCache = cover;
                            // Handlers run on the fetch thread while the lock is held. They
                            // receive the cached image, which the next track change disposes.
                            if (CoverUpdated != null)
                                CoverUpdated(this, m_coverCache);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures here are only logged and never touch m_failures. The cache
                        // stays null, so the next track change tries again.
                        Logger.LogInfo("FetchCover: " + ex.Message);
                    }
                }).Start();
            }
        }
    }
}
