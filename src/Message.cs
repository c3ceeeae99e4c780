/*
 * Converts between a message's words and the game server's binary packet format. Encode builds
 * RawData from Origin, Type, SeqNum and Words. The byte-array constructor stores the data and
 * calls Decode to fill those fields back in. Integers go through BitConverter, so they use the
 * machine's byte order.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace BF3Bot {
    class BfMsg {
        public enum EOrigin { Server, Client }
        public enum EType   { Request, Response }

        public EOrigin Origin = EOrigin.Client;
        public EType   Type   = EType.Response;

        public int SeqNum;
        public int Length;

        public List<string> Words = new List<string>();

        byte[] RawData;
        byte[] Terminator = new byte[] { 0 };

        public BfMsg() {
        }

        public BfMsg(EOrigin Origin, EType Type, int SeqNum, params string[] Words) {
            this.Origin = Origin;
            this.Type = Type;
            this.SeqNum = SeqNum;
            this.Words = new List<String>(Words);
        }

        public BfMsg(byte[] RawData) {
            this.RawData = RawData;
            this.Decode();
        }

        public void Encode() {
            byte[] Body = new byte[0];

            // The sequence number fills the low bits. Bit 31 is set when Origin is Client (value
            // 1), and bit 30 when Type is Response. For example, SeqNum 5 from a Client as a
            // Request gives 0x80000005.
            byte[] Header  = BitConverter.GetBytes(((uint)SeqNum | 0x80000000 * (uint)Origin | 0x40000000 * (uint)Type));
            byte[] NumWords  = BitConverter.GetBytes(Words.Count); 

            byte[] Word, WordSize;

            foreach (string S in Words) {
                Word     = Encoding.ASCII.GetBytes(S);
                WordSize = BitConverter.GetBytes(Word.Length);
                // Each word is laid out as a 4-byte length, its ASCII bytes and a single zero
                // terminator.
                Body     = AppB(Body, AppB(AppB(WordSize, Word), Terminator));
            }

            // The 12 covers the header, size and word count fields.
            Length = 12 + Body.Length;
            byte[] Size  = BitConverter.GetBytes(Length);

            this.RawData = AppB(AppB(AppB(Header, Size), NumWords), Body);
        }

        public void Decode() {
            Encoding Ascii = Encoding.ASCII;

            uint hdr = (uint)BitConverter.ToInt32(RawData, 0);
            
            // Dividing the masked bit by its mask yields 0 or 1.
            Origin   = ((hdr & 0x80000000) / 0x80000000) == 0 ? EOrigin.Server : EOrigin.Client;
            Type     = ((hdr & 0x40000000) / 0x40000000) == 0 ? EType.Request  : EType.Response;

            // Subtracts the flag bits again to recover the bare sequence number.
            SeqNum   =  (int)(hdr - 0x80000000 * (uint)Origin - 0x40000000 * (uint)Type);

            Length   = BitConverter.ToInt32(RawData, 4);
            
            int NumWords    = BitConverter.ToInt32(RawData, 8);

            int Offset = 12; // Skip header and NumWords indicator.
            
            Words.Clear();

            for (int i = 0; i < NumWords; i++) {
                int WordSize = BitConverter.ToInt32(RawData, Offset);
                
                Words.Add(Ascii.GetString(RawData, Offset + 4, WordSize));
                // Skips the 4-byte length and the terminator, so the word "OK" advances the offset
                // by 7.
                Offset += WordSize + 5;
            }
        }

        public byte[] GetRawData() {
            return RawData;
        }

        /// <summary>
        /// Returns a new array of a followed by b, so Encode copies the growing body once for every
        /// word.
        /// </summary>
        public static byte[] AppB(byte[] a, byte[] b) {
            byte[] c = new byte[a.Length + b.Length];

            System.Buffer.BlockCopy(a, 0, c, 0, a.Length);
            System.Buffer.BlockCopy(b, 0, c, a.Length, b.Length);

            return c;
        }

        public override string ToString() {
            string S = "Origin:   " + Origin +
               "\nType:     " + Type +
               "\nSeqNum:   " + SeqNum +
               "\nLength:   " + Length + 
               "\nNumWords: " + Words.Count +
               "\nMessage:  ";

            for (int i = 0; i < Words.Count; i++)
                S += Words[i] + " ";
            
            return S.TrimEnd();
        }
    }
}
