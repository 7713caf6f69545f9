/*
 * Carries either an error text or the received bytes for the client's events; each constructor
 * sets one and leaves the other null.
 */
namespace TcpSocketClient
{
    public class AsyTcpSocketEventArgs
    {
        string _message;

        byte[] _recvData;
       public AsyTcpSocketEventArgs(string message) { _message = message; }
       public string Message { get { return _message; } }



        public AsyTcpSocketEventArgs(byte[] data) { _recvData = data; }

       public byte[] strRecv { get { return _recvData; } }

    }
}
