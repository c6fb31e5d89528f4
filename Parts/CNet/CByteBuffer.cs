/*
 * Builds outgoing network packets in memory and recycles packet objects between threads.
 * CByteBuffer appends values little-endian through one BinaryWriter over one MemoryStream.
 * CDataPackage adds three header fields to that buffer. CByteBufferPool hands out and takes back
 * CDataPackage instances under a lock on its stack.
 */
using System.Collections.Generic;
using System.IO;

namespace CNet
{
	/// <summary>
	/// 网络字节缓存 小端写入，与CSocket的BinaryReader读法一致
	/// </summary>
	public class CByteBuffer
	{
		private MemoryStream m_stream = new MemoryStream();
		private BinaryWriter m_writer;

		public CByteBuffer()
		{
			m_writer = new BinaryWriter(m_stream);
		}

		public void WriteShort(short value)
		{
			m_writer.Write(value);
		}

		public void WriteUShort(ushort value)
		{
			m_writer.Write(value);
		}

		public void WriteInt(int value)
		{
			m_writer.Write(value);
		}

		public void WriteUInt(uint value)
		{
			m_writer.Write(value);
		}

		/// <summary>
		/// 长度前缀 + UTF-8，与BinaryWriter写法一致
		/// </summary>
		public void WriteString(string value)
		{
			// The byte count goes first in 7-bit encoded form, so "hi" becomes 3 bytes: 0x02, then
			// 'h' and 'i'.
			m_writer.Write(value);
		}

		public void WriteBytes(byte[] value)
		{
			m_writer.Write(value);
		}

		/// <summary>
		/// 已写入内容的副本
		/// </summary>
		public byte[] ToBytes()
		{
			// Flush comes before ToArray. ToArray returns the whole stream from offset 0 to its
			// length, whatever Position is, so after Reset and shorter writes the old tail is
			// still returned.
			m_writer.Flush();
			return m_stream.ToArray();
		}

		public void Clear()
		{
			m_stream.SetLength(0);
		}

		/// <summary>
		/// 回到起始位置，保留已写入内容
		/// </summary>
		public void Reset()
		{
			m_stream.Position = 0;
		}
	}

	/// <summary>
	/// 网络数据包 包头：序列号 服务器ID 包体长度
	/// </summary>
	public class CDataPackage : CByteBuffer
	{
		public uint serialno;
		public uint servantname;
		public uint size;
	}

	/// <summary>
	/// 数据包对象池 网络线程与主线程共用
	/// </summary>
	public class CByteBufferPool
	{
		private static CByteBufferPool m_instance = new CByteBufferPool();

		private Stack<CDataPackage> m_pool = new Stack<CDataPackage>();

		public static CByteBufferPool getInstance()
		{
			return m_instance;
		}

		public CDataPackage popDp()
		{
			lock (m_pool)
			{
				return m_pool.Count > 0 ? m_pool.Pop() : new CDataPackage();
			}
		}

		public void pushDp(CDataPackage dp)
		{
			// The packet is cleared and its header zeroed before the lock is taken, so the caller
			// must stop using dp before pushing it.
			dp.Clear();
			dp.serialno = 0;
			dp.servantname = 0;
			dp.size = 0;
			lock (m_pool)
			{
				m_pool.Push(dp);
			}
		}
	}
}
