/*
 * Exception carrying an ErrCode that separates a non-responsive peer from a socket error.
 */
using System;
using System.Net.Sockets;

namespace BF3Bot {
    class BfSocketException : Exception {
        public enum ErrCode { NonResponsive, SocketErr }

        public ErrCode ErrorCode;

        public BfSocketException(ErrCode E) {
            ErrorCode = E;
        }
    }
}
