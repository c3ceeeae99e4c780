/*
 * Supervises the bot. Main starts the IRC thread, and the client's Connected event runs
 * InitBfThreads, which opens the game server socket and starts the receive and send threads. Main
 * then blocks on RestartObj until some other thread pulses it. After each wake it closes the
 * socket and posts sentinel items so the worker loops waiting on the shared queues can exit. It
 * then joins those threads and resets the login and socket state, so the next pass builds a fresh
 * connection. Static fields hold the config, logger, socket, game state, IRC client and the two
 * BlockingCollections that pass messages between threads.
 */
using System;
using System.Linq;
using IrcDotNet;
using System.Threading;
using System.Collections.Concurrent;

namespace BF3Bot {
    class Bot {
        public static Config Cfg;
        public static DataLogger Logger;
        public static BfSocket Sock;
        public static GameInfo Game;
        public static IrcClient Irc;

        public static BlockingCollection<IrcOutMsg> MsgsToIrc;
        public static BlockingCollection<IrcClient.IrcMessage> MsgsFromIrc;

        public static object RestartObj = new Object();

        public static bool LoggedIn, BfRestarted, Quit;

        private static BfRecvThread BfRecvThreadObj = null;
        private static BfSendThread BfSendThreadObj = null;
        private static IrcThread IrcThreadObj = null;

        private static Thread BF3RecvThread, BF3SendThread, IrcThread;

        public static void Main(string[] args) {
            Quit = false;
            BfRestarted = false;
            Cfg = new Config(args);
            Logger = new DataLogger(Cfg.Logging);
            
            while (true) {
                // If irc thread is active when a Bf3 server connection is lost, restart both in the correct order.
                if (IrcThreadObj == null || !IrcThreadObj.Active) {
                    // The queues and the client are only replaced when IRC is restarted; if IRC is
                    // still active, the old ones keep being used.
                    MsgsToIrc = new BlockingCollection<IrcOutMsg>();
                    MsgsFromIrc = new BlockingCollection<IrcClient.IrcMessage>();

                    Irc = new IrcClient();

                    // On these passes the game server threads start only after IRC has connected,
                    // through the event handler.
                    Irc.Connected += new EventHandler<EventArgs>(InitBfThreads);

                    IrcThreadObj = new IrcThread();
                    IrcThread = new Thread(new ThreadStart(IrcThreadObj.IrcLoop));
                    IrcThread.Start();
                }
                else {
                    // IRC is still up, so the game server threads are started directly on this
                    // thread.
                    InitBfThreads(null, null);
                }

                // Wait till signaled to restart (after Bf3 server disconnect).
                lock (RestartObj) {
                    // Monitor.Wait releases the lock and blocks until RestartObj is pulsed; a
                    // pulse sent before this wait is not remembered.
                    Monitor.Wait(RestartObj);
                }

                if (Sock != null)
                    Sock.Close();

                if (IrcThreadObj.Active)
                    MsgsToIrc.Add(
                        new IrcOutMsg(IrcOutMsg.EDestType.Both, "Notification", IrcOutMsg.ETagType.Event,
                                      new string[] { "Lost connection to Battlefield 3 server, attempting to reconnect..." }));

                MsgsFromIrc.Add(default(IrcClient.IrcMessage)); // Used to signal next loop, continue loop waiting for new messages.

                if (BF3RecvThread != null)
                    BF3RecvThread.Join();

                if (BF3SendThread != null)
                    BF3SendThread.Join();

                // Only a dead IRC thread is woken with a null item and joined, and the next pass
                // then rebuilds it.
                if (!IrcThreadObj.Active) {
                    MsgsToIrc.Add(null); // Same here.
                    IrcThread.Join();
                }

                LoggedIn = false;
                // With BfRestarted set, InitBfThreads retries on failure and announces the
                // reconnection instead of exiting.
                BfRestarted = true;

                Sock = null; // Force socket to build a new one on second pass.

                // When Quit is set, the process waits 10 seconds and then exits with code 42.
                if (Quit) {
                    Thread.Sleep(10000);
                    Environment.Exit(42);
                }
            }
        }
        
        /// <summary>
        /// Repeats until a socket is built. The first time a connection fails with BotException, it
        /// opens the config editor and exits with code 1. After a restart it posts a notice and
        /// retries every 30 seconds.
        /// </summary>
        public static void InitBfThreads(object Sender, EventArgs E) {
            // Build new socket.
            while (Sock == null) {
                try {
                    Sock = new BfSocket(Cfg.ServerAddress, Cfg.ServerPort);
                }
                catch (BotException) {
                    if (BfRestarted) {
                        MsgsToIrc.Add(
                            new IrcOutMsg(IrcOutMsg.EDestType.Both, "Notification", IrcOutMsg.ETagType.Event,
                                          new string[] { "Reconnect attempt failed, trying again in 30 seconds." }));
                        Thread.Sleep(30000);
                        continue;
                    }

                    Cfg.StartConfigEditor("Failed to connect to Battlefield 3 server, make sure server address and port are correct.");

                    Environment.Exit(1);
                }
            }
            if (BfRestarted) {
                MsgsToIrc.Add(
                    new IrcOutMsg(IrcOutMsg.EDestType.Both, "Notification", IrcOutMsg.ETagType.Event, new string[] { "Successfully reconnected to Battlefield 3 server." }));
                BfRestarted = false;
            }

            // A new GameInfo is built for each connection. BfThread copies Bot.Game in its
            // constructor, so this has to come before the thread objects below.
            Game = new GameInfo();

            // The event worker is only constructed here and handed to the receive thread; it is
            // not started in this method.
            EventWorkerThread EventThreadObj = new EventWorkerThread(Sock);
            BfRecvThreadObj = new BfRecvThread(Sock, EventThreadObj);
            BfSendThreadObj = new BfSendThread(Sock);

            BF3RecvThread = new Thread(new ThreadStart(BfRecvThreadObj.BfRecvLoop));
            BF3SendThread = new Thread(new ThreadStart(BfSendThreadObj.BfSendLoop));

            BF3RecvThread.Start();
            BF3SendThread.Start();
        }

        /// <summary>
        /// Sets Quit, sends an IRC quit, logs the exception and stack trace, then ends the process
        /// at once with code 42.
        /// </summary>
        public static void Exit(Exception Ex) {
            Quit = true;

            Console.WriteLine(DateTime.Now.ToString() + " " + "Bot Crashed, attempting to restart.");

            Irc.Quit("Uncaught exception");

            Logger.Log("Exception:\n" + Ex.ToString() + "\n" + Ex.StackTrace);

            Environment.Exit(42);
        }
    }
}
