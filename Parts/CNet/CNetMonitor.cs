/*
 * Runs TCP client connections for a Unity app. AddSocketConnect opens non-blocking CSocket
 * instances and lists them. A background thread started by onInit polls every listed socket each
 * 25 ms to finish connects, read packets and flush queued sends, and onUpdate hands the received
 * packets to onReceivePack on the calling thread. Each packet on the wire is a 12-byte header of
 * three uint fields (serial number, servant id, body length) followed by the body. All sockets
 * share the monitor's m_recvMsgsCache queue, into which both data packets and connection-state
 * notices go under a lock. onInit has to run before AddSocketConnect, SendMessage or the
 * heartbeat, since they lock or read the socket list it creates.
 */
using System;
using System.Timers;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace CNet
{
	/// <summary>
	/// 网络数据包 自带包头参数
	/// </summary>
	public class SocketMsg
	{
		/// <summary>
		/// Holds the CONNECT_TYPE passed in: MSG for received packets, ING or LOSE for state
		/// notices from SendState. onReceivePack gets it as its first argument.
		/// </summary>
		public int msgType;
		public CDataPackage msgData;

		public SocketMsg(int msgType, CDataPackage msgData)
		{
			this.msgType = msgType;
			this.msgData = msgData;
		}
	}

	/// <summary>
	/// 网络工具API
	/// </summary>
	public class CNetUtil
	{
		static public long getMs()
		{
			// Milliseconds since the Unix epoch, taken from the UTC clock. It is used only as
			// differences for the connect timeout.
			return Convert.ToInt64((DateTime.UtcNow - baseTime).TotalMilliseconds);
		}

		static private DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
	}

	/// <summary>
	/// 网络请求Socket 请求连接port 监听port
	/// </summary>
	public class CSocket : Socket
	{
		/// <summary>
		/// Sets up the 10 MiB receive buffer, the reusable stream and reader that parse one packet
		/// at a time, and the send queue. The receive queue stays null until recvmsgs is set, which
		/// has to happen before ConnectSocket because SendState enqueues into it.
		/// </summary>
		public CSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType) : base(addressFamily, socketType, protocolType)
		{
			m_readMS = new MemoryStream();
			m_binReader = new BinaryReader(m_readMS);

			m_recvBuffer = new byte[RECV_BUFF_SIZE];
			m_writeBuffers = new Queue<byte[]>();
			m_recvBuffOffset = 0;
		}

		public bool IsTimeOut()
		{
			// Only a socket that is still connecting can time out. The limit is the nTimeOutSecs
			// given to ConnectSocket, in ms, counted from when ConnectSocket ran; for example 10 s
			// gives 10000 ms.
			if (m_state != SOCKET_STATE.WAITING)
			{
				return false;
			}

			if (CNetUtil.getMs() - m_lastExecTime > m_connectTimeout)
			{
				// Marks the socket CLOSED and queues a CON_TIMEOUT notice, so ReceiveData removes
				// the socket on this pass or the next one.
				m_state = SOCKET_STATE.CLOSED;
				m_errmsg = "Connect TimeOut";

				SendState(CONNECT_TYPE.ING, CONNECT_STATE.CON_TIMEOUT);

				return true;
			}

			return false;
		}

		public int IsConnected()
		{
			if (m_state != SOCKET_STATE.WAITING)
			{
				return m_state;
			}

			// Polls with a 1 µs wait. An error result or a passed timeout only records m_errmsg
			// and leaves the state at WAITING. A writable socket means the connect completed, so
			// the state becomes OPENED. The caller acts on the returned state.
			if (Poll(1, SelectMode.SelectError))
			{
				m_errmsg = "Connect Failed";
			}
			else
			if (Poll(1, SelectMode.SelectWrite))
			{
				m_state = SOCKET_STATE.OPENED;
			}
			else
			if ((m_state == SOCKET_STATE.WAITING) && (CNetUtil.getMs() - m_lastExecTime > m_connectTimeout))
			{
				m_errmsg = "Connect TimeOut";
			}

			return m_state;
		}

		/******************************  net receive *************************************/
		/// <summary>
		/// 开始从socket接收数据 需要在线程里调用
		/// </summary>
		public int BeginReceiveBuffer()
		{
			// ReceiveData calls this only after Poll reports the socket readable. It returns 0
			// when Receive gives 0 bytes or a header declares an oversize body, -1 when the
			// buffered bytes end in an incomplete packet, and otherwise the byte count just read.
			// New bytes are appended to cacheBuf, which keeps any partial packet between calls.
			recvlen = Receive(m_recvBuffer);
			if (recvlen > 0)
			{
				if (cacheBuf == null)
				{
					cacheBuf = new byte[recvlen];
					Array.Copy(m_recvBuffer,cacheBuf,recvlen);
				}
				else
				{
					byte[] recvNewBuf = new byte[cacheBuf.Length + recvlen];
					Array.Copy(cacheBuf, recvNewBuf, cacheBuf.Length);
					Array.Copy(m_recvBuffer, 0, recvNewBuf, cacheBuf.Length, recvlen);
					cacheBuf = recvNewBuf;
				}

				// A header alone is a whole packet when its body is empty, as a heartbeat's is.
				if (cacheBuf.Length < PACKET_HEADER_SIZE)
				{
					return -1;
				}
            }
			else
			{
				return 0;
			}
			
			// Each pass takes one whole packet off the front of cacheBuf. For example, 20 buffered
			// bytes whose header says n = 5 hold a 17-byte packet: it is queued, and the 3
			// leftover bytes wait for the next Receive.
			while (cacheBuf != null && cacheBuf.Length >= PACKET_HEADER_SIZE)
			{
				byte[] len = new byte[4];
				Array.Copy(cacheBuf, 8, len, 0, 4);
				// BitConverter follows the machine's byte order, while the BinaryReader below
				// always reads little-endian, so both see the same length on little-endian hosts.
				uint n = BitConverter.ToUInt32(len, 0);
				// The cap keeps a whole packet within the 10 MiB receive buffer size. A body above
				// 10485748 bytes drops the cache and marks the socket CLOSED.
				if (n > RECV_BUFF_SIZE - PACKET_HEADER_SIZE)
				{
					Debug.LogError("收协议，包体长度超出网络缓存：" + n);
					cacheBuf = null;
					m_state = SOCKET_STATE.CLOSED;
					m_errmsg = "Packet Size Invalid";
					return 0;
				}
				if (cacheBuf.Length < n + PACKET_HEADER_SIZE)
				{
					return -1;
				}

				// Copying exactly one packet into the reset stream lets the reader start at offset
				// 0 and never run into the next packet.
				m_readMS.SetLength(0);
                m_readMS.Write(cacheBuf, 0, (int)n + PACKET_HEADER_SIZE);
                m_readMS.Seek(0, SeekOrigin.Begin);

                CDataPackage cdp = CByteBufferPool.getInstance().popDp();
                cdp.serialno = m_binReader.ReadUInt32();
                cdp.servantname = m_binReader.ReadUInt32();
                cdp.size = m_binReader.ReadUInt32();

                if (cdp.size < 30 * 1024 && cdp.size == 0)
                {
                    Debug.Log("收协议：" + cdp.servantname + " 数据包长度等于0:" + cdp.size);
                }

                byte[] byteData = m_binReader.ReadBytes((int)cdp.size);
                if (byteData.Length != (int)cdp.size)
                {
                    Debug.LogError("收协议，实际长度与包体长度不相等：byteData.Length=" + byteData.Length + " (int)cdp.size=" + (int)cdp.size + " cdp.size=" + cdp.size);
                }

                cdp.WriteBytes(byteData);

                // Data packets go into the same queue as the state notices, tagged MSG.
                AddRecvMessage(CONNECT_TYPE.MSG, cdp);

                if (n + PACKET_HEADER_SIZE == cacheBuf.Length)
                {
                    cacheBuf = null;
                }
                else
                {
                    byte[] restBuf = new byte[cacheBuf.Length - n - PACKET_HEADER_SIZE];
                    Array.Copy(cacheBuf, n + PACKET_HEADER_SIZE, restBuf, 0, cacheBuf.Length - n - PACKET_HEADER_SIZE);
                    cacheBuf = restBuf;
                }
            }
			return recvlen;
		}

		/// <summary>
		/// 网络数据缓存
		/// </summary>
		private void BeginReadData(byte[] recvBuffer, int nSize)
		{
		}

		public void SaveSendBuffer(byte[] cbb)
		{
			// SendMessage calls this while holding lock(socket), the same lock ReceiveData takes
			// around BeginSendData, so queuing and the send loop do not overlap.
			m_writeBuffers.Enqueue(cbb);
		}

		/// <summary>
		/// 网络发包 开始从线程发包
		/// </summary>
		public bool BeginSendData()
		{
			try
			{
                // Sends the queued buffers in order. An exception stops the loop and returns
                // false, so ReceiveData closes the socket; the buffer being sent has already been
                // dequeued by then.
                while (m_writeBuffers.Count > 0)
				{
                    byte[] sendbuffer = m_writeBuffers.Dequeue();

                    Send(sendbuffer);
                }
				return true;
			}
			catch (Exception e)
			{
				Debug.LogError("CSocket error : " + e);
				return false;
            }
		}

		/// <summary>
		/// 清空发送网络事件队列
		/// </summary>
		public void ClearSendBuffer()
		{
			m_writeBuffers.Clear();
		}

		/// <summary>
		/// 连接socket
		/// </summary>
		/// <param name="strIP">服务器的IP地址</param>
		/// <param name="nPort">服务器与客户端通信端口</param>
		public bool ConnectSocket(string strIP, int nPort, int nTimeOutSecs = 10)
		{
			// A CSocket connects only once: any state other than INVALID fails and queues a
			// CON_FAIL notice.
			if (m_state != SOCKET_STATE.INVALID)
			{
				m_errmsg = "the socket has used";
				SendState(CONNECT_TYPE.ING, CONNECT_STATE.CON_FAIL);
				return false;
			}

			// The timeout clock starts before the IP check, so an empty IP returns false with no
			// state change and no notice.
			m_connectTimeout = nTimeOutSecs * 1000;
			m_lastExecTime = CNetUtil.getMs();

			if (strIP == null || strIP == "")
			{
                return false;
            }

            if (Application.platform == RuntimePlatform.IPhonePlayer && !Application.isEditor)
            {         
                // A non-blocking Connect normally throws while the handshake is still under way.
                // That case becomes WAITING and is reported as CON_SUCC, and ReceiveData later
                // confirms the connection through IsConnected.
                Blocking = false;
                try
                {
                    Connect(strIP, nPort);
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    Debug.Log("CSocket SocketException ErrorCode : " + ex.ErrorCode);
                    //non-blocking sockets:
                    //10035 --> "Operation on non-blocking socket cannot complete immediately"
                    //10036 --> "Operation now in progress"
                    //10037 --> "Operation already in progress "
                    // for non-blocking sockets a 10035, 10036 or 10037 exception can be ignored and means that the connection is still ongoing        
                    if (ex.ErrorCode == 10035 || ex.ErrorCode == 10036 || ex.ErrorCode == 10037)
                    {
                        m_state = SOCKET_STATE.WAITING;
                        SendState(CONNECT_TYPE.ING, CONNECT_STATE.CON_SUCC);
                        return true;
                    }

                    m_state = SOCKET_STATE.CLOSED;
                    m_errmsg = ex.Message;
                    SendState(CONNECT_TYPE.ING, CONNECT_STATE.CON_FAIL);
                    return false;
                }
            }
            else if (Application.isEditor || Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.LinuxPlayer || Application.platform == RuntimePlatform.Android)
            {
                // The same steps as the iPhone branch, here for the editor and the desktop and
                // Android players.
                Blocking = false;
                try
                {
                    Connect(strIP, nPort);
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    Debug.Log("CSocket SocketException ErrorCode : " + ex.ErrorCode);
                    //non-blocking sockets:
                    //10035 --> "Operation on non-blocking socket cannot complete immediately"
                    //10036 --> "Operation now in progress"
                    //10037 --> "Operation already in progress "
                    // for non-blocking sockets a 10035, 10036 or 10037 exception can be ignored and means that the connection is still ongoing
                    if (ex.ErrorCode == 10035 || ex.ErrorCode == 10036 || ex.ErrorCode == 10037)
                    {
                        m_state = SOCKET_STATE.WAITING;
                        SendState(CONNECT_TYPE.ING, CONNECT_STATE.CON_SUCC);
                        return true;
                    }

                    m_state = SOCKET_STATE.CLOSED;
                    m_errmsg = ex.Message;
                    SendState(CONNECT_TYPE.ING, CONNECT_STATE.CON_FAIL);
                    return false;
                }
            }

            // Reached when Connect returned without throwing, so the socket counts as open
            // straight away.
            m_state = SOCKET_STATE.OPENED;

			SendState(CONNECT_TYPE.ING, CONNECT_STATE.CON_SUCC);
			return true;
		}

		public void CloseAll(bool pSendLost = true)
		{
			try
			{
				// Shutdown or Disconnect can throw on a socket that never connected. Close still
				// runs in the catch, so the handle is released either way.
				Shutdown(SocketShutdown.Both);
				Disconnect(true);
				Close();
			}
			catch (System.Exception ex1)
			{
				Debug.Log("CSocket CloseAll catch1 : " + ex1.Message);
				Close();
            }         
            try
			{
                // m_recvMsgs is the monitor's shared queue, so this drains the pending messages of
                // every socket. The LOSE notice below is enqueued after the drain and so survives
                // it.
                ClearSendBuffer();
                ClearRecvMessage();
			}
			catch (System.Exception ex2)
			{
				Debug.Log("CSocket CloseAll catch2 : " + ex2.Message);
            }
            
			// With pSendLost false, as when called from CloseSocketByAddr, the state and message
			// stay as they were and no LOSE notice is queued.
			if (pSendLost)
			{
				m_state = SOCKET_STATE.CLOSED;
				m_errmsg = "Connection Closed";
				SendState(CONNECT_TYPE.LOSE, CONNECT_STATE.LOSE_DIS,address,port);
			}
		}

		/// <summary>
		/// 读取Socket字节长度
		/// </summary>
		private long RemainingBytesSize
		{
			get
			{
				return m_readMS.Length - m_readMS.Position;
			}
		}

		/// <summary>
		/// 通知Monitor连接状态
		/// </summary>
		public void SendState(int nType, ushort nState, string strIp = null, int nPort = 0)
		{
			// Records the latest type and state for contype and constate. It then queues a package
			// holding the ushort state, followed by the IP string and port when strIp is given, as
			// CloseAll does.
			m_contype = nType;
			m_constate = nState;
			CDataPackage cdp = CByteBufferPool.getInstance().popDp();
			cdp.WriteUShort(nState);
			if (strIp != null)
			{
				cdp.WriteString(strIp);
				cdp.WriteInt(nPort);
			}
			AddRecvMessage(nType, cdp);
		}

		/// <summary>
		/// 添加网络消息
		/// </summary>
		private void AddRecvMessage(int nType, CDataPackage cdp)
		{
			// Locks the queue object itself, because the monitor locks the same object in onUpdate
			// when it moves messages out.
			lock (m_recvMsgs)
			{
				m_recvMsgs.Enqueue(new SocketMsg(nType, cdp));
			}
		}

		/// <summary>
		/// 清空队列消息
		/// </summary>
		private void ClearRecvMessage()
		{
			lock (m_recvMsgs)
			{
                while (m_recvMsgs.Count > 0)
				{
                    CDataPackage data = m_recvMsgs.Dequeue().msgData;
                    CByteBufferPool.getInstance().pushDp(data);
                }
			}
		}

		private const int PACKET_HEADER_SIZE = 12;
		private const int RECV_BUFF_SIZE = 1024 * 1024 * 10;//网络缓存 10M

		private MemoryStream m_readMS;
		private BinaryReader m_binReader;

		private long m_connectTimeout;
		private long m_lastExecTime;

		private long m_recvBuffOffset;		// 接收缓冲区偏移量
		private byte[] m_recvBuffer;		// 当前帧收取缓存区

		/// <summary>
		/// Set through recvmsgs to the monitor's m_recvMsgsCache, so every socket of one monitor
		/// shares it.
		/// </summary>
		private Queue<SocketMsg> m_recvMsgs;

		private Queue<byte[]> m_writeBuffers;      // Socket写入消息队列 等待发包

		private int m_state;				// socket状态
		private string m_errmsg;
		private int m_contype;
		private ushort m_constate;

		/// <summary>
		/// address keeps the host as given to AddSocketConnect, and addressConnect keeps the IP
		/// actually dialled. GetSocketByAddr matches either one.
		/// </summary>
		public string address;
		public string addressConnect;
		public int port;	
		public Queue<SocketMsg> recvmsgs
		{
			set { m_recvMsgs = value; }
		}

		public Queue<byte[]> writebuffers
		{
			get { return m_writeBuffers; }
		}

		public int state
		{
			get { return m_state; }
			set { m_state = value; }
		}

		public string errmsg
		{
			get { return m_errmsg; }
		}

		public int contype
		{
			get { return m_contype; }
		}

		public ushort constate
		{
			get { return m_constate; }
		}

		private int recvlen;
		/// <summary>
		/// Bytes received but not yet parsed into whole packets; null when nothing is pending.
		/// </summary>
		private byte[] cacheBuf;
    }

    /// <summary>
    /// 网络模块
    /// </summary>
    public class CNetMonitor : MonoBehaviour
	{
		/// <summary>
		/// 心跳包时间 ms
		/// </summary>
		public const int HEART_INTERVAL = 10000;

		private ArrayList m_lstSockets;					// Socket池 ArrayList内部有锁

		/// <summary>
		/// m_recvMsgsCache is filled by the socket thread under its own lock. m_recvMsgs is touched
		/// only by onUpdate, so handlers run without holding that lock.
		/// </summary>
		private Queue<SocketMsg> m_recvMsgsCache = new Queue<SocketMsg>();                  //消息缓存队列
		private Queue<SocketMsg> m_recvMsgs = new Queue<SocketMsg>();                      //消息队列

		private string m_strIp = string.Empty;
		private int m_nPort = 0;

		private System.Timers.Timer m_timerHeart;
		private Thread m_thread;
		private bool m_bRunFlag;

        private CByteBuffer m_byteBufferHeart = new CByteBuffer();
        private SocketMsg m_data;

		public Action<int, CDataPackage> onReceivePack;	// 服务器回包，便于接入其他第三方CSharp协议解析库

        //seq 4＋ server ID 4＋ buffer length 4＋ buffer，序列号用于从业务层增加逻辑
        private uint m_pac_idx = 0;
		private uint m_heart_idx = 0;

		public void onInit()
		{
            //网络初始化
            
			m_thread = null;
			m_bRunFlag = false;

			onStart();
        }

		private void onStart()
		{
            m_lstSockets = new ArrayList();
			// The thread runs until Release clears m_bRunFlag.
			m_thread = new Thread(ReceiveData);
			m_bRunFlag = true;
			m_thread.Start();
        }

		/// <summary>
		/// 收发数据线程
		/// 遍历所有socket收包压入队列
		/// </summary>
		private void ReceiveData()
		{
			CSocket socket = null;

			ArrayList closeArray = new ArrayList();
			object[] sockets = new object[0];

            bool ret = false;

			while (m_bRunFlag)
			{
				Thread.Sleep(25);

				try
				{
					closeArray.Clear();
					lock (m_lstSockets)
					{
						// Working from a snapshot lets CloseSocket and the other threads change
						// the list without holding its lock for the whole pass.
						sockets = m_lstSockets.ToArray();
					}
					for (int i = 0; i < sockets.Length; i++)
					{
						socket = (CSocket)sockets[i];
						if (socket.state == SOCKET_STATE.OPENED)
						{
							// Socket.Connected reflects only the last operation, so the zero-byte
							// send probe decides before a socket is dropped.
							if (!socket.Connected && !IsSocketConnected(socket))
							{
                                Debug.LogError("CNetMonitor not connected to the remote server");
                                closeArray.Add(socket);
								continue;
							}
							else
							{
								if (socket.Poll(1, SelectMode.SelectRead))
								{
									int size = socket.BeginReceiveBuffer();
									// -1 means a partial packet is buffered. The socket is skipped
									// for the rest of this pass, including its send step.
									if (size == -1)
									{
										continue;
									}
									// 0 from a readable socket normally means the peer closed, and
									// the probe confirms this before closing. An oversize packet
									// also returns 0 after setting CLOSED, which the next pass
									// catches.
									if (size <= 0 && !IsSocketConnected(socket))
									{
                                        Debug.LogError("CNetMonitor close connection, can not recv tsize:" + size);
										closeArray.Add(socket);
										continue;
									}
								}

								// Sends only when the socket is writable and something is queued.
								// lock(socket) matches the lock SendMessage holds while queuing.
								if (socket.Poll(1, SelectMode.SelectWrite) && socket.writebuffers.Count > 0)
								{
									lock (socket)
									{
										ret = socket.BeginSendData();
									}
									if (!ret)
									{
                                        Debug.LogError("CNetMonitor close connection, can not send");
										closeArray.Add(socket);
                                    }
                                }
                            }
                        }
						else
						if (socket.state == SOCKET_STATE.WAITING)
						{
							// A connecting socket is dropped when its timeout passes or
							// IsConnected does not report OPENED, but only if the zero-byte probe
							// also fails. A socket that reaches OPENED is handled by the first
							// branch on the next pass.
							if (socket.IsTimeOut() && !IsSocketConnected(socket))
							{
                                Debug.LogError("CNetMonitor IsTimeOut del " + socket.addressConnect + " " + socket.port);
                                closeArray.Add(socket);
                            }
							else
							if (socket.IsConnected() != SOCKET_STATE.OPENED && !IsSocketConnected(socket))
							{
                                Debug.LogError("CNetworkMonitor isConnected != OPENED");
                                closeArray.Add(socket);
                            }
                        }
						else
						if (socket.state == SOCKET_STATE.CLOSED)
						{
                            // CLOSED sockets, set by IsTimeOut, by BeginReceiveBuffer or through
                            // the state setter, are removed here and closed with a LOSE notice.
                            closeArray.Add(socket);
                        }
                    }

                    // Closing waits until every socket in the snapshot has been visited.
                    for (int i = 0; i < closeArray.Count; i++)
					{
						CloseSocket((CSocket)closeArray[i]);
					}
                }
                catch (SocketException se)
				{
                    Debug.LogError("CNetMonitor 异常 errcode: " + se.SocketErrorCode + " : " + se.Message);
                    // Any SocketException closes every socket in this pass's snapshot, not just
                    // the one that threw.
                    foreach (CSocket s in sockets)
					{
						CloseSocket(s);
					}
                }
                catch (Exception e)
				{
                    Debug.LogError(e.Message);
                    Debug.LogError(e.StackTrace);
                }
			}
		}

		/// <summary>
		/// 分发网络消息 每帧默认50次
		/// </summary>
		public void onUpdate()
		{
			// With no reachability at all, every socket is closed, which queues a LOSE notice for
			// each one before the queues are read below.
			if (Application.internetReachability == NetworkReachability.NotReachable)
			{
				ClearSocketConnect();
			}

			lock (m_recvMsgsCache)
			{
				// Moves at most 50 messages per call and holds the lock only for the move. With
				// 120 cached, 50 are handled now and 70 wait for later calls.
				while (m_recvMsgsCache.Count > 0)
				{
					m_recvMsgs.Enqueue(m_recvMsgsCache.Dequeue());
					if (m_recvMsgs.Count >= 50) break;
				}
			}

            while (m_recvMsgs.Count > 0)
			{
                m_data = m_recvMsgs.Dequeue();
				if (m_data.msgData == null)
				{
                    Debug.LogError("CNetMonitor 异常 网络包对象为空: " + m_data.msgType + " 时间：" + System.DateTime.Now);
                }
				else
				{
                    // Reset runs on each package before the handler sees it, since the receive
                    // code wrote into it.
                    m_data.msgData.Reset();
					onReceivePack?.Invoke(m_data.msgType,m_data.msgData);
                }
			}
		}
        
		/// <summary>
		/// 客户端发包
		/// 根据服务器模型 提供IP Port 服务器才能收到包头
		/// </summary>
		public void SendMessage(int pServerName, CByteBuffer pBuffer, string strIp = "", int nPort = 0)
		{
			CSocket socket = null;
            // An empty IP or a zero port falls back to the last address given to AddSocketConnect.
            // GetSocketByAddr accepts either the host or the IP it resolved to.
            if (strIp == "" || nPort == 0)
            {
                socket = GetSocketByAddr(m_strIp, m_nPort);
            }
			else
			{
                socket = GetSocketByAddr(strIp, nPort);
            }

			if (socket == null)
			{
				// With no matching socket, the message is dropped silently.
				return;
			}

			if (pBuffer != null)
			{
				// The lock keeps this enqueue from overlapping BeginSendData on the polling
				// thread. SendHeartBeats also calls in here from the timer thread.
				lock (socket)
				{
					byte[] byteData = pBuffer.ToBytes();

					CDataPackage cdp = CByteBufferPool.getInstance().popDp();
					cdp.Clear();
					// Builds the same 12-byte header that CSocket parses: a running serial shared
					// by all sockets, the servant id and the body length. For example, a 5-byte
					// body gives a 17-byte frame.
					cdp.WriteUInt(m_pac_idx++);
					cdp.WriteUInt((uint)pServerName);
					cdp.WriteUInt((uint)byteData.Length);
					cdp.WriteBytes(byteData);

					socket.SaveSendBuffer(cdp.ToBytes());

					// cdp is handed back through pushDp once its bytes are queued.
					CByteBufferPool.getInstance().pushDp(cdp);
				}
			}
		}

		/// <summary>
		/// 替换DNS
		/// </summary>
		public static string CheckNetWorkVersion(string nHostString)
		{
			// Returns "address&&family". The first IPv4 entry wins at once; an IPv6 entry is used
			// only when there is no IPv4 entry; a failed lookup or an empty list returns the host
			// itself tagged ipv4. For example, a host with only ::1 gives "::1&&ipv6".
			string ipAddr = nHostString + "&&ipv4";
			string ipv6Addr = "";
			try
			{
				IPAddress[] addresses = Dns.GetHostEntry(nHostString).AddressList;

				foreach (var item in addresses)
				{
					if (item.AddressFamily == AddressFamily.InterNetwork)
					{
						ipAddr = item.ToString() + "&&ipv4";
						UnityEngine.Debug.Log("[ CheckNetWorkVersion found v4 and use ipv4] --- ip addr --- v4 = " + ipAddr);
						return ipAddr;
					}
					else
					if (item.AddressFamily == AddressFamily.InterNetworkV6 && ipv6Addr.Length == 0)
					{
						ipv6Addr = item.ToString() + "&&ipv6";
						UnityEngine.Debug.Log("[ CheckNetWorkVersion found v6] --- ip addr --- v6 = " + ipv6Addr);
					}
				}
			}
			catch (Exception e)
			{
				UnityEngine.Debug.LogErrorFormat("[ socket network ] error , GetIPAddress error: {0}", e.Message);
			}

			UnityEngine.Debug.Log("[ CheckNetWorkVersion result ] --- ip addr --- v4 = " + ipAddr + " v6 = " + ipv6Addr);

			if (ipv6Addr.Length > 0)
			{
				UnityEngine.Debug.Log("[ CheckNetWorkVersion result ] use ipv6 = " + ipv6Addr);
				return ipv6Addr;
			}

			UnityEngine.Debug.Log("[ CheckNetWorkVersion result ] use ipv4 = " + ipAddr);
			return ipAddr;
		}

		public static string GetIPv6(string mHost, string mPort)
		{
            return mHost + "&&ipv4";
		}

		private void getIPType(string serverIp, string serverPorts, out string newServerIp, out AddressFamily mIPType)
		{
			// The defaults keep the given IP and IPv4. Only a second part equal to "ipv6" after
			// splitting on "&&" switches to the first part and InterNetworkV6, so "::1&&ipv6"
			// yields ::1 with IPv6. Errors are logged and leave the defaults in place.
			newServerIp = serverIp;
			mIPType = AddressFamily.InterNetwork;

			try
			{
				string strIPInfo = GetIPv6(serverIp, serverPorts);
				if (!string.IsNullOrEmpty(strIPInfo))
				{
					string[] addressIPs = System.Text.RegularExpressions.Regex.Split(strIPInfo, "&&");
					if (addressIPs != null && addressIPs.Length >= 2)
					{
						if (addressIPs[1] == "ipv6")
						{
							newServerIp = addressIPs[0];
							
							mIPType = AddressFamily.InterNetworkV6;
						}
					}
				}
			}
			catch (System.Exception e)
			{
				UnityEngine.Debug.LogError("GetIPv6 error:" + e);
			}

			Debug.Log("[ socket network ] --- getIPType --- " + mIPType.ToString() + " ip = " + newServerIp);
		}

		//-----------------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// 1.增加网络Socket
		/// </summary>
		public bool AddSocketConnect(string strIP, int nPort)
		{
			// Rejects an empty IP, or an address and port already in the list.
			if (strIP == null || strIP == "" || GetSocketByAddr(strIP, nPort) != null)
			{
				return false;
			}

			// These become the default target for SendMessage; m_strIp is then replaced by the
			// resolved IP.
			m_strIp = strIP;
			m_nPort = nPort;

			CSocket socket = null;

			if (Application.platform == RuntimePlatform.IPhonePlayer && !Application.isEditor)
			{
				string serverPorts = nPort.ToString();
				string newServerIp = "";
				AddressFamily mIPType = AddressFamily.InterNetwork;

				// getIPType may swap in a different IP and the IPv6 family. The original host
				// stays in socket.address, so lookups by either one still match.
				getIPType(m_strIp, serverPorts, out newServerIp, out mIPType);

				if (!string.IsNullOrEmpty(newServerIp))
				{
					m_strIp = newServerIp;
				}
				// Created with the family getIPType reported, then given the shared queue, host,
				// dialled IP and port before connecting.
				socket = new CSocket(mIPType, SocketType.Stream, ProtocolType.Tcp);

				// 增加消息缓存队列
				socket.recvmsgs = m_recvMsgsCache;
				// 传入域名
				socket.address = strIP;
				// 传入实际上连接的 IP
				socket.addressConnect = m_strIp;
				socket.port = nPort;

				// A failed connect closes the socket without adding it. A connect still in
				// progress counts as success, and the polling thread finishes it.
				if (!socket.ConnectSocket(m_strIp, nPort))
				{
                    Debug.LogError("CNetMonitor ConnectSocket error : " + m_strIp + " " + nPort);
					socket.Close();
					return false;
                }
            }
            else if (Application.isEditor || Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.LinuxPlayer || Application.platform == RuntimePlatform.Android)
            {
                string serverPorts = nPort.ToString();
                string newServerIp = "";
                AddressFamily mIPType = AddressFamily.InterNetwork;     // ipv4 = AddressFamily.InterNetwork     ipv6 = AddressFamily.InterNetworkV6

                getIPType(m_strIp, serverPorts, out newServerIp, out mIPType);

                if (!string.IsNullOrEmpty(newServerIp))
                {
                    m_strIp = newServerIp;
                }

                socket = new CSocket(mIPType, SocketType.Stream, ProtocolType.Tcp);

				socket.recvmsgs = m_recvMsgsCache;
				socket.address = strIP;
				socket.addressConnect = m_strIp;
				socket.port = nPort;

				if (!socket.ConnectSocket(m_strIp, nPort))
				{
                    Debug.LogError("CNetMonitor ConnectSocket error : " + m_strIp + " " + nPort);
					socket.Close();
					return false;
                }
            }

			// Only sockets whose connect started or finished reach the list the polling thread
			// walks.
			lock (m_lstSockets)
			{
				m_lstSockets.Add(socket);
			}

			return true;
		}

		/// <summary>
		/// 2.查询Socket
		/// </summary>
		public CSocket GetSocketByAddr(string strIp, int nPort)
		{
			lock (m_lstSockets)
			{
				IEnumerator iter = m_lstSockets.GetEnumerator();
				while (iter.MoveNext())
				{
					CSocket socket = (CSocket)iter.Current;
					// The port must match, and then either the host name given or the IP actually
					// dialled. The first match is returned.
					if (socket.port == nPort)
					{
						if (socket.address == strIp || socket.addressConnect == strIp)
						{
							return socket;
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// 3.关闭Socket
		/// </summary>
		public bool CloseSocketByAddr(string strIp, int nPort = 0)
		{
			// A zero port is rejected, so calling with the default port closes nothing.
			if (strIp == null || nPort == 0)
			{
				return false;
			}

			CSocket socket = GetSocketByAddr(strIp, nPort);
			if (socket == null)
			{
				return false;
			}

			// Closed with pSendLost false, so no LOSE notice is queued and the state is not set to
			// CLOSED.
			CloseSocket(socket, false);
			return true;
		}

		/// <summary>
		/// 关闭和Monitor连接socket连接
		/// </summary>
		private void CloseSocket(CSocket pSocket, bool pSendLost = true)
		{
			lock (m_lstSockets)
			{
				// Removal and CloseAll happen only if the socket is still listed, so closing the
				// same socket a second time does nothing.
				for (int i = 0; i < m_lstSockets.Count; i++)
				{
					CSocket tmp = (CSocket)m_lstSockets[i];
					if (pSocket == tmp)
					{
						m_lstSockets.RemoveAt(i);
						tmp.CloseAll(pSendLost);
						break;
					}
                }               
            }
		}

		/// <summary>
		/// 清空Monitor所有socket连接
		/// </summary>
		public void ClearSocketConnect()
		{
			// The count check runs outside the lock, and the loop inside recounts under the lock.
			// Each socket is closed with a LOSE notice.
			if (m_lstSockets != null && m_lstSockets.Count > 0)
			{
				Debug.LogError("ClearSocketConnect");
				lock (m_lstSockets)
				{
					while (m_lstSockets.Count > 0)
					{
						CSocket s = (CSocket)m_lstSockets[0];
						m_lstSockets.RemoveAt(0);
						s.CloseAll();
					}
				}
			}
		}

		public void Release()
		{
			if (m_thread != null && m_thread.ThreadState == ThreadState.Suspended)
			{
				m_thread.Abort();
            }

			// Stops the heartbeat before closing the sockets. Clearing m_bRunFlag lets the polling
			// thread leave its loop after its current pass.
			EnableHeartBeatsTimer(false);
			ClearSocketConnect();
			m_bRunFlag = false;           
        }

		/// <summary>
		/// 判断Socket是否关闭或异常
		/// </summary>
		private bool IsSocketConnected(CSocket socket)
		{
			// Sends zero bytes in non-blocking mode. Success or error 10035 (would block) means
			// connected, and any other socket error means not connected. The caller's blocking
			// mode is restored in finally.
			bool result = true;
			bool blockingState = socket.Blocking;
			try
			{
				byte[] tmp = new byte[1];
				socket.Blocking = false;
				socket.Send(tmp, 0, 0);
				result = true;
			}
			catch (SocketException e)
			{
				if (e.NativeErrorCode.Equals(10035))
				{
					result = true;
				}
				else
				{
					result = false;
				}
			}
			finally
			{
				socket.Blocking = blockingState;
			}

			return result;
		}

		/// <summary>
		/// 客户端和服务器断线重连机制 开启客户端发包计时
		/// </summary>
		public void EnableHeartBeatsTimer(bool enable)
		{
			// Enabling replaces any running timer, so only one fires. Its Elapsed handler runs on
			// a thread-pool thread every HEART_INTERVAL ms.
			if (enable)
			{
				//启动定时发包
				if (m_timerHeart != null)
					m_timerHeart.Close();

				m_timerHeart = new System.Timers.Timer();
				m_timerHeart.Elapsed += SendHeartBeats;
				m_timerHeart.Interval = HEART_INTERVAL;    // 毫秒
				m_timerHeart.Enabled = true;
			}
			else
			{
				if (m_timerHeart != null)
					m_timerHeart.Close();

				m_timerHeart = null;
			}
		}

		/// <summary>
		/// 定时发送心跳包
		/// </summary>
		private void SendHeartBeats(object source, ElapsedEventArgs e)
		{
			// Sends the same m_byteBufferHeart with servant id 10099 to the default address on
			// each tick. If no such socket is listed, SendMessage drops it.
			m_heart_idx++;
            SendMessage(10099, m_byteBufferHeart);
		}
    }
}
