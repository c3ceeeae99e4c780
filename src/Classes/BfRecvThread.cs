using System;
using System.Threading;
using System.Net.Sockets;
using System.Collections;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace BF3Bot
{
    class BfRecvThread : BfThread
    {
        #region "Members"

        int EWTId;
        EventWorkerThread EWT;

        #endregion

        #region "Constructor"

        public BfRecvThread(BfSocket S, EventWorkerThread E)
            : base(S)
        {
            EWT = E;
        }

        #endregion

        #region "Methods"

        //Signal all to restart and then exit.
        public void BfRecvLoop()
        {
            BfMsg Msg = null;
            try
            {
                //Wait until logged in
                while (!Bot.LoggedIn)
                    Msg = ReceiveMsg();

                //Stay active as long as we are
                while (true)
                {
                    //Queue known events on the thread pool, responses were already handled
                    if (Msg != null && EWT.EventFuncs.ContainsKey(Msg.Words[0]))
                        ThreadPool.QueueUserWorkItem(EWT.ThreadPoolCallback, new EventWorkerThread.ThreadPoolParams(Msg, EWTId++));

                    //Block here until we recieve another message
                    Msg = ReceiveMsg();
                }
            }
            //When we disconnect in Main, restart and while this thread is running
            //Consider it the natural way of disconnecting from game.
            catch (BfSocketException)
            {
                Active = false;
                //Notify BF thread that we want to shutdown and shutdown
                lock (Bot.RestartObj)
                    Monitor.Pulse(Bot.RestartObj);
            }
            catch (Exception E)
            {
                Bot.Exit(E);
            }
        }

        //Retrieve decoded message from the socket
        private BfMsg ReceiveMsg()
        {
            byte[] Head = new byte[8];
            Sock.Receive(Head, 0, 8);

            //Get message size from header of message, skip IsFromServer part of uint32_t
            int SizeOfPacket = BitConverter.ToInt32(Head, 4);
            byte[] Body = new byte[SizeOfPacket];

            if (SizeOfPacket <= 8)
                return null;

            //Read rest of message
            Sock.Receive(Body, 0, SizeOfPacket - 8);

            BfMsg Msg = new BfMsg(BfMsg.AppB(Head, Body));
            Bot.Logger.Log("From BF3 server:\n" + Msg.ToString());

            //Handle responses in special way
            if (Msg.Type == BfMsg.EType.Response)
            {
                Sock.Responses.TryAdd(Msg.SeqNum, Msg);
                lock (Sock.Responses)
                    Monitor.PulseAll(Sock.Responses);
                return null;
            }

            return Msg;
        }

        #endregion
    }
}
