/*
 * Holds one blocking TCP connection to the game server and moves whole byte ranges over it, with
 * one lock for writing and another for reading, so one sender and one receiver can run at the same
 * time. Send and Receive keep calling the socket until every requested byte is moved, or until the
 * time limit runs out. SendRequest gives each request the next sequence number, encodes and sends
 * it through SendMsg, then waits until a reply with that number turns up in Responses. Another
 * thread has to add that reply to Responses, and it can wake the waiter early with a Monitor.Pulse
 * on the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Collections.Concurrent;

namespace BF3Bot
{
    internal class BfSocket
    {
        /// <summary>
        /// Limits the whole Send or Receive loop, not each socket call. The stopwatch is only
        /// checked between calls, so it does not cut short one blocking call.
        /// </summary>
        private const int SocketTimeOut = 3000; // in milliseconds
        /// <summary>
        /// Total time SendRequest waits for a matching reply before it throws NonResponsive.
        /// </summary>
        private const int SendReqTimeOut = 5000;

        /// <summary>
        /// Reads and writes use separate locks, so two writers cannot mix their bytes on the wire,
        /// while a reader can still run alongside a writer.
        /// </summary>
        private object ReadLock;
        private object WriteLock;

        private Socket socket;

        /// <summary>
        /// Only changed under lock(this). Close also takes lock(this), so closing waits for any
        /// sequence number being handed out.
        /// </summary>
        private int SeqNum;

        /// <summary>
        /// Replies keyed by sequence number. SendRequest removes its own entry, so each reply is
        /// taken once.
        /// </summary>
        public ConcurrentDictionary<int, BfMsg> Responses;           
        
        public BfSocket(string ServerIP, int ServerPort)
        {
            ReadLock = new object();
            WriteLock = new object();

            TcpClient Tcp = new TcpClient();
            try
            {
                Tcp.Connect(ServerIP, ServerPort);
            }
            catch (Exception)
            {
                // Any connect failure becomes a BotException with no message and no inner
                // exception.
                throw new BotException();
            }
            
            socket = Tcp.Client;
            socket.Blocking = true;

            Responses = new ConcurrentDictionary<int, BfMsg>();
            SeqNum = 0;
        }

        public void Close()
        {
            lock (this)
                socket.Close();
        }


        /// <summary>
        /// Post-increment returns the old value, so the first request uses sequence 0, the next 1,
        /// and so on.
        /// </summary>
        private int IncrementSeqNum()
        {
            lock (this)
                return SeqNum++;
        }
        
        /// <summary>
        /// Resumes each call at Offset plus the bytes already sent. For example, with Size 100 and
        /// a first call that sends 60, the next call starts at Offset+60 and sends 40. A Size of 0
        /// still makes one zero-length call, because the loop is do-while.
        /// </summary>
        public void Send(byte[] Buffer, int Offset, int Size)
        {
            lock (WriteLock)
            {
                System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                sw.Start();

                int TotalSentBytes = 0;
                do
                {
                    if (sw.ElapsedMilliseconds > SocketTimeOut)
                        throw new BfSocketException(BfSocketException.ErrCode.SocketErr);
                    
                    try
                    {
                        TotalSentBytes += socket.Send(Buffer, Offset + TotalSentBytes,
                            Size - TotalSentBytes, SocketFlags.None);
                    }
                    catch (SocketException e)
                    {
                        // These errors are only raised in non-blocking sockets.
                        if (e.SocketErrorCode == SocketError.WouldBlock   ||
                            e.SocketErrorCode == SocketError.IOPending    ||
                            e.SocketErrorCode == SocketError.NoBufferSpaceAvailable)
                        {
                            // The pause counts against SocketTimeOut, so retries end in SocketErr
                            // once 3000 ms have passed.
                            System.Threading.Thread.Sleep(30);
                            continue;
                        }
                        else
                            throw new BfSocketException(BfSocketException.ErrCode.SocketErr);
                    }
                    catch
                    {
                        throw new BfSocketException(BfSocketException.ErrCode.SocketErr);
                    }
                    
                } while (TotalSentBytes < Size);
            }
        }

        /// <summary>
        /// Mirrors Send. A socket.Receive that returns 0 adds nothing, so the loop retries until
        /// the 3000 ms limit and then throws SocketErr.
        /// </summary>
        public void Receive(byte[] Buffer, int Offset, int Size)
        {
            lock (ReadLock)
            {
                System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                sw.Start();

                int TotalReceivedBytes = 0;
                do
                {
                    if (sw.ElapsedMilliseconds > SocketTimeOut)
                        throw new BfSocketException(BfSocketException.ErrCode.SocketErr);

                    try
                    {
                        TotalReceivedBytes += socket.Receive(Buffer, Offset + TotalReceivedBytes,
                            Size - TotalReceivedBytes, SocketFlags.None);
                    }
                    catch (SocketException e)
                    {
                        // These errors are only raised in non-blocking sockets.
                        if (e.SocketErrorCode == SocketError.WouldBlock ||
                            e.SocketErrorCode == SocketError.IOPending ||
                            e.SocketErrorCode == SocketError.NoBufferSpaceAvailable)
                        {
                            System.Threading.Thread.Sleep(30);
                            continue;
                        }
                        else
                            throw new BfSocketException(BfSocketException.ErrCode.SocketErr);
                    }
                    catch
                    {
                        throw new BfSocketException(BfSocketException.ErrCode.SocketErr);
                    }
                   
                } while (TotalReceivedBytes < Size);
            }
        }

        /// <summary>
        /// The sequence number is taken before sending so the reply can be matched. Empty words are
        /// dropped, so callers can pass "" for an optional argument. For example, ("admin.say",
        /// "hi", "all", "") sends three words.
        /// </summary>
        public BfMsg SendRequest(params string[] Words)
        {
            BfMsg Resp = null;

            int Seq = IncrementSeqNum();
            List<string> WordList = new List<string>(Words);
            WordList.RemoveAll(Word => Word == "");
            Words = WordList.ToArray();
            BfMsg Msg = new BfMsg(BfMsg.EOrigin.Client, BfMsg.EType.Request, Seq, Words);

            SendMsg(Msg);

            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();

            // TryRemove runs before any wait, so a reply that arrived during SendMsg is taken at
            // once. Monitor.Wait needs the lock on Responses to be held.
            while (!Responses.TryRemove(Seq, out Resp))
            {
                lock (Responses)
                {
                    int TimeLeft = SendReqTimeOut - (int)sw.ElapsedMilliseconds;
                    if (sw.ElapsedMilliseconds > SendReqTimeOut)
                        throw new BfSocketException(BfSocketException.ErrCode.NonResponsive);
                    // Wakes on a Pulse or after the time left, then the loop checks the dictionary
                    // again.
                    System.Threading.Monitor.Wait(Responses, TimeLeft);
                }
            }

            // The first reply word is the status, and anything other than "OK" is thrown with that
            // word as the message.
            if (Resp.Words[0] != "OK")
                throw new BfRequestException(Resp.Words[0]);

            return Resp;
        }

        public void SendMsg(BfMsg Msg)
        {
            // Encode has to run before GetRawData and Length are read, because those give the
            // encoded bytes.
            Msg.Encode();
            Bot.Logger.Log("To BF3 server:\n" + Msg.ToString());
            Send(Msg.GetRawData(), 0, Msg.Length);
        }
    }
}
