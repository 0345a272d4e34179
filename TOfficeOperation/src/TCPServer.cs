/*
 * Accepts TCP connections and turns each length-prefixed frame into a task on OOGlobal.Tasks.
 * SendData lets workers write framed replies back on the socket a task came from. Start binds and
 * listens, then a background accept thread gives each new socket its own background read thread.
 * m_clients records the open sockets so Stop can close them. AddIOCPHeader builds a reply frame
 * that carries the request's group id.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TOfficeOperationCore
{
    // Frame, both ways: uint32 LE body length, uint32 LE group id, then the body (task or result XML).
    public class TCPServer
    {
        readonly IPEndPoint m_endPoint;
        readonly int m_backlog;
        /// <summary>
        /// Open client sockets. Every access locks the list itself, because the accept, read and
        /// stop paths run on different threads.
        /// </summary>
        readonly List<Socket> m_clients = new List<Socket>();
        Socket m_listener;
        /// <summary>
        /// Volatile so that the accept thread sees Stop's write without taking a lock.
        /// </summary>
        volatile bool m_bStart;

        public TCPServer(string ip, int port, int backlog)
        {
            m_endPoint = new IPEndPoint(IPAddress.Parse(ip), port);
            m_backlog = backlog;
        }

        public bool Start()
        {
            try
            {
                m_listener = new Socket(m_endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                m_listener.Bind(m_endPoint);
                m_listener.Listen(m_backlog);
            }
            catch (SocketException e)
            {
                Logger.Instance.Error("TCPServer can't listen on {0}: {1}", m_endPoint, e.Message);
                m_listener.Close();
                return false;
            }
            m_bStart = true;
            new Thread(AcceptThread) { IsBackground = true }.Start();
            return true;
        }

        public bool IsStart() { return m_bStart; }

        public void Stop()
        {
            // Cleared before the listener is closed, so the Accept call that then throws ends the
            // loop and is not logged.
            m_bStart = false;
            m_listener.Close();
            lock (m_clients)
            {
                foreach (Socket s in m_clients)
                    s.Close();
                m_clients.Clear();
            }
        }

        void AcceptThread()
        {
            while (m_bStart)
            {
                try
                {
                    Socket s = m_listener.Accept();
                    lock (m_clients)
                        m_clients.Add(s);
                    new Thread(ReadThread) { IsBackground = true }.Start(s);
                }
                catch (Exception e)
                {
                    if (m_bStart)
                        Logger.Instance.Error("TCPServer accept error: {0}", e.Message);
                }
            }
        }

        // One request after another on each connection, each put into OOGlobal.Tasks.
        void ReadThread(object obj)
        {
            Socket s = (Socket)obj;
            try
            {
                // One header buffer is reused for every frame, and each task gets a clone of it.
                // Without the clone, the next frame would overwrite a header that is still queued.
                byte[] header = new byte[8];
                while (Receive(s, header))
                {
                    // The body length is read from bytes 0–3. A length of 0 gives an empty body,
                    // which Receive accepts at once.
                    byte[] body = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header)];
                    if (!Receive(s, body))
                        break;
                    OOGlobal.Tasks.Add(new TaskData { Source = s, SourceType = TaskSourceType.Socket, Header = (byte[])header.Clone(),
                        GroupID = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)), Data = new MemoryStream(body) });
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Info("TCPServer connection closed: {0}", e.Message);
            }
            // Reached when the peer closes, or when reading throws, for example after Stop has
            // closed this socket.
            lock (m_clients)
                m_clients.Remove(s);
            s.Close();
        }

        static bool Receive(Socket s, byte[] buffer)
        {
            // Loops because one Receive may return fewer bytes than asked. A return of 0 means the
            // peer closed early, for example after 3 of the 8 header bytes.
            for (int got = 0, n; got < buffer.Length; got += n)
            {
                if ((n = s.Receive(buffer, got, buffer.Length - got, SocketFlags.None)) == 0)
                    return false;
            }
            return true;
        }

        public static byte[] AddIOCPHeader(byte[] header, ref byte[] body)
        {
            // For a 100-byte body and a request whose bytes 4–7 hold 11, the frame is 108 bytes:
            // length 100, group id 11, then the body.
            byte[] data = new byte[8 + body.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(data, (uint)body.Length);
            Array.Copy(header, 4, data, 4, 4);
            body.CopyTo(data, 8);
            return data;
        }

        // Whole replies, one at a time per socket.
        public static bool SendData(Socket s, byte[] data, int length)
        {
            // Locking the socket keeps the replies of two workers on one connection from
            // interleaving. Send may write only part of the data, so the loop resumes at sent.
            lock (s)
            {
                for (int sent = 0; sent < length; )
                    sent += s.Send(data, sent, length - sent, SocketFlags.None);
            }
            return true;
        }
    }
}
