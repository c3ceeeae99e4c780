// Stands in for a Battlefield 3 server, for trying BF3Bot on this machine: a plain RCON peer
// (its own framing code) with a small game state. Usage: Bf3Server <port> <admin password>.
// Each request it gets is printed as "<- words"; each line typed on its standard input is sent
// to the bot as an event (words split on spaces, "double quotes" keep spaces).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Bf3Server
{
    class Player
    {
        public string Name, Guid, Team = "0", Squad = "0";
        public int Kills, Deaths, Score;

        public string[] Block()
        {
            return new[] { Name, Guid, Team, Squad, Kills.ToString(), Deaths.ToString(), Score.ToString() };
        }
    }

    class Program
    {
        static readonly string[] Fields = { "name", "guid", "teamId", "squadId", "kills", "deaths", "score" };
        static readonly string[][] Maps = { new[] { "MP_001", "ConquestLarge0", "2" },
                                            new[] { "MP_003", "ConquestSmall0", "2" },
                                            new[] { "MP_Subway", "ConquestLarge0", "2" } };
        static readonly string[] TeamScores = { "250", "180" };
        const string TargetScore = "300";

        static string Password;
        static int CurMap = 0, NextMap = 1, RoundsPlayed = 0, EventSeq = 0;
        static readonly List<Player> Players = new List<Player>();
        static readonly List<string[]> Bans = new List<string[]>();
        static readonly List<NetworkStream> Clients = new List<NetworkStream>();

        static void Main(string[] Args)
        {
            Password = Args[1];
            TcpListener Listener = new TcpListener(IPAddress.Loopback, int.Parse(Args[0]));
            Listener.Start();
            Console.WriteLine("Battlefield 3 server stand-in listening on 127.0.0.1:" + Args[0]);
            new Thread(ReadEvents) { IsBackground = true }.Start();

            while (true)
            {
                TcpClient Client = Listener.AcceptTcpClient();
                new Thread(() => Serve(Client.GetStream())) { IsBackground = true }.Start();
            }
        }

        static void ReadEvents()
        {
            string Line;
            while ((Line = Console.ReadLine()) != null)
                if (Line.Trim() != "")
                    lock (Players)
                        SendEvent(ApplyEvent(SplitWords(Line)));
        }

        static List<string> SplitWords(string Line)
        {
            List<string> Words = new List<string>();
            string[] Parts = Line.Split('"');
            for (int i = 0; i < Parts.Length; i++)
                if (i % 2 == 1)
                    Words.Add(Parts[i]);
                else
                    Words.AddRange(Parts[i].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            return Words;
        }

        static Player Find(string Name)
        {
            return Players.FirstOrDefault(P => P.Name == Name);
        }

        static string[] PlayerBlock(IEnumerable<Player> List)
        {
            List<string> Words = new List<string> { Fields.Length.ToString() };
            Words.AddRange(Fields);
            Words.Add(List.Count().ToString());
            foreach (Player P in List)
                Words.AddRange(P.Block());
            return Words.ToArray();
        }

        // Applies an event to the players and completes what a bare event leaves out.
        static List<string> ApplyEvent(List<string> Ev)
        {
            Player P = Ev.Count > 1 ? Find(Ev[1]) : null;
            switch (Ev[0])
            {
                case "player.onAuthenticated":
                    if (P == null)
                        Players.Add(new Player { Name = Ev[1], Guid = "EA_" + Guid.NewGuid().ToString("N").ToUpperInvariant() });
                    break;
                case "player.onTeamChange":
                case "player.onSquadChange":
                    if (P != null && Ev.Count > 3)
                    {
                        P.Team = Ev[2];
                        P.Squad = Ev[3];
                    }
                    break;
                case "player.onKill":
                    Player Victim = Ev.Count > 2 ? Find(Ev[2]) : null;
                    if (P != null && Victim != null && P != Victim)
                    {
                        P.Kills++;
                        P.Score += 100;
                    }
                    if (Victim != null)
                        Victim.Deaths++;
                    break;
                case "player.onLeave":
                    if (P != null)
                    {
                        Players.Remove(P);
                        if (Ev.Count == 2)
                            Ev.AddRange(PlayerBlock(new[] { P }));
                    }
                    break;
                case "server.onRoundOverPlayers":
                    if (Ev.Count == 1)
                        Ev.AddRange(PlayerBlock(Players));
                    break;
                case "server.onRoundOverTeamScores":
                    if (Ev.Count == 1)
                    {
                        Ev.Add(TeamScores.Length.ToString());
                        Ev.AddRange(TeamScores);
                        Ev.Add(TargetScore);
                    }
                    break;
            }
            return Ev;
        }

        static void SendEvent(IEnumerable<string> Words)
        {
            Console.WriteLine("-> " + string.Join(" ", Words));
            byte[] Packet = Encode((uint)EventSeq++, Words);
            lock (Clients)
                foreach (NetworkStream Stream in Clients.ToList())
                {
                    try { Stream.Write(Packet, 0, Packet.Length); }
                    catch (IOException) { Clients.Remove(Stream); }
                }
        }

        static void Serve(NetworkStream Stream)
        {
            lock (Clients)
                Clients.Add(Stream);
            try
            {
                while (true)
                {
                    byte[] Head = ReadBytes(Stream, 12);
                    uint Seq = BitConverter.ToUInt32(Head, 0) & 0x3FFFFFFF;
                    byte[] Body = ReadBytes(Stream, BitConverter.ToInt32(Head, 4) - 12);
                    List<string> Words = new List<string>();
                    for (int i = 0, Offset = 0; i < BitConverter.ToInt32(Head, 8); i++)
                    {
                        int Size = BitConverter.ToInt32(Body, Offset);
                        Words.Add(Encoding.ASCII.GetString(Body, Offset + 4, Size));
                        Offset += Size + 5;
                    }
                    Console.WriteLine("<- " + string.Join(" ", Words));
                    byte[] Reply;
                    lock (Players)
                    {
                        try { Reply = Encode(Seq | 0xC0000000, Answer(Words)); }
                        catch (ArgumentOutOfRangeException) { Reply = Encode(Seq | 0xC0000000, new[] { "InvalidArguments" }); }
                    }
                    lock (Clients)
                        Stream.Write(Reply, 0, Reply.Length);
                }
            }
            catch (IOException) { }
            lock (Clients)
                Clients.Remove(Stream);
            Stream.Close();
        }

        static byte[] ReadBytes(NetworkStream Stream, int Count)
        {
            byte[] Buffer = new byte[Count];
            for (int Read = 0, Got; Read < Count; Read += Got)
                if ((Got = Stream.Read(Buffer, Read, Count - Read)) == 0)
                    throw new IOException("Connection closed");
            return Buffer;
        }

        static byte[] Encode(uint Header, IEnumerable<string> Words)
        {
            MemoryStream Body = new MemoryStream();
            foreach (string Word in Words)
            {
                byte[] Bytes = Encoding.ASCII.GetBytes(Word);
                Body.Write(BitConverter.GetBytes(Bytes.Length), 0, 4);
                Body.Write(Bytes, 0, Bytes.Length);
                Body.WriteByte(0);
            }
            MemoryStream Packet = new MemoryStream();
            Packet.Write(BitConverter.GetBytes(Header), 0, 4);
            Packet.Write(BitConverter.GetBytes(12 + (int)Body.Length), 0, 4);
            Packet.Write(BitConverter.GetBytes(Words.Count()), 0, 4);
            Body.WriteTo(Packet);
            return Packet.ToArray();
        }

        static string[] Ok(params string[] Words)
        {
            return new[] { "OK" }.Concat(Words).ToArray();
        }

        static string[] Answer(List<string> W)
        {
            string Arg = W.Count > 1 ? W[1] : "";
            int Num;
            // No command here checks for an earlier login, unlike a real Battlefield 3 server,
            // which refuses admin commands from a connection that has not logged in.
            switch (W[0])
            {
                case "login.plainText":
                    return new[] { Arg == Password ? "OK" : "InvalidPassword" };
                // Answers OK and changes nothing: SendEvent writes events to every connected
                // stream, while a real server sends events only to connections that enabled them.
                case "admin.eventsEnabled":
                // Bans live only in memory here: load and save touch no file, whereas a real
                // server reads and writes its saved ban list.
                case "banList.load":
                case "banList.save":
                case "admin.restartRound":
                case "admin.yell":
                case "mapList.endRound":
                    return Ok();
                case "serverInfo":
                    return Ok(new[] { "BF3Bot test server", Players.Count.ToString(), "64", Maps[CurMap][1], Maps[CurMap][0],
                                      RoundsPlayed.ToString(), Maps[CurMap][2], TeamScores.Length.ToString() }
                              .Concat(TeamScores)
                              .Concat(new[] { TargetScore, "", "true", "false", "false", "3600", "600" }).ToArray());
                case "admin.listPlayers":
                    return Ok(PlayerBlock(Arg == "player" ? Players.Where(P => P.Name == W[2]) : Players));
                case "mapList.list":
                    return Ok(new[] { Maps.Length.ToString(), "3" }.Concat(Maps.SelectMany(M => M)).ToArray());
                case "mapList.getRounds":
                    return Ok(RoundsPlayed.ToString(), Maps[CurMap][2]);
                case "mapList.getMapIndices":
                    return Ok(CurMap.ToString(), NextMap.ToString());
                case "mapList.setNextMapIndex":
                    if (!int.TryParse(Arg, out Num) || Num < 0 || Num >= Maps.Length)
                        return new[] { "InvalidMapIndex" };
                    NextMap = Num;
                    return Ok();
                case "mapList.runNextRound":
                    if (++RoundsPlayed >= int.Parse(Maps[CurMap][2]))
                    {
                        RoundsPlayed = 0;
                        CurMap = NextMap;
                        NextMap = (NextMap + 1) % Maps.Length;
                    }
                    return Ok();
                case "admin.say":
                    SendEvent(new[] { "player.onChat", "Server" }.Concat(W.Skip(1)));
                    return Ok();
                // Only checks the name: the player stays in the list and no player.onKill event
                // follows, while a real server kills the player.
                case "admin.killPlayer":
                    return Find(Arg) == null ? new[] { "InvalidPlayerName" } : Ok();
                case "admin.kickPlayer":
                case "admin.movePlayer":
                    if (Find(Arg) == null)
                        return new[] { "InvalidPlayerName" };
                    List<string> Ev = W[0] == "admin.kickPlayer"
                        ? new List<string> { "player.onLeave", Arg }
                        : new List<string> { "player.onTeamChange", Arg, W[2], W[3] };
                    SendEvent(ApplyEvent(Ev));
                    return Ok();
                case "banList.add":
                    string[] Ban = { Arg, W[2], W[3], "0", "0", "" };
                    int Next = 4;
                    if (W[3] == "seconds" || W[3] == "rounds")
                        Ban[W[3] == "seconds" ? 3 : 4] = W[Next++];
                    Ban[5] = string.Join(" ", W.Skip(Next));
                    Bans.Add(Ban);
                    return Ok();
                case "banList.remove":
                    string[] Found = Bans.FirstOrDefault(B => B[0] == Arg && B[1] == W[2]);
                    if (Found == null)
                        return new[] { "NotFound" };
                    Bans.Remove(Found);
                    return Ok();
                case "banList.list":
                    return Ok(Bans.Skip(int.TryParse(Arg, out Num) ? Num : 0).Take(100).SelectMany(B => B).ToArray());
                default:
                    return new[] { "UnknownCommand" };
            }
        }
    }
}
