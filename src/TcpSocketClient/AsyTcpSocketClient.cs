/*
 * Wraps a TCP socket in the Begin/End asynchronous pattern. ConnectToServer starts a connect on a
 * new socket, ConnectCallBack starts receiving, and each completed receive copies the bytes into a
 * new array, raises RecvStringMessageEvent with it and starts the next receive. SendMessage
 * encodes a string with Encoding.Default, and SendBuffer posts it in 1500-byte pieces. Failures
 * raise SocketErrorEvent when a handler is attached; without one, the non-callback methods throw,
 * while the callbacks swallow them. Callbacks run on thread-pool threads, so event handlers run
 * off the caller's thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;

namespace TcpSocketClient
{
    public class AsyTcpSocketClient
    {
        //定义的事件中出现错误时的事件 
        public event SocketErrorDelegate SocketErrorEvent = null;

        //定义的事件使客户端处理接收到文件

        public event RecvFileMessageDelegate RecvFileMessageEvent = null;

        //定义的事件使客户端处理接收到的文本

        public event RecvStringMessageDelegate RecvStringMessageEvent = null;


        /// <summary>
        /// 定义了当前激发了BeginRecvBufferEvent事件后所要执行的处理.
        /// 当然如果你愿意把整条消息全部收到之后再出发同步事件也可以设一个类级常量MAXSIZE
        /// 当开始接收数据的时候当缓冲区中积累的数据达到MAXSIZE的一半的时候
        /// 你就可以激发此时间及时告知客户端获取数据借以提高效率
        /// 客户端可以在处理这个事件中激发自己的时间告诉相应的处理接收数据的对象前来取数据
        /// </summary>
        public event BeginRecvBufferDelegate BeginRecvBufferEvent = null;

        /// <summary>
        /// 定义了当接收完毕数据后所要处理的事件，比较事件的时候当缓冲区中的数据读完之后就
        /// 激发此事件，事件中不仅可以仅是缓冲区以及当前积累的数据的尺寸同时也可以通过此事件激发客户端自己的事件
        /// 用来通知相应的对象过来已经准备好数据了
        /// </summary>
        public event RecvBufferDelegate RecvBufferEvent = null;

        /// <summary>
        /// 类中定义了当开始发送数据时所要激发的事件，其对应的处理为发送数据之前
        /// 进行的处理。事件中仅需要一个参数即要发送数据的长度
        /// </summary>
        public event BeginSendBufferDelegate BeginSendBufferEvent = null;

        /// <summary>
        /// 类中定义的每激发一次发送动作当前积累的数据后所要处理的事件
        /// 也就是说每当积累数据达到连接协议的最大长度的时候边会通过连接发送次数据
        /// 并激发一次的由此类对象实例处理的事件。区别于BeginSendBufferEvent事件的是
        /// 只要通过调动矢量接口就可以激发的事件。相对来说比较常用这样可以通过具体值
        /// 掌握发送数据特别是在发送整块的文件数据的时候
        /// </summary>
        public event SendBufferDelegate SendBufferEvent = null;


        /// <summary>
        /// 定义了当接受到一个连接请求的时候所要后续处理的事件，可用于相应的类实例的派生类中.
        /// 实际上面程中小类中也都有除处理 事件外用于处理的事件的函数也可被继承然后根据实际需要进行处理
        /// </summary>
        public event SocketAcceptDelegate SocketAcceptEvent = null;

        /// <summary>
        /// Raises the event with the bytes of one receive; an exception thrown by a handler
        /// propagates into RecvCallBack, which reports it as a receive error.
        /// </summary>
        private void RaiseDataReceived(byte[] data)
        {
            if(this.RecvStringMessageEvent != null)
            {
                //激发接收一条消息的事件

                RecvStringMessageEvent(this, new AsyTcpSocketEventArgs(data));
            }            
        }

        //用于和远程主机进行连接的serverSocket
        private Socket _AsySocket;

        //只读属性，返回用于接收数据的缓冲区
        public byte[] RecvBuffer
        {
            get
            {
                // Returns the live buffer reused by every receive, so its contents change when the
                // next receive completes.
                return _recvBuffer;
            }
        }

        //用于接收数据的缓冲区
        private byte[] _recvBuffer = new byte[1500];


        //记录接受的字节数
        private int _recvLength = 0;

        //记录已经接收的字符串
        private string _recvString = "";

        //记录是否接收的标志
        private bool _isRecvHeadMessage = false;


        //只读属性，返回当前的Socket对象
        public Socket AsySocket
        {
            get
            {
                return _AsySocket;
            }
        }

        //只读属性，返回远程主机的IP地址
        public string RemoteIP
        {
            get
            {
                // Throws when the socket has no remote endpoint, since the cast of a null
                // RemoteEndPoint leaves nothing to read Address from.
                return ((System.Net.IPEndPoint)_AsySocket.RemoteEndPoint).Address.ToString();
            }
        }

        //只读属性，返回远程主机的端口
        public int RemotePort
        {
            get
            {
                return ((System.Net.IPEndPoint)_AsySocket.RemoteEndPoint).Port;
            }
        }

        //保存接收文件的路径
        private static string _path = "";

        /// <summary>
        /// Static, so one path is shared by every client instance.
        /// </summary>
        public static string PATH
        {
            get
            {
                return _path;
            }

            set
            {
                _path = value;
            }
        }
        //用于设置接收到发送消息的Event
        private ManualResetEvent _sendEvent = new ManualResetEvent(false);
        //使用已有的Socket并开始接收数据
        public AsyTcpSocketClient(Socket s)
        {
            // Wraps an already connected socket and starts receiving at once. No handler can be
            // attached yet inside the constructor, so any error here ends as a thrown exception.
            try
            {
                _AsySocket = s;
                StartRecvMessage();          
            }
            catch (Exception)
            {
                if (this.SocketErrorEvent != null)//当出现错误时激发这个Event
                {
                    SocketErrorEvent(this, new AsyTcpSocketEventArgs("准备接收数据过程中出现错误!"));
                }
                else
                    throw (new Exception("准备接收数据过程中出现错误!"));
            }
        }

        public void StartRecvMessage()
        {
            try
            {
                // Receives up to 1500 bytes at a time into the shared buffer; the socket is passed
                // as state so the callback keeps using it even after AsySocket is replaced.
                _AsySocket.BeginReceive(_recvBuffer, 0, _recvBuffer.Length, SocketFlags.None,
                 new AsyncCallback(RecvCallBack), _AsySocket);
            }
            catch (Exception)
            {
                if (this.SocketErrorEvent != null)//当出现错误时激发这个Event
                {
                    SocketErrorEvent(this, new AsyTcpSocketEventArgs("准备接收数据过程中出现错误!"));
                }
                else
                    throw (new Exception("准备接收数据过程中出现错误!"));
            }
        }



        //构造一个SOCKET实例
        public AsyTcpSocketClient()
        {
            try
            {
                // ConnectToServer closes and replaces this socket, so it is used for a connect
                // only when the caller skips ConnectToServer.
                _AsySocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            }
            catch (Exception)
            {
                if (this.SocketErrorEvent != null)//当出现错误时激发这个Event
                {
                    SocketErrorEvent(this, new AsyTcpSocketEventArgs("构造SOCKET实例出现错误!"));
                }
                else
                    throw (new Exception("构造SOCKET实例出现错误!"));
            }
        }
        //与远程主机连接
        public void ConnectToServer(string ip, int port)
        {
            try
            {
                // A fresh socket is created on every call because a closed Socket cannot be
                // reused. The old one is closed, connected or not; any reference to it captured
                // earlier goes stale.
                _AsySocket.Close();
                _AsySocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // IPAddress.Parse throws on malformed text, which ends up as the connect error
                // event or exception.
                IPAddress ipAddress = IPAddress.Parse(ip);
                IPEndPoint ipe = new IPEndPoint(ipAddress, port);
                // Returns before the connect finishes; callers poll ConnectState to learn the
                // outcome.
                _AsySocket.BeginConnect(ipe, new AsyncCallback(ConnectCallBack), _AsySocket);              
            }
            catch (Exception)
            {
                if (this.SocketErrorEvent != null)//当出现错误时激发这个Event
                {
                    SocketErrorEvent(this, new AsyTcpSocketEventArgs("准备连接服务器出错!"));
                }
                else
                    throw (new Exception("准备连接服务器出错!"));
            }
        }

        //关闭客户端连接.
        public void Disconnect()
        {
            try
            {
                // A receive still pending on this socket completes with an exception, which
                // RecvCallBack reports through SocketErrorEvent.
                _AsySocket.Close();
            }
            catch (Exception)
            {
                if (this.SocketErrorEvent != null)//当出现错误时激发这个Event
                {
                    SocketErrorEvent(this, new AsyTcpSocketEventArgs("准备关闭远程连接出现错误!"));
                }
                else
                    throw (new Exception("准备关闭远程连接出现错误!"));
            }
        }
        
        //向远程主机发送文本消息
        public void SendMessage(string message)
        {
            try
            {                
                // Encoding.Default depends on the platform and system settings, so both ends must
                // use the same encoding for the bytes to round-trip.
                byte[] buffMsg = System.Text.Encoding.Default.GetBytes(message);         
                SendBuffer(buffMsg);
            }
            catch (Exception)
            {
                // Resets the record of the last receive when a send fails.
                _recvString = "";
                _recvLength = 0;
                if (this.SocketErrorEvent != null)//当出现错误时激发这个Event
                {
                    SocketErrorEvent(this, new AsyTcpSocketEventArgs("发送字符串过程中出现错误!"));
                }
                else
                    throw (new Exception("发送字符串过程中出现错误!"));
            }
        }

        //只读属性，是否连接到Sever
        public bool ConnectState
        {
            get
            {
                // Socket.Connected reports the state as of the last operation on the current
                // socket, so it turns true once a connect completes and false after Close.
                return _AsySocket.Connected;
            }
        }


        //向远程主机发送一定缓冲区中的数据
        private void SendBuffer(byte[] sendBuff)
        {
            try
            {
                // Splits the data into 1500-byte pieces and posts each piece without waiting for
                // the previous one. For example, 3200 bytes become sends of 1500, 1500 and 200
                // bytes.
                for (int i = 0; i < sendBuff.Length; i += 1500)
                {
                    // The last piece takes the remainder, and an empty buffer posts no send at
                    // all.
                    if (i + 1500 <= sendBuff.Length)
                        _AsySocket.BeginSend(sendBuff, i, 1500, SocketFlags.None, new AsyncCallback(SendMessageCallBack), _AsySocket);
                    else
                        _AsySocket.BeginSend(sendBuff, i, sendBuff.Length - i, SocketFlags.None, new AsyncCallback(SendMessageCallBack), _AsySocket);
                }
            }
            catch (Exception)
            {               
                if (this.SocketErrorEvent != null)//当出现错误时激发这个Event
                {
                    SocketErrorEvent(this, new AsyTcpSocketEventArgs("准备发送数据过程中出现错误!"));
                }
                else
                    throw (new Exception("准备发送数据过程中出现错误!"));
            }
        }


        /// <summary>
        /// Runs when the connect attempt finishes. Receiving starts only if the socket is
        /// connected; EndConnect then throws for a failed connect, which becomes an error event
        /// when a handler is attached.
        /// </summary>
        private void ConnectCallBack(IAsyncResult ar)
        {
            //连接的回调函数
            try
            {
                Socket clientSocket = (Socket)ar.AsyncState;
                if (clientSocket.Connected)
                    StartRecvMessage();
                clientSocket.EndConnect(ar);                
            }
            catch (Exception)
            {
                if (this.SocketErrorEvent != null)//当出现错误时激发这个Event
                {
                    SocketErrorEvent(this, new AsyTcpSocketEventArgs("连接服务器过程中出现错误!"));
                }
            }
        }

        /// <summary>
        /// AsyncState is the socket that began the receive. ConnectToServer may have replaced
        /// AsySocket since, so the receive is ended and re-armed on that socket, not on AsySocket.
        /// </summary>
        private void RecvCallBack(IAsyncResult ar)
        {
            //接收完成后的回应函数
            Socket socket = (Socket)ar.AsyncState;
            try
            {   
                // EndReceive returns the number of bytes read, at most the buffer's 1500.
                int nBytesRec = socket.EndReceive(ar);                
                System.Console.WriteLine("Receive bytes:" + nBytesRec.ToString());
                //接收消息成功
                if (nBytesRec > 0)
                {
                    // The bytes are copied out before the next receive reuses _recvBuffer, so
                    // handlers can keep the array.
                    byte[] temp = new byte[nBytesRec];
                    Array.Copy(_recvBuffer, 0, temp, 0, nBytesRec);
                    _recvLength = nBytesRec;
                    // _recvString and _recvLength keep the last receive as trimmed text and its
                    // byte count; the event still gets the untrimmed bytes.
                    string tempstr = Encoding.Default.GetString(temp).Trim();
                
                    _recvString = tempstr;
                    RaiseDataReceived(temp);
                }
                else
                {
                    // 0 bytes: the peer closed the connection.
                    socket.Close();
                    return;
                }
            }
            catch (Exception)
            {
                _recvString = "";
                _recvLength = 0;              

                if (this.SocketErrorEvent != null)//当出现错误时激发这个Event
                {   
                    SocketErrorEvent(this, new AsyTcpSocketEventArgs("接收数据过程中出现错误!"));
                }
            }            
            // The receive is re-armed after data and even after an error, so a dead socket produces
            // repeated error events until BeginReceive itself fails. The peer's close re-arms nothing.
            try
            {
                //继续下一次的开始接受消息
                socket.BeginReceive(_recvBuffer, 0, _recvBuffer.Length, SocketFlags.None,
                 new AsyncCallback(RecvCallBack), socket);
            }
            catch (Exception)
            {
                if (this.SocketErrorEvent != null)//当出现错误时激发这个Event
                {   
                    SocketErrorEvent(this, new AsyTcpSocketEventArgs("准备接收数据过程中出现错误!"));
                }
            }
        }

        //发送消息的回调函数
        private void SendMessageCallBack(IAsyncResult ar)
        {
            // Completes one posted send piece and signals _sendEvent; when SendBuffer posts
            // several pieces, this runs once for each of them.
            try
            {
                Socket sendSocket = (Socket)ar.AsyncState;
                int bytesSent = sendSocket.EndSend(ar);
                //发射发送事件的信号
                _sendEvent.Set();
            }
            catch (Exception)
            {
                if (this.SocketErrorEvent != null)//当出现错误时激发这个Event
                {
                    SocketErrorEvent(this, new AsyTcpSocketEventArgs("发送数据过程中出现错误!"));
                }
                // Any failed send piece closes the whole socket: the one it was sent on, which
                // ConnectToServer may have replaced since.
                ((Socket)ar.AsyncState).Close();
            }
        }
       //用于接收关闭远程连接的回调函数
        private void DisconnectCallBack(IAsyncResult ar)
        {
            // Completes an asynchronous disconnect begun with the socket as state and reports any
            // failure through SocketErrorEvent.
            try
            {
                Socket disSocket = (Socket)ar.AsyncState;
                disSocket.EndDisconnect(ar);
                disSocket = null;
            }
            catch (Exception)
            {
                if (this.SocketErrorEvent != null)//当出现错误时激发这个Event
                {
                    SocketErrorEvent(this, new AsyTcpSocketEventArgs("关闭远程连接出现错误!"));
                }
            }

        }
    }
    //定义协议包处理结束的时间
    public delegate void RecvFileMessageDelegate(object sender, AsyTcpSocketEventArgs e);

    //定义字符串处理结束事件
    public delegate void RecvStringMessageDelegate(object sender, AsyTcpSocketEventArgs e);

    //定义出错事件
    public delegate void SocketErrorDelegate(object sender, AsyTcpSocketEventArgs e);


    /// <summary>
    /// BeginRecvBufferDelegate的定义
    /// 当开始接收数据的时候当缓冲区中积累的数据达到MAXSIZE的一半的时候
    /// 你就可以激发此时间及时告知客户端获取数据借以提高效率
    /// 客户端可以在处理这个事件中激发自己的时间告诉相应的处理接收数据的对象前来取数据
    ///</summary>
    public delegate void BeginRecvBufferDelegate(object sender, AsyTcpSocketEventArgs e);


    /// <summary>
    /// RecvBufferDelegate的定义
    /// 定义了当接收完毕数据后所要处理的事件，比较事件的时候当缓冲区中的数据读完之后就
    /// 激发此事件，事件中不仅可以仅是缓冲区以及当前积累的数据的尺寸同时也可以通过此事件激发客户端自己的事件
    /// 用来通知相应的对象过来已经准备好数据了
    /// </summary>
    public delegate void RecvBufferDelegate(object sender, AsyTcpSocketEventArgs e);


    /// <summary>
    /// BeginSendBufferDelegate的定义
    /// 类中定义了当开始发送数据时所要激发的事件，其对应的处理为发送数据之前
    /// 进行的处理。事件中仅需要一个参数即要发送数据的长度
    /// </summary>
    public delegate void BeginSendBufferDelegate(object sender, AsyTcpSocketEventArgs e);


    /// <summary>
    /// SendBufferDelegate的定义
    /// 类中定义的每激发一次发送动作当前积累的数据后所要处理的事件
    /// 也就是说每当积累数据达到连接协议的最大长度的时候边会通过连接发送次数据
    /// 并激发一次的由此类对象实例处理的事件。区别于BeginSendBufferEvent事件的是
    /// 只要通过调动矢量接口就可以激发的事件。相对来说比较常用这样可以通过具体值
    /// 掌握发送数据特别是在发送整块的文件数据的时候
    /// </summary>
    public delegate void SendBufferDelegate(object sender, AsyTcpSocketEventArgs e);


    /// <summary>
    /// SocketAcceptDelegate的定义
    /// 定义了当接受到一个连接请求的时候所要后续处理的事件，可用于相应的类实例的派生类中.
    /// 实际上面程中小类中也都有除处理 事件外用于处理的事件的函数也可被继承然后根据实际需要进行处理
    /// </summary>
    public delegate void SocketAcceptDelegate(object sender, AsyTcpSocketEventArgs e);
}
