/*
 * Runs the bot's outbound side toward a game server over BfSocket. It logs in, turns on server
 * events, starts periodic timers, then waits on the IRC message queue and turns '!' commands into
 * server requests and IRC replies. Each command is looked up in a handler table built at
 * construction and filtered by the config's enable flags and the admin-channel rule. It then runs
 * on a thread-pool thread through ThreadPoolCallback. Handlers report bad usage, bot errors and
 * server rejections by throwing, and the callback turns each kind into a reply, a restart signal
 * or a bot exit.
 */
namespace BF3Bot {
using System;
using System.Threading;
using System.Text.RegularExpressions;
using System.Timers;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using IrcDotNet;
using BF3Bot.Common;

using Timer = System.Timers.Timer;
using IrcMessage = IrcDotNet.IrcClient.IrcMessage;

/// <summary>
/// Handlers and timer callbacks in this class run on pool and timer threads at the same time as
/// each other, and all of them reach the server through the one Sock inherited from BfThread.
/// </summary>
internal class BfSendThread : BfThread {
	/// <summary>
	/// Carries everything one queued command needs through ThreadPool.QueueUserWorkItem, which
	/// passes a single object; as a struct it is boxed on enqueue and unboxed in
	/// ThreadPoolCallback.
	/// </summary>
	public struct ThreadPoolParams {
		public ThreadPoolParams(string[] A, CmdFuncData F, IrcMessage M, bool B,
		                        int T) {
			Arguments = A;
			FuncData = F;
			Msg = M;
			BotSpecific = B;
			ThreadId = T;
		}

		public string[] Arguments;
		public bool BotSpecific;

		public CmdFuncData FuncData;

		public IrcMessage Msg;

		/// <summary>
		/// Taken from BfSendThreadId and used only to name the pool thread in the start and finish
		/// log lines.
		/// </summary>
		public int ThreadId;
	}

	/// <summary>
	/// Keyed by the lower-cased command word including its '!'. Several keys share one handler,
	/// such as '!si' and '!serverinfo'. '!yell', '!pyell' and '!tyell' reuse the message handlers,
	/// which tell the variants apart by the Tag string, so Tag values must stay in step with those
	/// handlers.
	/// </summary>
	private readonly Dictionary<string, CmdFuncData> CmdFuncs;

	/// <summary>
	/// Incremented once per dispatch in ProcessIrcMsg, which runs only on the loop thread, so ids
	/// form a plain increasing sequence.
	/// </summary>
	private int BfSendThreadId;

	/// <summary>
	/// Filled by InitTimers and stopped when BfSendLoop leaves its queue loop.
	/// </summary>
	private List<Misc.BFTimer> Timers;

	/// <summary>
	/// Created in InitTimers only when a rotation interval is configured, which is also the only
	/// case in which SendRotMsg is scheduled.
	/// </summary>
	public Random RotRand;
	/// <summary>
	/// Index of the last rotation line sent; SendRotMsg redraws until it gets a different one.
	/// Because it starts at 0, with two or more lines the first draw after startup also skips index
	/// 0.
	/// </summary>
	public int LastRotIndex;

	/// <summary>
	/// Builds the command table at construction, before BfSendLoop can dispatch any message.
	/// </summary>
	public BfSendThread(BfSocket S) : base(S) {
		BfSendThreadId = 0;
		CmdFuncs = new Dictionary<string, CmdFuncData>();
		InitCmdFuncs();
	}

	/// <summary>
	/// The arguments line up with what the rest of the class reads back: the handler, the reply
	/// MsgType, the AdminOnly flag, the Tag used in replies and logs, and the Usage text sent when
	/// a handler throws ArgumentException.
	/// </summary>
	private void InitCmdFuncs() {
		CmdFuncs["!help"] = new CmdFuncData(HelpCmd,
		                                    IrcOutMsg.EMsgType.Privmsg,
		                                    false,
		                                    "Help",
		                                    "'!help' " +
		                                    "to display a message containing all " +
		                                    "available commands.");
		CmdFuncs["!hostmsg"] = new CmdFuncData(HostMsgCmd,
		                                       IrcOutMsg.EMsgType.Privmsg,
		                                       true,
		                                       "HostMsg",
		                                       "'!hostmsg <text>' to send a server " +
		                                       "message to the game.");
		CmdFuncs["!serverinfo"] = new CmdFuncData(ServerInfoCmd,
		                                          IrcOutMsg.EMsgType.Privmsg,
		                                          false,
		                                          "ServerInfo",
		                                          "'!serverinfo' to display the " +
		                                          "server information.");
		CmdFuncs["!si"] = new CmdFuncData(ServerInfoCmd,
		                                  IrcOutMsg.EMsgType.Privmsg,
		                                  false,
		                                  "ServerInfo",
		                                  "'!si' to display the server information.");
		CmdFuncs["!players"] = new CmdFuncData(PlayersCmd,
		                                       IrcOutMsg.EMsgType.Privmsg,
		                                       false,
		                                       "Players",
		                                       "'!players' to get the current playerlist.");
		CmdFuncs["!pl"] = new CmdFuncData(PlayersCmd,
		                                  IrcOutMsg.EMsgType.Privmsg,
		                                  false,
		                                  "Players",
		                                  "'!pl' to get the current " +
		                                  "playerlist.");
		CmdFuncs["!playerinfo"] = new CmdFuncData(PlayerInfoCmd,
		                                          IrcOutMsg.EMsgType.Privmsg,
		                                          false,
		                                          "PlayerInfo",
		                                          "'!playerinfo <name>' to get " +
		                                          "information about a player.");
		CmdFuncs["!pi"] = new CmdFuncData(PlayerInfoCmd,
		                                  IrcOutMsg.EMsgType.Privmsg,
		                                  false,
		                                  "PlayerInfo",
		                                  "'!pi <name>' to get information " +
		                                  "about a player.");
		CmdFuncs["!maplist"] = new CmdFuncData(MapListCmd,
		                                       IrcOutMsg.EMsgType.Privmsg,
		                                       false,
		                                       "MapList",
		                                       "'!maplist' to get the current " +
		                                       "map list.");
		CmdFuncs["!nextmap"] = new CmdFuncData(NextMapCmd,
		                                       IrcOutMsg.EMsgType.Privmsg,
		                                       false,
		                                       "NextMap",
		                                       "'!nm' to get the next map.");
		CmdFuncs["!nm"] = new CmdFuncData(NextMapCmd,
		                                  IrcOutMsg.EMsgType.Privmsg,
		                                  false,
		                                  "NextMap",
		                                  "'!nextmap' to get the next map.");
		CmdFuncs["!msg"] = new CmdFuncData(MsgCmd,
		                                   IrcOutMsg.EMsgType.Privmsg,
		                                   false,
		                                   "Msg",
		                                   "'!msg <msg>' to send a message to the game.");
		CmdFuncs["!pmsg"] = new CmdFuncData(PMsgCmd,
		                                    IrcOutMsg.EMsgType.Privmsg,
		                                    true,
		                                    "PMsg",
		                                    "'!pmsg <player> <msg>' to send a " +
		                                    "message to a player.");
		CmdFuncs["!tmsg"] = new CmdFuncData(TMsgCmd,
		                                    IrcOutMsg.EMsgType.Privmsg,
		                                    true,
		                                    "TMsg",
		                                    "'!tmsg <team> <msg>' to send a " +
		                                    "message to a team.");
		// Shares MsgCmd with '!msg'; the Tag "Yell" is what makes MsgCmd read a duration before
		// the text.
		CmdFuncs["!yell"] = new CmdFuncData(MsgCmd,
		                                    IrcOutMsg.EMsgType.Privmsg,
		                                    true,
		                                    "Yell",
		                                    "'!yell <duration (s)> <msg>' to yell " +
		                                    "at all players.");
		// Shares PMsgCmd with '!pmsg'; the Tag "PYell" makes it expect a duration after the player
		// word.
		CmdFuncs["!pyell"] = new CmdFuncData(PMsgCmd,
		                                     IrcOutMsg.EMsgType.Privmsg,
		                                     true,
		                                     "PYell",
		                                     "'!pyell <player> <duration (s)> <msg>' " +
		                                     "to yell at a player.");
		// Shares TMsgCmd with '!tmsg'; the Tag "TYell" makes it expect a duration after the team
		// word.
		CmdFuncs["!tyell"] = new CmdFuncData(TMsgCmd,
		                                     IrcOutMsg.EMsgType.Privmsg,
		                                     true,
		                                     "TYell",
		                                     "'!tyell <team> <duration (s)> <msg>' " +
		                                     "to yell to a team.");
		CmdFuncs["!kill"] = new CmdFuncData(KillCmd,
		                                    IrcOutMsg.EMsgType.Privmsg,
		                                    true,
		                                    "Kill",
		                                    "'!kill <player>' to kill a player.");
		CmdFuncs["!kick"] = new CmdFuncData(KickCmd,
		                                    IrcOutMsg.EMsgType.Privmsg,
		                                    true,
		                                    "Kick",
		                                    "'!kick <player> [reason]' to kick a " +
		                                    "player.");
		CmdFuncs["!move"] = new CmdFuncData(MoveCmd,
		                                    IrcOutMsg.EMsgType.Privmsg,
		                                    true,
		                                    "Move",
		                                    "'!move <player> <team>' to move a " +
		                                    "player to a different team.");
		CmdFuncs["!restartround"] = new CmdFuncData(RestartRoundCmd,
		                                            IrcOutMsg.EMsgType.Privmsg,
		                                            true,
		                                            "RestartRound",
		                                            "'!restartround' to restart the " +
		                                            "current round.");
		CmdFuncs["!endround"] = new CmdFuncData(EndRoundCmd,
		                                        IrcOutMsg.EMsgType.Privmsg,
		                                        true,
		                                        "EndRound",
		                                        "'!endround [winning team]' to end " +
		                                        "the current round, winning " +
		                                        "team is optional.");
		CmdFuncs["!setnextmap"] = new CmdFuncData(SetNextMapCmd,
		                                          IrcOutMsg.EMsgType.Privmsg,
		                                          true,
		                                          "SetNextMap",
		                                          "'!setnextmap <map>' to set the " +
		                                          "next map.");
		CmdFuncs["!restartbot"] = new CmdFuncData(RestartBotCmd,
		                                          IrcOutMsg.EMsgType.Privmsg,
		                                          true,
		                                          "RestartBot",
		                                          "'!restartbot' to restart the " +
		                                          "bot.");
		CmdFuncs["!quitbot"] = new CmdFuncData(QuitBotCmd,
		                                       IrcOutMsg.EMsgType.Privmsg,
		                                       true,
		                                       "QuitBot",
		                                       "'!quitbot' to make the bot quit.");

		CmdFuncs["!banplayer"] = new CmdFuncData(BanPlayerCmd,
		                                         IrcOutMsg.EMsgType.Privmsg,
		                                         true,
		                                         "BanPlayer",
		                                         "'!banplayer <player> <idtype> " +
		                                         "<duration> [reason]' to ban a" +
		                                         " player that's in-game by a " +
		                                         "certain idtype. <idtype> can be" +
		                                         " 'guid', 'ip' or 'name'. " +
		                                         "<duration> can be 'perm', " +
		                                         "'rounds <int>' or 'seconds " +
		                                         "<int>'.");
		CmdFuncs["!removeban"] = new CmdFuncData(RemoveBanCmd,
		                                         IrcOutMsg.EMsgType.Privmsg,
		                                         true,
		                                         "RemoveBan",
		                                         "'!removeban <idtype> <id>' to " +
		                                         "remove an entry from the " +
		                                         "banlist. <idtype> can be 'guid'" +
		                                         ", 'ip' or 'name'.");
		CmdFuncs["!addban"] = new CmdFuncData(AddBanCmd,
		                                      IrcOutMsg.EMsgType.Privmsg,
		                                      true,
		                                      "AddBan",
		                                      "'!addban <idtype> <id> <duration> " +
		                                      "[reason]' to add an entry to the " +
		                                      "banlist. <idtype> can be 'guid'," +
		                                      " 'ip' or 'name'. <duration> " +
		                                      "can be 'perm', 'rounds <int>' or " +
		                                      "'seconds <int>'.");
		// '!banlist' and '!rotlist' are the only entries that reply as Notice instead of Privmsg.
		CmdFuncs["!banlist"] = new CmdFuncData(BanListCmd,
		                                       IrcOutMsg.EMsgType.Notice,
		                                       true,
		                                       "BanList",
		                                       "'!banlist [idtype] [id]' to " +
		                                       "display the banlist. " +
		                                       "[idtype] and [id] can be used " +
		                                       "to show a part of the banlist." +
		                                       " [idtype] can be 'guid', 'ip' " +
		                                       "or 'name'.");
		CmdFuncs["!rotdel"] = new CmdFuncData(RotDelCmd,
		                                      IrcOutMsg.EMsgType.Privmsg,
		                                      true,
		                                      "RotDel",
		                                      "'!rotdel <num>' to delete a " +
		                                      "message from the message rotation.");
		CmdFuncs["!rotadd"] = new CmdFuncData(RotAddCmd,
		                                      IrcOutMsg.EMsgType.Privmsg,
		                                      true,
		                                      "RotAdd",
		                                      "'!rotadd <msg>' to add a message " +
		                                      "to the message rotation.");
		CmdFuncs["!rotlist"] = new CmdFuncData(RotListCmd,
		                                       IrcOutMsg.EMsgType.Notice,
		                                       true,
		                                       "RotList",
		                                       "'!rotlist' to show the message " +
		                                       "rotation.");
		CmdFuncs["!scores"] = new CmdFuncData(ScoresCmd,
		                                      IrcOutMsg.EMsgType.Privmsg,
		                                      false,
		                                      "Scores",
		                                      "'!scores' to show the team scores.");
		// The words after '!sendreq' go to the server unchanged, with no check on which request
		// they form.
		CmdFuncs["!sendreq"] = new CmdFuncData(SendReqCmd,
		                                       IrcOutMsg.EMsgType.Privmsg,
		                                       true,
		                                       "SendReq",
		                                       "'!sendreq <words>' to send a " +
		                                       "request to the server.");

		// Enabling only goes one way here: a command becomes active when Bot.Cfg.Funcs has its key
		// set to true. Missing or false entries leave Disabled as CmdFuncData set it. Aliases have
		// their own keys, so each alias needs its own config entry.
		foreach(KeyValuePair<string, CmdFuncData> E in CmdFuncs)
			if(Bot.Cfg.Funcs.ContainsKey(E.Key) && Bot.Cfg.Funcs[E.Key])
				CmdFuncs[E.Key].Disabled = false;
	}

	/// <summary>
	/// Runs on the send thread for the whole session. Login comes first because the timers and
	/// ProcessGameTransition all send requests over the same socket. Bot.LoggedIn is raised only
	/// after the initial game state has been attempted.
	/// </summary>
	public void BfSendLoop() {
		Login();

		InitTimers();

		try {
			// A socket failure here marks this thread inactive and wakes whatever waits on
			// Bot.RestartObj; execution still continues into the queue loop below.
			Game.ProcessGameTransition();
		}
		catch(BfSocketException) {
			Active = false;
			lock(Bot.RestartObj) {
				Monitor.Pulse(Bot.RestartObj);
			}
		}

		Bot.LoggedIn = true;

		while(true) {
			// Take waits for the next message from the IRC side. A message with a null Prefix
			// serves as the stop marker and ends the loop instead of being dispatched.
			IrcMessage M = Bot.MsgsFromIrc.Take();

			if(M.Prefix == null)
				break;

			ProcessIrcMsg(M);
		}

		// Stopping every timer keeps the rotation, score and check callbacks from sending on the
		// socket after the loop has ended.
		foreach(Misc.BFTimer T in Timers)
			T.StopTimer();
	}

	/// <summary>
	/// Failures do not return early: they pass a readable reason to Bot.Cfg.StartConfigEditor, and
	/// a server error not listed below leaves that reason empty.
	/// </summary>
	private void Login() {
		try {
			Sock.SendRequest("login.plainText", Bot.Cfg.ServerAdminPass);
		}
		catch(BfRequestException E) {
			string Errmsg = "";

			// InvalidArguments is reported the same way as a wrong password.
			if(E.Message == "InvalidPassword" ||
			   E.Message == "InvalidArguments")
				Errmsg = "Failed to log in to Battlefield 3 server, password " +
					     "is invalid.";
			else if(E.Message == "PasswordNotSet")
				Errmsg = "Failed to log in to Battlefield 3 server, server " +
					     "does not have an admin password.";

			Bot.Cfg.StartConfigEditor(Errmsg);
		}
		catch(BfSocketException E) {
			string Errmsg = "";

			if(E.ErrorCode == BfSocketException.ErrCode.NonResponsive)
				Errmsg = "Failed to log in to Battlefield 3 server, server is " +
					     "not responding to requests, reboot server.";
			else if(E.ErrorCode == BfSocketException.ErrCode.SocketErr)
				Errmsg = "Failed to log in to Battlefield 3 server due to a " +
					     "socket error.";

			// When the game side has been restarted, the IRC connection is also closed, using the
			// same reason without its trailing period.
			if(Bot.BfRestarted)
				Bot.Irc.Quit(Errmsg.TrimEnd('.'));

			Bot.Cfg.StartConfigEditor(Errmsg);
		}

		// Asks the server to send events over this connection; this line is reached after either
		// catch block too.
		Sock.SendRequest("admin.eventsEnabled", "true");
	}

	/// <summary>
	/// Runs one command on a pool thread and converts its exceptions into outcomes. BotException
	/// text goes back as 'Error: ...', and a server rejection quotes the server's reply. A socket
	/// failure stops this thread and wakes the restart waiter, ArgumentException sends the
	/// command's Usage text, and anything else ends the bot through Bot.Exit. Exception is caught
	/// last so the narrower cases are handled first.
	/// </summary>
	private void ThreadPoolCallback(Object In) {
		ThreadPoolParams P = (ThreadPoolParams) In;

		// The name built from ThreadId prefixes both log lines, so the start and finish of
		// concurrent commands can be paired.
		Thread.CurrentThread.Name = "BfSendThread " + P.ThreadId.ToString();

		Bot.Logger.Log(Thread.CurrentThread.Name + " accepted '" + P.FuncData.Tag +
			           string.Join(" ", P.Arguments) + "'.");

		try {
			P.FuncData.Handler(P.Msg, P.Arguments,
			                   P.BotSpecific, P.FuncData);
		}
		catch(BotException E) {
			SendToIrc(IrcOutMsg.EMsgType.Privmsg,
			          P.Msg,
			          P.FuncData.Tag,
			          IrcOutMsg.ETagType.Response,
			          new [] {"Error: " + E.Message});
		}
		catch(BfRequestException E) {
			SendToIrc(IrcOutMsg.EMsgType.Privmsg,
			          P.Msg,
			          P.FuncData.Tag,
			          IrcOutMsg.ETagType.Response,
			          new [] {"Could not execute command. Server " +
				          "response was: '" + E.Message + "'."});
		}
		catch(BfSocketException) {
			Active = false;
			lock(Bot.RestartObj) {
				Monitor.Pulse(Bot.RestartObj);
			}
		}
		catch(ArgumentException) {
			SendToIrc(IrcOutMsg.EMsgType.Privmsg,
			          P.Msg,
			          P.FuncData.Tag,
			          IrcOutMsg.ETagType.Response,
			          new [] {P.FuncData.Usage});
		}
		catch(Exception E) {
			Bot.Exit(E);
		}

		Bot.Logger.Log(Thread.CurrentThread.Name + " finished '" +
			           P.FuncData.Tag + "'.");
	}

	private void ProcessIrcMsg(IrcMessage Msg) {
		string Chan = Msg.Parameters[0].ToLower();

		string MsgStr = Msg.Parameters[1];

		bool BotSpecific = !(Msg.Parameters[1].IndexOf('!') == 0);

		List<string> Args = MsgStr.Split(' ').ToList();

		if(BotSpecific)
			Args.RemoveAt(0);

		string WholeCmd = Args.First().ToLower();

		// Words that are not in the table are ignored without a reply, so ordinary channel chat
		// passes through untouched.
		if(!CmdFuncs.ContainsKey(WholeCmd))
			return;

		CmdFuncData FuncData = CmdFuncs[WholeCmd];

		// The disabled check runs before the admin-channel check, so a disabled admin command
		// still gets an error reply in any channel.
		if(FuncData.Disabled) {
			SendToIrc(IrcOutMsg.EMsgType.Privmsg,
			          Msg,
			          FuncData.Tag,
			          IrcOutMsg.ETagType.Response,
			          new [] {"Error: Command '" + WholeCmd +
				          "' has been disabled in configuration."});
			return;
		}

		// Admin-only commands from outside Bot.Cfg.AdminChan are dropped silently. Chan is
		// lower-cased, so this matches only when AdminChan is stored in lower case.
		if(FuncData.AdminOnly && Chan != Bot.Cfg.AdminChan)
			return;

		// Removes the command word so handlers see only their arguments.
		Args.RemoveAt(0);

		ThreadPoolParams TPP = new ThreadPoolParams(Args.ToArray(), FuncData, Msg, BotSpecific,
		                                            BfSendThreadId++);

		// Each handler runs on the thread pool, so a slow server request does not hold up the
		// queue, and several commands can run at once against the same Sock and Game.
		ThreadPool.QueueUserWorkItem(ThreadPoolCallback, TPP);
	}

	/// <summary>
	/// Timer intervals are in milliseconds: 600000 is ten minutes and 3600000 one hour. The
	/// configured score and rotation intervals are in seconds, so 30 becomes 30000, and a value of
	/// 0 leaves that timer out.
	/// </summary>
	private void InitTimers() {
		Timers = new List<Misc.BFTimer>();

		Timers.Add(new Misc.BFTimer(600000, CheckConnection));

		if(Bot.Cfg.UpdateNotifications)
			Timers.Add(new Misc.BFTimer(3600000, CheckUpdate, true));
		else
			SendToIrc(IrcOutMsg.EDestType.Admin, "Notification", IrcOutMsg.ETagType.Event, new [] {
					  "Update notifications are disabled, to enable them change the config."}
					  );

		if(Bot.Cfg.ScoreOutputInt != 0)
			Timers.Add(new Misc.BFTimer(Bot.Cfg.ScoreOutputInt * 1000, SpamScore));

		if(Bot.Cfg.MsgRotInt != 0) {
			RotRand = new Random();
			Timers.Add(new Misc.BFTimer(Bot.Cfg.MsgRotInt * 1000, SendRotMsg));
		}
	}

	/// <summary>
	/// Sends a serverInfo request every ten minutes, so the connection is exercised even when no
	/// commands arrive; the reply is discarded.
	/// </summary>
	private void CheckConnection(Object Sender, ElapsedEventArgs E) {
		Sock.SendRequest("serverInfo");
	}
	
	/// <summary>
	/// Appends the joined arguments as one line of rotlist.txt in the working directory;
	/// File.AppendText creates the file when absent. The line's position is the number '!rotlist'
	/// shows and '!rotdel' expects.
	/// </summary>
	private void RotAddCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                       CmdFuncData FuncData) {
		if (Arguments.Count() < 1)
			throw new ArgumentException();
		
		string FullMsg = string.Join(" ", Arguments);
		
		TextWriter tw = File.AppendText("rotlist.txt");
		tw.WriteLine(FullMsg);
		tw.Close();
		
		SendToIrc(FuncData.MsgType, Msg, FuncData.Tag, IrcOutMsg.ETagType.Response, 
		          new [] { "Message '" + FullMsg + "' added to message rotation."});
	}
	
	/// <summary>
	/// Line numbers are 1-based, as shown by '!rotlist'. The whole file is read, the matching line
	/// set aside, and the file rewritten from the rest only when a match was found. Example: with
	/// lines A, B, C, '!rotdel 2' removes B and leaves A, C; '!rotdel 5' leaves the file unchanged
	/// and replies not found.
	/// </summary>
	private void RotDelCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                       CmdFuncData FuncData) {
		if (Arguments.Count() != 1 || !Misc.IsInt(Arguments[0]))
			throw new ArgumentException();
		
		int LineNr = Convert.ToInt32(Arguments[0]);
		string Reply;
		string MsgInLine = "";
		List<string> RotLines = new List<string>();
		
		if (File.Exists("rotlist.txt")) {
			TextReader tr = new StreamReader("rotlist.txt");
			int i = 0;
			
			string Line;
			while ((Line = tr.ReadLine()) != null) {
				if (i + 1 == LineNr)
					MsgInLine = Line;
				else
					RotLines.Add(Line);
				
				i += 1;
			}
			
			tr.Close();
			
			if (MsgInLine != "") {
				// A new StreamWriter overwrites the file, which is why every kept line was
				// collected before the reader closed.
				TextWriter tw = new StreamWriter("rotlist.txt");
				
				foreach (string Str in RotLines)
					tw.WriteLine(Str);
				
				tw.Close();
				
				Reply = "Message '" + MsgInLine + "' removed from message rotation.";
			} else {
				Reply = "Rotation message " + LineNr + " not found.";
			}
		} else {
			Reply = "Message rotation list is empty.";
		}
		
		SendToIrc(FuncData.MsgType, Msg, FuncData.Tag, IrcOutMsg.ETagType.Response,
		          new[] {Reply});
	}
	
	/// <summary>
	/// Numbers lines from 1 to match '!rotdel'. If the file exists but has no lines, the header
	/// already added is replaced with the empty-list reply, so exactly one line is sent.
	/// </summary>
	private void RotListCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                        CmdFuncData FuncData) {
		if (Arguments.Count() != 0)
			throw new ArgumentException();
		
		string Reply = "Message rotation list is empty.";
		List<string> Replies = new List<string>();
		
		if (File.Exists("rotlist.txt")) {
			TextReader tr = new StreamReader("rotlist.txt");
			int i = 0;
			
			Replies.Add("The message rotation list:");
			
			string Line;
			while ((Line = tr.ReadLine()) != null) {
				// The increment happens before the value is used, so the first line shows as '1.
				// '.
				Replies.Add((i += 1) + ". " + Line);
			}
			
			if (i == 0)
				Replies[0] = Reply;
			
			tr.Close();
		} else {
			Replies.Add(Reply);
		}
		
		SendToIrc(FuncData.MsgType, Msg, FuncData.Tag, IrcOutMsg.ETagType.Response,
		          Replies.ToArray());
	}
	
	/// <summary>
	/// Fires on the rotation timer and posts one stored line to all players, and is skipped while
	/// the server is empty. With two or more lines it redraws until the index differs from
	/// LastRotIndex, so the same line is never sent twice in a row; a single line is reused every
	/// time.
	/// </summary>
	private void SendRotMsg(Object Sender, ElapsedEventArgs E) {
		if (Game.GetPlayerCount() == 0)
			return;
		
		if (File.Exists("rotlist.txt")) {
			// Read msgs into lines
			TextReader tr = new StreamReader("rotlist.txt");
			List<string> RotLines = new List<string>();
			
			string Line;
			while ((Line = tr.ReadLine()) != null) {
				RotLines.Add(Line);
			}
			
			tr.Close();
			
			// An existing but empty file sends nothing and leaves LastRotIndex unchanged.
			if (RotLines.Count > 0) {
				// Get a rotation line index
				int RotIndex;
				
				// if just 1 line was read just use that one
				if (RotLines.Count == 1) {
					RotIndex = 0;
				} else {
					// randomly select a line
					do {
						// The upper bound of Random.Next is exclusive, so indexes run from 0 to
						// Count - 1.
						RotIndex = RotRand.Next(0, RotLines.Count);
					} while (RotIndex == LastRotIndex);
				}
				
				// break msg into words
				string[] RotLine = RotLines[RotIndex].Split(' ');
				
				string Tag = Bot.Cfg.MsgRotTag;
				List<string> RotMsgs = new List<string> { Tag };
				
				// Add a tag to each message and make sure no message is
				// longer than 128 chars (BF3 limit)
				foreach (string Word in RotLine) {
					// Packs words greedily into chunks that each begin with the tag, opening a new
					// chunk when appending a space and the word would pass 128 characters.
					// Example: a chunk at 120 characters takes a 7-letter word (120 + 7 + 1 = 128)
					// but starts a new chunk for an 8-letter one (129).
					if (RotMsgs[RotMsgs.Count - 1].Count() + Word.Count() + 1 > 128)
						RotMsgs.Add(Tag);
					
					RotMsgs[RotMsgs.Count - 1] += " " + Word;
				}
				
				// Chunks are sent in order as separate say requests to all players.
				foreach (string RotMsg in RotMsgs)
					SendMsgToGame(RotMsg, "all");
				
				LastRotIndex = RotIndex;
			}
		}
	}

	/// <summary>
	/// Posts team scores to the IRC destination named by the 'Score output' event setting.
	/// Enum.Parse is case-sensitive in this overload, so the setting must spell an EDestType name
	/// exactly or the call throws.
	/// </summary>
	private void SpamScore(Object Sender, ElapsedEventArgs E) {
		if(Game.GetPlayerCount() == 0)
			return;

		BfMsg ServerInfo = Sock.SendRequest("serverInfo");

		// Word 8 of the serverInfo reply is the team count; an empty word is treated as zero
		// teams.
		int TeamCountRel = ServerInfo.Words[8] == "" ?
		                   0 : Convert.ToInt32(ServerInfo.Words[8]);

		string Winscore = ServerInfo.Words[8 + TeamCountRel + 1];

		string Scores = Game.GetTeamScores(ServerInfo, 8);

		IrcOutMsg.EDestType DestType = (IrcOutMsg.EDestType) Enum.Parse(
			typeof(IrcOutMsg.EDestType), Bot.Cfg.Events["Score output"]);

		SendToIrc(DestType, "Score", IrcOutMsg.ETagType.Event, new [] { Scores });
	}

	/// <summary>
	/// Runs hourly and notifies the admin destination only when the published version parses higher
	/// than the running one. Every exception, from the fetch, a missing 'version' key or a bad
	/// parse, is swallowed, so a failed check stays silent until the next tick.
	/// </summary>
	private void CheckUpdate(Object Sender, ElapsedEventArgs E) {
		try {
			Dictionary<string, string> HashPairs =
				Misc.GetUpdateInfo(Bot.Cfg.UpdateURL, "version");

			string NewVer = HashPairs["version"];

			if(Misc.ParseVersion(NewVer) > Misc.ParseVersion(Bot.Cfg.CurrentVer))
				SendToIrc(IrcOutMsg.EDestType.Admin,
				          "Update",
				          IrcOutMsg.ETagType.Event,
				          new [] {"You are running version " + Bot.Cfg.CurrentVer +
					          " of BF3Bot. Version " + NewVer +
					          " is now available, please update by using the " +
					          "autoupdater!"});
		}
		catch(Exception)
		{}
	}

	/// <summary>
	/// Closes the game socket and ends the process with exit code 1; nothing is sent to IRC first.
	/// </summary>
	private void QuitBotCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                        CmdFuncData FuncData) {
		Sock.Close();
		Environment.Exit(1);
	}
	
	/// <summary>
	/// No IRC reply follows on success; a server rejection still reaches IRC through
	/// ThreadPoolCallback.
	/// </summary>
	private void RestartRoundCmd(IrcMessage Msg, string[] Arguments,
	                             bool BotSpecific, CmdFuncData FuncData) {
		Sock.SendRequest("admin.restartRound");
	}
	
	/// <summary>
	/// Each word of the server's reply, including the first, becomes its own output line.
	/// </summary>
	private void SendReqCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                        CmdFuncData FuncData) {
		BfMsg Reply = Sock.SendRequest(Arguments);
		
		SendToIrc(FuncData.MsgType, Msg, FuncData.Tag, IrcOutMsg.ETagType.Response,
		          Reply.Words.ToArray());
	}
	
	/// <summary>
	/// Same as QuitBotCmd but with exit code 42, so the two commands can be told apart by the
	/// process's exit status.
	/// </summary>
	private void RestartBotCmd(IrcMessage Msg, string[] Arguments,
	                           bool BotSpecific, CmdFuncData FuncData) {
		Sock.Close();
		Environment.Exit(42);
	}
	
	/// <summary>
	/// Requires at least one word; unlike '!msg', the text goes to the game without a source
	/// prefix.
	/// </summary>
	private void HostMsgCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                        CmdFuncData FuncData) {
		if (Arguments.Count() == 0)
			throw new ArgumentException();
		
		SendMsgToGame(string.Join(" ", Arguments), "all");
	}

	/// <summary>
	/// Arguments are the player, the idtype, the duration, then a count if the duration needs one,
	/// then the reason. Example: 'Bob guid rounds 3 cheating' gives Time 3, ArgIndex 4 and Reason
	/// 'cheating'. 'Bob name perm' keeps Time at -1 and ArgIndex at 3, and gives an empty Reason. A
	/// count must parse and be above zero.
	/// </summary>
	private void BanPlayerCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                          CmdFuncData FuncData) {
		if(Arguments.Count() < 3)
			throw new ArgumentException();

		string Player = Arguments[0];
		string IdType = Arguments[1].ToLower();
		string Duration = Arguments[2].ToLower();

		int Time = -1;
		int ArgIndex;

		if(Duration == "perm")
			ArgIndex = 3;
		else if((Duration == "rounds" || Duration == "seconds") &&
		        Arguments.Count() >= 4 && int.TryParse(Arguments[3], out Time) &&
		        Time > 0)
			ArgIndex = 4;
		else
			throw new ArgumentException();

		string Reason = string.Join(" ", Arguments, ArgIndex,
		                            Arguments.Count() - ArgIndex);

		if(IdType != "ip" && IdType != "guid" && IdType != "name")
			throw new ArgumentException();

		// Game.FindPlayer resolves the name fragment. The chosen identifier comes from the
		// returned player, and an unknown IP is refused with a BotException instead of being sent.
		PlayerInfo PlayerIn = Game.FindPlayer(Player);

		string Id;

		if (IdType == "name")
			Id = PlayerIn.Name;
		else if (IdType == "ip") {
			if (PlayerIn.Ip == null)
				throw new BotException("Failed to ban '" + PlayerIn + "', IP " +
					                   "unknown, please try another idtype.");
			Id = PlayerIn.Ip;
		} else
			Id = PlayerIn.Guid;

		string SourceUser = Msg.Source + "@IRC";
		string SayReason = Reason == "" ? "" : " for: " + Reason;

		string Msgt = PlayerIn + " was banned by " + SourceUser + SayReason +
		              ".";

		// The ban is announced in game before it is written to the banlist, so the announcement
		// goes out even if AddBanListEntry then fails.
		SendMsgToGame(Msgt, "all");

		AddBanListEntry(IdType, Id, Duration, Time, Reason);
	}

	/// <summary>
	/// Same argument rules as BanPlayerCmd, but the id is given directly, so the player need not be
	/// online. Dur joins duration and count for the reply, for example 'seconds 600'.
	/// </summary>
	private void AddBanCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                       CmdFuncData FuncData) {
		if(Arguments.Count() < 3)
			throw new ArgumentException();

		string IdType = Arguments[0].ToLower();
		string Id = Arguments[1];
		string Duration = Arguments[2].ToLower();

		int Time = -1;
		int ArgIndex;

		if(Duration == "perm")
			ArgIndex = 3;
		else if((Duration == "rounds" || Duration == "seconds") &&
		        Arguments.Count() >= 4 && int.TryParse(Arguments[3], out Time) &&
		        Time > 0)
			ArgIndex = 4;
		else
			throw new ArgumentException();

		string Reason = string.Join(" ", Arguments, ArgIndex,
		                            Arguments.Count() - ArgIndex);

		if(IdType != "ip" && IdType != "guid" && IdType != "name")
			throw new ArgumentException();

		AddBanListEntry(IdType, Id, Duration, Time, Reason);

		string Dur = Time > 0 ? Duration + " " + Time : Duration;

		SendToIrc(FuncData.MsgType,
		          Msg,
		          FuncData.Tag,
		          IrcOutMsg.ETagType.Response,
		          new [] {"Banlist entry '" + Id + "' for idtype '" + IdType +
			      "' with a duration of '" + Dur + "' added."});
	}

	/// <summary>
	/// Loads the server's banlist, adds the entry, then saves, in that order. The add words depend
	/// on Time: a timed ban sends duration, count and reason, such as 'rounds', '3', 'cheating'. A
	/// permanent one (Time -1) sends 'perm', then the reason, then an empty word.
	/// </summary>
	private void AddBanListEntry(string IdType, string Id, string Duration,
	                             int Time, string Reason) {
		try {
			Sock.SendRequest("banList.load");

			Sock.SendRequest("banList.add", IdType, Id, Duration,
			                 Time == -1 ? Reason : Time.ToString(),
			                 Time == -1 ? "" : Reason);

			Sock.SendRequest("banList.save");
		}
		catch (BfRequestException E) {
			// AccessError becomes a BotException so the IRC reply explains it; any other server
			// error is rethrown for ThreadPoolCallback to quote.
			if(E.Message == "AccessError")
				throw new BotException("Could either not load or save banlist.");

			throw E;
		}
	}

	/// <summary>
	/// Takes exactly an idtype and an id, and the id keeps its case. Load, remove and save follow
	/// the same order as AddBanListEntry, and a NotFound reply turns into a readable error.
	/// </summary>
	private void RemoveBanCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                          CmdFuncData FuncData) {
		if(Arguments.Count() != 2)
			throw new ArgumentException();

		string IdType = Arguments[0].ToLower();
		string Id = Arguments[1];

		if(IdType != "ip" && IdType != "guid" && IdType != "name")
			throw new ArgumentException();

		try {
			Sock.SendRequest("banList.load");
			Sock.SendRequest("banList.remove", IdType, Id);
			Sock.SendRequest("banList.save");
		}
		catch(BfRequestException E) {
			if(E.Message == "AccessError")
				throw new BotException("Could either not load or save banlist.");
			if(E.Message == "NotFound")
				throw new BotException("ID '" + Id + "' not found in banlist '" +
					                   IdType + "' entries.");

			throw E;
		}

		SendToIrc(FuncData.MsgType,
		          Msg,
		          FuncData.Tag,
		          IrcOutMsg.ETagType.Response,
		          new [] {"Banlist entry '" + Id + "' for idtype '" + IdType +
			      "' removed."});
	}

	/// <summary>
	/// Accepts no arguments, an idtype, or an idtype plus an id fragment. It fetches the whole
	/// banlist page by page and filters and formats each page with FormatBanList. It merges the
	/// pages under one header and puts an intro line with the match count in front.
	/// </summary>
	private void BanListCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                        CmdFuncData FuncData) {
		string[] AvlIdTypes = {"guid", "name", "ip"};

		string Idtype = Arguments.Count() >= 1 ? Arguments[0].ToLower() : "";

		if(Arguments.Count() > 2 || (Arguments.Count() > 0 &&
		                             !AvlIdTypes.Contains(Idtype)))
			throw new ArgumentException();

		List<BfMsg> BanListMsgs = new List<BfMsg>();

		// The id filter is lower-cased here and compared with lower-cased ids in FormatBanList, so
		// matching ignores case; an empty filter matches every entry.
		string Id = Arguments.Count() == 2 ? Arguments[1].ToLower() : "";
		int FetchCount = -1;
		int StartOffset = 0;

		try {
			Sock.SendRequest("banList.load");

			// Each reply holds one leading word and then six words per entry, so (words - 1) / 6
			// is the entry count on that page and also advances the offset. Example: replies of
			// 601, 181 and 1 words give 100, 30 and 0 entries, request offsets 0, 100 and 130, and
			// stop after the empty page, which is still added to BanListMsgs.
			while(FetchCount != 0) {
				BfMsg Temp = Sock.SendRequest("banList.list",
				                              StartOffset.ToString());

				BanListMsgs.Add(Temp);

				FetchCount = (Temp.Words.Count() - 1) / 6;
				StartOffset += FetchCount;
			}
		}
		catch(BfRequestException E) {
			if(E.Message == "AccessError")
				throw new BotException("Could not load banlist.");
			throw E;
		}

		List<string> WordTable = new List<string>();

		// Each page has its own header, keep the first one only
		foreach(BfMsg BanListMsg in BanListMsgs)
			WordTable.AddRange(FormatBanList(BanListMsg, Idtype, Id).Skip(WordTable.Count > 0 ? 1 : 0));

		string IntroMsg;
		// WordTable holds the header plus one line per match, so subtracting 1 gives the count.
		// When nothing matched the list is empty and the count is -1, which still selects the 'no
		// entries' wording.
		int BanCount = WordTable.Count() - 1;

		if(Arguments.Count() == 0)
			IntroMsg = BanCount > 0 ? "All banlist entries (" + BanCount + "):"
				: "There are no banlist entries.";
		else if(Arguments.Count() == 1)
			IntroMsg = BanCount > 0 ? "Banlist " + Idtype + " entries (" +
				BanCount + "):" : "There are no banlist entries for idtype " +
				Idtype + ".";
		else
			IntroMsg = BanCount > 0 ? "Banlist " + Idtype + " entries " +
				"containing '" + Id + "' (" + BanCount + "):" :
				"There are no banlist entries for idtype '" + Idtype +
				"' containing '" + Id + "'.";

		// The intro is inserted after counting, so it does not change BanCount.
		WordTable.Insert(0, IntroMsg);

		SendToIrc(FuncData.MsgType, Msg, FuncData.Tag, IrcOutMsg.ETagType.Response,
		          WordTable.ToArray());
	}

	/// <summary>
	/// Turns one banList.list reply into aligned text rows: a header, then each six-word entry
	/// whose idtype contains IdType and whose lower-cased id contains Id. Column widths start at
	/// the title lengths and grow to the widest kept cell, and each cell is padded to that width
	/// plus one space. With no kept entries the header is dropped and an empty list comes back,
	/// which the page merge in BanListCmd depends on.
	/// </summary>
	private List<string> FormatBanList(BfMsg BanListMsg, string IdType, string Id) {
		List<string> CellTitles = new List<string>
		{"IdType", "Id", "Duration", "Seconds", "Rounds", "Reason"};

		List<int> MaxColWidth = new List<int>();

		int BanCount = (BanListMsg.Words.Count - 1) / 6;

		List<List<string>> WordTable = new List<List<string>>
		{CellTitles.ToList()};

		List<string> Lines = new List<string>();

		// Calculate column sizes
		foreach(string CellTitle in CellTitles)
			MaxColWidth.Add(CellTitle.Count());

		// i steps from entry to entry: word i is the idtype, word i + 1 the id, and GetRange(i, 6)
		// copies the whole entry. An empty IdType is contained in every string, so it matches all
		// types.
		for(int i = 1; i < BanCount * 6 + 1; i += 6)
			if(BanListMsg.Words[i].Contains(IdType) &&
			   BanListMsg.Words[i + 1].ToLower().Contains(Id)) {
				WordTable.Add(BanListMsg.Words.GetRange(i, 6));

				for(int j = 0; j < 6; j++) {
					string Cell = WordTable.Last()[j];

					if(MaxColWidth[j] < Cell.Count())
						MaxColWidth[j] = Cell.Count();
				}
			}

		// Glue the words together
		foreach(List<string> Row in WordTable) {
			string ConcatRow = "";

			for(int i = 0; i < 6; i++)
				ConcatRow += Row[i].PadRight(MaxColWidth[i] + 1);

			Lines.Add(ConcatRow);
		}

		// The header is underlined only when at least one entry row follows it.
		if(Lines.Count > 1)
			Lines[0] = IrcOutMsg.UnderLineText(Lines[0]);
		else
			Lines.RemoveAt(0);

		return Lines;
	}

	/// <summary>
	/// Collects the numbers of channel nicks that end with the configured nick followed by digits,
	/// sorted ascending. Example: with nick 'Bot', members 'Bot10', 'Bot2' and 'Bot' give [2, 10].
	/// The pattern is anchored only at the end, so 'XBot5' also yields 5, and Regex.Escape keeps
	/// special characters in the nick literal.
	/// </summary>
	private List<int> GetBotIDs(string Channel) {
		List<int> BotIDs = new List<int>();
		string[] Nicks = GetNicks(Channel);
		string Nick = Bot.Cfg.NickName;

		foreach(string N in Nicks) {
			if(Regex.IsMatch(N, Regex.Escape(Nick) + "\\d+$")) {
				string Id = Regex.Match(N, Regex.Escape(Nick) + "\\d+$").ToString();
				BotIDs.Add(Convert.ToInt32(Id.Replace(Nick, "")));
			}
		}

		BotIDs.Sort();
		return BotIDs;
	}

	/// <summary>
	/// '!help &lt;cmd&gt;' looks up '!' plus the word, so '!help kick' returns the usage of
	/// '!kick'; an unknown or disabled command becomes a BotException. With no arguments and no bot
	/// address, the reply is the addressing hint when this bot's configured id is below the lowest
	/// numbered nick found. The command list is given when no numbered nicks exist, or when the
	/// request was addressed. In every other case, including two or more arguments, Reply and Info
	/// stay empty and are still passed to SendToIrc.
	/// </summary>
	private void HelpCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                     CmdFuncData FuncData) {
		string Chan = Msg.Parameters[0].ToLower();

		string Reply = "";
		string Info = "";

		if(Arguments.Count() == 1) {
			string Cmd = '!' + Arguments[0];
			if(CmdFuncs.ContainsKey(Cmd)) {
				if(CmdFuncs[Cmd].Disabled)
					throw new BotException("Command '" + Cmd +
						                   "' has been disabled.");
				Reply = CmdFuncs[Cmd].Usage;
			} else {
				throw new BotException("Command '" + Cmd +
					                   "' does not exist.");
			}
		} else if(Arguments.Count() == 0) {
			List<int> Bots = GetBotIDs(Chan);

			if(Bot.Cfg.BotID != "" && Bots.Count() > 0 &&
			   Convert.ToInt32(Bot.Cfg.BotID) < Bots[0] && !BotSpecific)
				Reply = "Use '@<BotID> !cmd' to issue a command to a specific " +
					  "bot. For example '@" + Bot.Cfg.BotID + " !help' to get " +
					  "my commands.";
			else if(Bots.Count() == 0 || (BotSpecific && Bots.Count() > 0)) {
				Reply = "Available commands: ";
				Info = "To get help for a specific command type '!help " +
					   "<command>', for example '!help msg'.";

				// Outside the admin channel the list leaves out admin-only commands, which
				// ProcessIrcMsg would drop there anyway.
				if(Chan != Bot.Cfg.AdminChan) {
					foreach(KeyValuePair<string, CmdFuncData> E in CmdFuncs)
					if(!E.Value.Disabled && !E.Value.AdminOnly)
					Reply += E.Key + ", ";
				} else {
					foreach(KeyValuePair<string, CmdFuncData> E in CmdFuncs)
					if(!E.Value.Disabled)
					Reply += E.Key + ", ";
				}

				// Strips the trailing ', ' left by the loop and ends with a period: '!help, !si, '
				// becomes '!help, !si.'.
				Reply = Reply.TrimEnd(',', ' ') + ".";
			}
		}

		SendToIrc(FuncData.MsgType,
		          Msg,
		          FuncData.Tag,
		          IrcOutMsg.ETagType.Response,
		          new [] {Reply, Info});
	}
	
	/// <summary>
	/// Takes a player name fragment and a team word. The team word is upper-cased and mapped by
	/// TeamInfo.GetTeamId, and an empty id or one missing from Game.Teams produces an error listing
	/// the valid teams. If the player is already on that team, nothing is sent to the server.
	/// </summary>
	private void MoveCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                     CmdFuncData FuncData) {
		if(Arguments.Count() != 2)
			throw new ArgumentException();
		
		PlayerInfo Player = Game.FindPlayer(Arguments[0]);
		
		string DestTeamRaw = Arguments[1].ToUpper();
		
		string DestTeamId = TeamInfo.GetTeamId(DestTeamRaw);
		
		string SourceUser = Msg.Source + "@IRC";
		
		if(DestTeamId == "" || !Game.Teams.ContainsKey(DestTeamId))
			throw new BotException("Team was invalid, available teams are: " +
				                   Game.GetTeamString() + ".");
		
		TeamInfo DestTeam = Game.GetTeam(DestTeamId);
		
		if(DestTeam != Player.Team) {
			// The team is passed by its index string, and the move is announced in game only after
			// the request returns.
			Sock.SendRequest("admin.movePlayer", Player.Name,
			                 DestTeam.IndexStr, "0", "true");
			
			string Msgt = Player + " was moved to team " + DestTeam + " by " +
				SourceUser + ".";

			SendMsgToGame(Msgt, "all");
		} else
			throw new BotException("Player is already on that team.");
	}

	/// <summary>
	/// Sends Map.Index, the position the map had in the list returned by GetMapList, and confirms
	/// with the map's name and game mode.
	/// </summary>
	private void SetNextMapCmd(IrcMessage Msg, string[] Arguments,
	                           bool BotSpecific, CmdFuncData FuncData) {
		if(Arguments.Count() != 1)
			throw new ArgumentException();

		MapInfo Map = FindMap(Arguments[0]);

		Sock.SendRequest("mapList.setNextMapIndex", Map.Index.ToString());

		SendToIrc(FuncData.MsgType,
		          Msg,
		          FuncData.Tag,
		          IrcOutMsg.ETagType.Response,
		          new [] { "Next map set to " + Map + " (" + Map.GameMode + ")." });
	}

	/// <summary>
	/// An exact case-insensitive name match wins outright; otherwise exactly one map whose name
	/// contains the fragment must exist. Example: with maps 'alpha' and 'alphabet', 'alpha' returns
	/// the first through the exact match, while 'alp' matches both and throws. Error messages quote
	/// the lower-cased fragment.
	/// </summary>
	private MapInfo FindMap(string NamePart) {
		List<MapInfo> MapList = GetMapList();

		MapInfo M = null;

		NamePart = NamePart.ToLower();

		foreach(MapInfo Map in MapList)
			if(Map.Name.ToLower() == NamePart)
				return Map;

		foreach(MapInfo Map in MapList)
			if(Map.Name.ToLower().IndexOf(NamePart) != -1) {
				if(M == null)
					M = Map;
				else
					throw new BotException("More than one map found with name '" +
						                   NamePart + "'.");
			}

		if(M == null)
			throw new BotException("No maps found with name '" + NamePart + "'.");

		return M;
	}

	/// <summary>
	/// With no argument the server moves on to the next round and a confirmation is sent. With one
	/// team word, that team's index string goes to mapList.endRound and no confirmation is sent.
	/// </summary>
	private void EndRoundCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                         CmdFuncData FuncData) {
		if(Arguments.Count() == 0) {
			Sock.SendRequest("mapList.runNextRound");

			SendToIrc(FuncData.MsgType,
			          Msg,
			          FuncData.Tag,
			          IrcOutMsg.ETagType.Response,
			          new [] { "Ending current round." });
			return;
		}

		if (Arguments.Count() > 1)
			throw new ArgumentException();

		string DestTeamRaw = Arguments[0].ToUpper();

		string DestTeamId = TeamInfo.GetTeamId(DestTeamRaw);

		if(DestTeamId == "" || !Game.Teams.ContainsKey(DestTeamId))
			throw new BotException("Team was invalid, available teams are: " +
					               Game.GetTeamString() + ".");

		TeamInfo DestTeam = Game.GetTeam(DestTeamId);

		Sock.SendRequest("mapList.endRound", DestTeam.IndexStr);
	}

	/// <summary>
	/// Lists each map as 'name (mode) (rounds)', comma-separated; the trailing separator is trimmed
	/// before the final period.
	/// </summary>
	private void MapListCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                        CmdFuncData FuncData) {
		List<MapInfo> MapList = GetMapList();

		string Maps = "";

		foreach(MapInfo MI in MapList)
			Maps += MI + " (" + MI.GameMode + ") (" + MI.Rounds + "), ";

		Maps = Maps.TrimEnd(' ', ',');

		SendToIrc(FuncData.MsgType,
		          Msg,
		          FuncData.Tag,
		          IrcOutMsg.ETagType.Response,
		          new [] { "The current maplist is: " + Maps + "." });
	}

	/// <summary>
	/// Map entries start at word 3 and take three words each, passed to MapInfo in reply order;
	/// Index is the entry's position in the list. Example: a 9-word reply yields two maps, from
	/// words 3-5 and 6-8, with indexes 0 and 1.
	/// </summary>
	private List<MapInfo> GetMapList() {
		List<MapInfo> MapList = new List<MapInfo>();

		BfMsg Msg = Sock.SendRequest("mapList.list");

		for (int i = 3; i < Msg.Words.Count; i += 3)
			MapList.Add(new MapInfo(Msg.Words[i],
			                        Msg.Words[i + 1],
			                        Msg.Words[i + 2],
			                        MapList.Count));

		return MapList;
	}

	/// <summary>
	/// The round word is zero-based, hence the + 1. If the current round is the map's last, the
	/// next map index is used; otherwise the current map is named. Example: with 2 rounds per map
	/// and a round word of '1', CurRound is 2 and the next map is reported; with '0' the current
	/// map is reported.
	/// </summary>
	private void NextMapCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                        CmdFuncData FuncData) {
		List<MapInfo> MapList = GetMapList();
		BfMsg Rounds = Sock.SendRequest("mapList.getRounds");
		BfMsg Indices = Sock.SendRequest("mapList.getMapIndices");

		int CurRound = Convert.ToInt32(Rounds.Words[1]) + 1;
		int TotalRounds = Convert.ToInt32(Rounds.Words[2]);
		int CurMap = Convert.ToInt32(Indices.Words[1]);
		int NextMap = Convert.ToInt32(Indices.Words[2]);

		MapInfo NextMapInfo = MapList[CurRound == TotalRounds ? NextMap : CurMap];
		
		SendToIrc(FuncData.MsgType,
		          Msg,
		          FuncData.Tag,
		          IrcOutMsg.ETagType.Response,
		          new[]
		          {"The next map will be: " + NextMapInfo + " (" +
			      NextMapInfo.GameMode + ")."});
	}

	/// <summary>
	/// Example: '93784' gives '1d 02h 03m 04s'. Days use at least one digit, and hours, minutes and
	/// seconds are zero-padded to two.
	/// </summary>
	private string FormatSeconds(string secs) {
		int Seconds = Convert.ToInt32(secs);
		TimeSpan CurRoundTime = TimeSpan.FromSeconds(Seconds);

		return string.Format("{0:D1}d {1:D2}h {2:D2}m {3:D2}s",
		                      CurRoundTime.Days,
		                      CurRoundTime.Hours,
		                      CurRoundTime.Minutes,
		                      CurRoundTime.Seconds);
	}

	/// <summary>
	/// Team scores start at word 8 of the serverInfo reply, the same offset SpamScore and
	/// ServerInfoCmd use.
	/// </summary>
	private void ScoresCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                       CmdFuncData FuncData) {
		BfMsg ServerInfo = Sock.SendRequest("serverInfo");

		string Scores = Game.GetTeamScores(ServerInfo, 8);
		SendToIrc(FuncData.MsgType,
		          Msg,
		          FuncData.Tag,
		          IrcOutMsg.ETagType.Response,
		          new [] { Scores });
	}

	/// <summary>
	/// Words 1 to 7 sit at fixed positions; word 8 holds the team count n and is followed by n
	/// score words, so later fields are read at 8 + n + k. Example: with two teams, word 8 is '2'
	/// and the scores are words 9-10. The target score is word 11, the ranked flag word 13, the
	/// password flag word 15, and the two round times words 16 and 17.
	/// </summary>
	private void ServerInfoCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                           CmdFuncData FuncData) {
		BfMsg ServerInfo = Sock.SendRequest("serverInfo");

		string Servername = ServerInfo.Words[1];
		string CurPlayerCount = ServerInfo.Words[2];
		string MaxPlayerCount = ServerInfo.Words[3];
		string Gamemode = GameInfo.GetGameMode(ServerInfo.Words[4]);
		string Mapname = MapInfo.GetMapName(ServerInfo.Words[5]);
		// The round word is zero-based; adding 1 gives the 'current/total' display.
		int CurRound = Convert.ToInt32(ServerInfo.Words[6]) + 1;
		string TotalRounds = ServerInfo.Words[7];

		string TeamBalances = Game.GetTeamBalances();

		int TeamCountRel = ServerInfo.Words[8] == ""
			? 0 : Convert.ToInt32(ServerInfo.Words[8]);

		string Scores = Game.GetTeamScores(ServerInfo, 8);

		string Winscore = ServerInfo.Words[8 + TeamCountRel + 1];
		string ServerRanked = ServerInfo.Words[8 + TeamCountRel + 3] == "true"
			? " (Ranked)" : " (Unranked)";
		string Passworded = ServerInfo.Words[8 + TeamCountRel + 5] == "true"
			? " (Passworded)" : "";

		// An empty time word prints as '0' instead of being parsed.
		string CurRoundTime = ServerInfo.Words[8 + TeamCountRel + 6] == ""
			? "0" : FormatSeconds(ServerInfo.Words[8 + TeamCountRel + 6]);
		string TotalRoundTime = ServerInfo.Words[8 + TeamCountRel + 7] == ""
			? "0" : FormatSeconds(ServerInfo.Words[8 + TeamCountRel + 7]);

		SendToIrc(FuncData.MsgType,
		          Msg,
		          FuncData.Tag,
		          IrcOutMsg.ETagType.Response,
		          new [] {"Server:       " + Servername + ServerRanked +
			      Passworded + " (" + CurRoundTime + ")",
			      "Map:          " + Mapname + " (" +
			      CurRound + "/" + TotalRounds + ") (" +
			      Gamemode + ") (" + TotalRoundTime + ")",
			      "Players:      " + CurPlayerCount + "/" +
			      MaxPlayerCount + ", " + TeamBalances,
			      "Scores:       " + Scores +
			      ", Target score: " + Winscore});
	}

	/// <summary>
	/// Builds one line per team that has players, in team index order. Players is sized Teams.Count
	/// + 1 so a team's IndexInt can be used directly as its slot, and index 0 is skipped for teams
	/// and players alike.
	/// </summary>
	private void PlayersCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                        CmdFuncData FuncData) {
		List<string> Players;
		int PlayerCount;

		// The slot count and the player count are both read while holding the lock on Game.
		lock (Game) {
			Players = new List<string>(new string[Game.Teams.Count() + 1]);
			PlayerCount = Game.GetPlayerCount();
		}

		if(PlayerCount == 0) {
			SendToIrc(FuncData.MsgType,
			          Msg,
			          FuncData.Tag,
			          IrcOutMsg.ETagType.Response,
			          new [] { "No Players." });
			return;
		}

		// Teams and players are walked under the same lock on Game as above.
		lock(Game) {
			foreach(TeamInfo Team in Game.Teams.Values)
				if(Team.PlayerCount != 0 && Team.IndexInt != 0)
					Players[Team.IndexInt] = Team + " (" + Team.PlayerCount + "): ";

			foreach(PlayerInfo P in Game.Players.Values)
				if(P.InGame && P.Team.IndexInt != 0)
					Players[P.Team.IndexInt] += P.Name + ", ";
		}

		// Walks backwards so RemoveAt does not shift slots that have not been visited yet; null
		// slots are dropped and the rest lose their trailing ', '.
		for(int i = Players.Count() - 1; i >= 0; i--) {
			if(Players[i] == null)
				Players.RemoveAt(i);
			else
				Players[i] = Players[i].TrimEnd(',', ' ');
		}

		SendToIrc(FuncData.MsgType,
		          Msg,
		          FuncData.Tag,
		          IrcOutMsg.ETagType.Response,
		          Players.ToArray());
	}

	/// <summary>
	/// Refreshes the player's record through Game.UpdatePlayerList before reading it. The lines are
	/// built while holding a lock on the PlayerInfo. The GUID line is added only when the command
	/// came from the admin channel.
	/// </summary>
	private void PlayerInfoCmd(IrcMessage Msg, string[] Arguments,
	                           bool BotSpecific, CmdFuncData FuncData) {
		if(Arguments.Count() != 1)
			throw new ArgumentException();

		PlayerInfo P = Game.FindPlayer(Arguments[0]);

		Game.UpdatePlayerList("player", P.Name);

		List<string> Msgs;
		lock(P) {
			Msgs = new List<string>
			{"Player info for " + P + ":",
				"http://battlelog.battlefield.com/bf3/user/" + P.Name,
				"Team: " + P.Team + " / Squad: " + P.SquadId + " / Kills: " +
				P.Kills + " / Deaths: " + P.Deaths + " / Score: " + P.Score +
				" / Ping: " + P.Ping};
		}

		if(Msg.Parameters[0].ToLower() == Bot.Cfg.AdminChan)
			Msgs.Add("GUID: " + P.Guid);

		SendToIrc(FuncData.MsgType,
		          Msg,
		          FuncData.Tag,
		          IrcOutMsg.ETagType.Response,
		          Msgs.ToArray());
	}

	/// <summary>
	/// Everything after the player word is the reason. The kill is announced in game only after the
	/// request succeeds, and SoldierNotAlive becomes a readable error.
	/// </summary>
	private void KillCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                     CmdFuncData FuncData) {
		if(Arguments.Count() < 1)
			throw new ArgumentException();

		string PlayerIn = Arguments[0];
		string Reason = string.Join(" ", Arguments, 1, Arguments.Count() - 1);

		string Reasontr = Reason == "" ? "" : " for: " + Reason;
		PlayerInfo Player = Game.FindPlayer(PlayerIn);

		try {
			Sock.SendRequest("admin.killPlayer", Player.Name);
		}
		catch(BfRequestException E) {
			if(E.Message == "SoldierNotAlive")
				throw new BotException("Soldier is already dead.");

			throw E;
		}

		string SourceUser = Msg.Source + "@IRC";

		string Msgt = Player + " was killed by " + SourceUser + Reasontr;

		SendMsgToGame(Msgt, "all");
	}

	/// <summary>
	/// Unlike KillCmd, the announcement goes out before the kick request. The reason, possibly
	/// empty, is also passed to admin.kickPlayer.
	/// </summary>
	private void KickCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                     CmdFuncData FuncData) {
		if(Arguments.Count() < 1)
			throw new ArgumentException();

		string PlayerIn = Arguments[0];
		string Reason = string.Join(" ", Arguments, 1, Arguments.Count() - 1);

		PlayerInfo Player = Game.FindPlayer(PlayerIn);

		string SourceUser = Msg.Source + "@IRC";
		string Reasontr = Reason == "" ? "" : " for: " + Reason;

		string Msgt = Player + " was kicked by " + SourceUser + Reasontr + ".";

		SendMsgToGame(Msgt, "all");

		Sock.SendRequest("admin.kickPlayer", Player.Name, Reason);
	}

	/// <summary>
	/// Maps an IRC channel mode character to the suffix shown after the nick in game: '~' or
	/// '&amp;' give '|Admin', '@' gives '|Mod', and any other character gives nothing. Example:
	/// 'ann' with '@' is shown as 'ann|Mod@IRC'.
	/// </summary>
	private string GetModeStr(char Mode) {
		if(Mode == '~' || Mode == '&')
			return "|Admin";
		if(Mode == '@')
			return "|Mod";

		return "";
	}

	/// <summary>
	/// Serves both '!msg' and '!yell', chosen by Tag. For a yell the first argument must be an
	/// integer duration, and at least one text word must follow it. Example: '!yell 10 hello all'
	/// from 'ann' with '@' sends '(ann|Mod@IRC): hello all' as a 10-second yell and confirms on
	/// IRC.
	/// </summary>
	private void MsgCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                    CmdFuncData FuncData) {
		bool Yell = FuncData.Tag == "Yell";

		int Duration = 0;

		if(Arguments.Count() < 1 || (Yell && (!int.TryParse(Arguments[0], out Duration) ||
		                                      Arguments.Count() < 2)))
			throw new ArgumentException();

		int FirstText = Yell ? 1 : 0;

		char SourceMode = GetUserMode(Msg);
		string DestChan = Msg.Parameters[0].ToLower();
		string SourceModeStr = GetModeStr(SourceMode);

		string SourceUser = Msg.Source + SourceModeStr + "@IRC";

		string Msgt = "(" + SourceUser + "): " + string.Join(" ", Arguments,
		                                                      FirstText,
		                                                      Arguments.Count() -
		                                                      FirstText);

		if(Yell) {
			SendYellToGame(Msgt, Duration, "all");

			SendToIrc(FuncData.MsgType,
			          Msg,
			          FuncData.Tag,
			          IrcOutMsg.ETagType.Response,
			          new [] {"Yell with duration of " + Duration +
				      " seconds sent to all."});
			return;
		}

		// A plain message from a user with no channel mode (' ') in the public channel is refused.
		// Yells return before this check, and other channels are not checked.
		if(SourceMode == ' ' && DestChan == Bot.Cfg.PubChan) {
			SendToIrc(FuncData.MsgType,
			          Msg,
			          FuncData.Tag,
			          IrcOutMsg.ETagType.Response,
			          new [] {Msg.Source.Name +
				      ", you need at least voice to use this command."});
			return;
		}
		
		SendMsgToGame(Msgt, "all");
	}
	
	/// <summary>
	/// Arguments are the player, then a duration for '!pyell', then the text, and FirstText skips
	/// past them. The text gets a '[PM]' prefix and is sent only to the resolved player's name.
	/// </summary>
	private void PMsgCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                     CmdFuncData FuncData) {
		bool Yell = FuncData.Tag == "PYell";

		int Duration = 0;

		if(Arguments.Count() < 2 || (Yell && (!int.TryParse(Arguments[1], out Duration) ||
		                                      Arguments.Count() < 3)))
			throw new ArgumentException();

		PlayerInfo PlayerIn = Game.FindPlayer(Arguments[0]);
		int FirstText = Yell ? 2 : 1;

		string SourceModeStr = GetModeStr(GetUserMode(Msg));
		string SourceUser = Msg.Source + SourceModeStr + "@IRC";

		string Msgt = "[PM] (" + SourceUser + "): " + string.Join(" ",
		                                                          Arguments,
		                                                          FirstText,
		                                                          Arguments.Count() -
		                                                          FirstText);

		if(Yell) {
			SendYellToGame(Msgt, Duration, "player", PlayerIn.Name);

			SendToIrc(FuncData.MsgType,
			          Msg,
			          FuncData.Tag,
			          IrcOutMsg.ETagType.Response,
			          new [] {"Yell with duration of " + Duration +
				      " seconds sent to player " + PlayerIn.Name +
				      "."});
			return;
		}

		SendMsgToGame(Msgt, "player", PlayerIn.Name);
	}

	/// <summary>
	/// Same layout as PMsgCmd with a team word in place of the player. The team is checked against
	/// Game.Teams before anything is sent, and the request targets its index string.
	/// </summary>
	private void TMsgCmd(IrcMessage Msg, string[] Arguments, bool BotSpecific,
	                     CmdFuncData FuncData) {
		bool Yell = FuncData.Tag == "TYell";

		int Duration = 0;

		if(Arguments.Count() < 2 || (Yell && (!int.TryParse(Arguments[1], out Duration) ||
		                                      Arguments.Count() < 3)))
			throw new ArgumentException();

		string DestTeamRaw = Arguments[0].ToUpper();

		string DestTeamId = TeamInfo.GetTeamId(DestTeamRaw);

		if(DestTeamId == "" || !Game.Teams.ContainsKey(DestTeamId))
			throw new BotException("Team was invalid, available teams are: " +
					               Game.GetTeamString() + ".");

		TeamInfo DestTeam = Game.GetTeam(DestTeamId);
		int FirstText = Yell ? 2 : 1;

		string SourceModeStr = GetModeStr(GetUserMode(Msg));
		string SourceUser = Msg.Source + SourceModeStr + "@IRC";

		string Msgt = "(" + SourceUser + "): " + string.Join(" ",
		                                                      Arguments,
		                                                      FirstText,
		                                                      Arguments.Count() -
		                                                      FirstText);

		if(Yell) {
			SendYellToGame(Msgt, Duration, "team", DestTeam.IndexStr);
			SendToIrc(FuncData.MsgType,
			          Msg,
			          FuncData.Tag,
			          IrcOutMsg.ETagType.Response,
			          new [] {"Yell with duration of " + Duration +
				      " seconds sent to team " + DestTeam + "."});
			return;
		}
		
		SendMsgToGame(Msgt, "team", DestTeam.IndexStr);
	}

	/// <summary>
	/// Sends admin.say with the text followed by the destination words; for example ('hi', 'team',
	/// '2') becomes ['admin.say', 'hi', 'team', '2']. The text first passes through
	/// IrcOutMsg.Strip.
	/// </summary>
	private void SendMsgToGame(string Msg, params string[] Dest) {
		Msg = IrcOutMsg.Strip(Msg);

		List<string> Words = new List<string>(Dest);
		Words.Insert(0, Msg);
		Words.Insert(0, "admin.say");

		Sock.SendRequest(Words.ToArray());

		// Forward server messages to IRC if enabled.
		if (!Bot.Cfg.NoServMsgs)
			return;

		// Everything from here runs only when Bot.Cfg.NoServMsgs is true. The scope word picks the
		// tag type, parsed ignoring case, and the config event key, so 'all' gives
		// 'player.onChatAll'.
		string ScopeStr = Dest[0];
		string ScopeFormatted = char.ToUpper(ScopeStr[0]) + ScopeStr.Substring(1);

		IrcOutMsg.ETagType TagType = (IrcOutMsg.ETagType)
		                             Enum.Parse(typeof(IrcOutMsg.ETagType),
		                                        ScopeStr, true);
		string EventStr = Bot.Cfg.Events["player.onChat" + ScopeFormatted];
		IrcOutMsg.EDestType DestType = (IrcOutMsg.EDestType)
		                               Enum.Parse(typeof(IrcOutMsg.EDestType), EventStr);

		// Scope labels: 'player' becomes 'PM to <name>', and 'team' appends the team name looked
		// up from Dest[1]. 'squad' names the team from Dest[1] and the squad from Dest[2], and
		// 'all' stays 'All'.
		if(ScopeStr == "player")
			ScopeFormatted = "PM to " + Dest[1];
		else if (ScopeStr == "team")
			ScopeFormatted += " " + Game.GetTeam(Dest[1]).Name;
		else if (ScopeStr == "squad")
			ScopeFormatted = "Team " + Game.GetTeam(Dest[1]).Name + " Sq " + Dest[2];

		SendToIrc(DestType,
		          ScopeFormatted,
		          TagType,
		          new [] { "Server: " + Msg });
	}
}
}
