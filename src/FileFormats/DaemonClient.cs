/*
 * Talks to a helper daemon over a unix-domain stream socket. Each request is a one-byte command
 * plus fields built by WireWriter, and each reply is parsed with WireReader. The commands are 2
 * for the item list, 3 to open, 4 to read and 5 to close. FetchItems and GetDiskInfo are one-shot
 * calls. Open, Read and Close manage a single long-lived handle per client. The socket, handle and
 * openPath are shared between these calls. Read uses openPath to reopen after a dropped
 * connection, and a transport failure in Transact or Read calls Disconnect so the next call
 * reconnects from scratch.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using App.Errors;

namespace FileFormats
{
    // Client side of the helper daemon's unix-domain socket. Connects lazily and
    // keeps one connection. Every message is framed with a four byte
    // little-endian length.
    public sealed class DaemonClient : ClientBase, IDisposable
    {
        public static string SocketName = Framework.Messages.ae();
        public static string PrimarySocketPath = Framework.Messages.aF(), FallbackSocketPath = Framework.Messages.af();

        private Socket socket;
        private uint handle;      // handle returned by the daemon, 0 when none
        private string openPath;  // path the open handle refers to
        /// <summary>
        /// Static and shared by all instances, so an unreachable daemon is logged once until some
        /// client connects successfully again.
        /// </summary>
        private static bool connectFailureLogged;

        private readonly string socketPath; // socket path to connect to
        private int lastStatus;             // status of the last request

        // Uses the primary socket when it exists, the fallback one otherwise.
        public DaemonClient() : this(null)
        {
        }

        public DaemonClient(string socketPath)
        {
            // Resolved once here, so a primary socket that appears later is not picked up by an
            // existing client.
            this.socketPath = socketPath ?? ResolveSocketPath();
        }

        private static string ResolveSocketPath()
        {
            // Only the primary path is checked for existence; the fallback is returned without any
            // check.
            if (!System.IO.File.Exists(PrimarySocketPath))
            {
                return FallbackSocketPath;
            }

            return PrimarySocketPath;
        }

        /// <summary>
        /// A failed connect, a non-zero daemon status or any exception during the request each
        /// yield an empty list, and the client is disposed in every case.
        /// </summary>
        public static List<ItemInfo> FetchItems(string socketPath = null)
        {
            DaemonClient client = new DaemonClient(socketPath);
            try
            {
                if (!client.Connect())
                {
                    return new List<ItemInfo>();
                }

                return client.RequestItems();
            }
            catch (System.Exception e)
            {
                global::Imaging.EndianConverter.Log(Framework.Messages.nN() + e.Message);
                return new List<ItemInfo>();
            }
            finally
            {
                client.Dispose();
            }
        }

        private List<ItemInfo> RequestItems()
        {
            WireWriter writer = new WireWriter();
            // The item-list request carries only the command byte.
            writer.Write8((byte)2);

            byte[] response = this.Transact(writer.ToBytes());
            WireReader reader = new WireReader(response);
            int status = reader.ReadStatus();
            if (status != 0)
            {
                global::Imaging.EndianConverter.Log(Framework.Messages.nn() + status.ToString());
                return new List<ItemInfo>();
            }

            // Each entry is read as an 8-byte value, a 4-byte value, a one-byte flag and three
            // strings; this order must match the reply layout exactly.
            int count = reader.ReadCount();
            List<ItemInfo> items = new List<ItemInfo>(count);
            for (int i = 0; i < count; i++)
            {
                ItemInfo item = new ItemInfo();
                item.Cv = (long)reader.ReadUInt64();
                item.CW = (int)reader.ReadUInt32();
                item.Cw = reader.ReadByte() != 0;
                item.CV = reader.ReadString();
                item.CX = reader.ReadString();
                item.Cx = reader.ReadString();
                items.Add(item);
            }
            return items;
        }

        public string SocketPath
        {
            get { return socketPath; }
        }

        public int LastStatus
        {
            get { return lastStatus; }
            private set { lastStatus = value; }
        }

        public bool IsConnected
        {
            // A socket with no open handle does not count, so Read still refuses to read.
            get { return handle != 0 && socket != null; }
        }

        // Connect if not already connected. Returns false when the daemon is not running.
        public bool Connect()
        {
            // Only the socket's presence is checked. A dead connection shows up as an exception on
            // the next send or receive, and Transact or Read then disconnects.
            if (socket != null)
            {
                return true;
            }

            try
            {
                Socket connection = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                // With ten-second timeouts, a stalled daemon makes Send or Receive throw instead
                // of hanging, and that exception leads to a disconnect.
                connection.SendTimeout = 10000;
                connection.ReceiveTimeout = 10000;
                connection.Connect(new UnixDomainSocketEndPoint(this.SocketPath));

                socket = connection;
                // Reset so that the next connect failure is logged again.
                connectFailureLogged = false;
                return true;
            }
            catch (System.Exception e)
            {
                if (!connectFailureLogged)
                {
                    global::Imaging.EndianConverter.Log(Framework.Messages.nO() + this.SocketPath + Framework.Messages.BQ() + e.Message + Framework.Messages.no());
                    connectFailureLogged = true;
                }
                return false;
            }
        }

        // Opens a device to read its description, then closes the handle again.
        // Throws on failure, with the daemon's reason in the message.
        public DiskInfo GetDiskInfo(string path, int defaultBlockSize)
        {
            if (!this.Connect())
            {
                throw new System.ApplicationException(Framework.Messages.nP() + this.SocketPath);
            }

            int status = -1;
            byte[] response = this.RequestOpen(path, ref status);
            if (status != 0)
            {
                throw new ProtocolException(DescribeError(Framework.Messages.np() + path, status), status);
            }

            WireReader reader = new WireReader(response);
            // The open reply holds the handle, the total size, the block size, a flag and two
            // strings, in that order.
            uint openedHandle = reader.ReadUInt32();
            ulong size = reader.ReadUInt64();
            uint blockSize = reader.ReadUInt32();
            byte flag = reader.ReadByte();
            string first = reader.ReadString();
            string second = reader.ReadString();

            // The handle is released at once. SendClose ignores errors, so a failed close does not
            // stop the description from being returned.
            this.SendClose(openedHandle);

            // A block size of 0 falls back to the caller's default. For example, size
            // 1,000,000,000 with default 512 gives SectorSize 512 and SectorCount 1,953,125. A
            // non-positive block gives a count of 0 instead of dividing.
            int block = blockSize == 0 ? defaultBlockSize : (int)blockSize;
            return new DiskInfo
            {
                TotalSize = (long)size,
                SectorSize = block,
                SectorCount = block > 0 ? (long)(size / (ulong)block) : 0,
                MediaType = flag != 0 ? Framework.Messages.Cf() : Framework.Messages.Cg(),
                Description = first,
                SerialNumber = second,
                BusType = Framework.Messages.aC(),
                SeekPenalty = false,
                TrimEnabled = false
            };
        }

        public bool Open(string path)
        {
            // Closing first releases any handle from an earlier path. It also clears openPath, so
            // a failed Open leaves nothing for Read to reopen.
            this.Close(); // close any previous handle

            if (!this.Connect())
            {
                // -1 here means the daemon could not be reached at all.
                this.LastStatus = -1;
                return false;
            }

            int status = -1;
            byte[] response = this.RequestOpen(path, ref status);
            if (status != 0)
            {
                this.LastStatus = status;
                return false;
            }

            WireReader reader = new WireReader(response);
            // The handle is the first field of the open reply; a handle of 0 would leave
            // IsConnected false.
            handle = reader.ReadUInt32();
            openPath = path;
            this.LastStatus = 0;
            return true;
        }

        public void Close()
        {
            // The handle is cleared even when sending the close fails, because a handle is not
            // reused after Close.
            if (handle != 0 && socket != null)
            {
                try
                {
                    this.SendClose(handle);
                }
                catch (System.Exception e)
                {
                    global::Imaging.EndianConverter.Log(Framework.Messages.nQ() + e.Message);
                }
                handle = 0;
            }
            // Always cleared, so Read will not reopen a session that was closed on purpose.
            openPath = null;
        }

        // Read count bytes at offset into buffer, repeating short reads. Returns 0 on
        // success, with anything past the end of the medium filled with zeroes,
        // otherwise the error code.
        public int Read(long offset, byte[] buffer, int count)
        {
            // The reopen is attempted only when the client is not connected but still remembers a
            // path, as after a Disconnect during an earlier read.
            if (!this.IsConnected && openPath != null)
            {
                // connection dropped between reads, try to get it back transparently
                string path = openPath;
                bool reopened = false;
                try { reopened = this.Open(path); }
                catch (System.Exception e)
                {
                    global::Imaging.EndianConverter.Log(Framework.Messages.nq() + path + Framework.Messages.nR() + e.Message);
                }
                // Open cleared openPath through Close, so it must be restored after
                // a failed reopen.
                if (!reopened)
                {
                    // drop the connection now so a later attempt starts clean
                    this.Disconnect();
                    openPath = path; // remember so a later attempt can reopen
                }
            }

            if (!this.IsConnected)
            {
                this.LastStatus = 5; // EIO
                return this.LastStatus;
            }

            int done = 0;
            try
            {
                while (done < count)
                {
                    // Each pass asks for whatever is still missing. For example, with count 4096
                    // and a first reply of 1024 bytes, the next request is for 3072 bytes at
                    // offset + 1024.
                    WireWriter writer = new WireWriter();
                    writer.Write8((byte)4);
                    writer.Write4(handle);
                    writer.Write6(offset + done);
                    writer.Write4((uint)(count - done));

                    this.SendFrame(writer.ToBytes());
                    byte[] response = this.ReceiveFrame();

                    WireReader reader = new WireReader(response);
                    int status = reader.ReadStatus();
                    if (status != 0)
                    {
                        this.LastStatus = status;
                        return status;
                    }

                    // Clamped so that a reply claiming more data than was requested never writes
                    // past count bytes into buffer.
                    int received = (int)System.Math.Min(reader.ReadUInt32(), (uint)(count - done));
                    reader.Read(buffer, done, received);
                    if (received == 0)
                    {
                        // nothing came back and that was not an error, so treat it
                        // as the medium running out
                        break;
                    }
                    done += received;
                }

                // Clears only the tail left after an early break; when every byte arrived, done
                // equals count and nothing is cleared.
                System.Array.Clear(buffer, done, count - done);
                this.LastStatus = 0;
                return 0;
            }
            catch (System.Exception e)
            {
                global::Imaging.EndianConverter.Log(Framework.Messages.nr() + e.Message + Framework.Messages.nS());
                // openPath survives, so the next Read reopens the session.
                this.Disconnect();
                this.LastStatus = 5; // EIO
                return this.LastStatus;
            }
        }

        private void Disconnect()
        {
            // Each step sits in its own try so a failed shutdown still closes the socket. The
            // handle is reset because it belonged to the dropped connection.
            try { socket?.Shutdown(SocketShutdown.Both); } catch { }
            try { socket?.Close(); } catch { }
            socket = null;
            handle = 0;
        }

        public void Dispose()
        {
            // Close tries to release the daemon handle first, and its errors are ignored so that
            // the socket is always dropped afterwards.
            try { this.Close(); } catch { }
            this.Disconnect();
        }

        /// <summary>
        /// A request frame is always followed by reading exactly one reply frame, so requests and
        /// replies strictly alternate on the socket.
        /// </summary>
        private byte[] Transact(byte[] request)
        {
            try
            {
                this.SendFrame(request);
                return this.ReceiveFrame();
            }
            catch
            {
                // the connection is gone or desynced, drop it so the next call reconnects fresh
                this.Disconnect();
                throw;
            }
        }

        /// <summary>
        /// The status is passed back through the ref parameter, and the rest of the reply is
        /// returned for the caller to parse. Transport exceptions from Transact propagate to the
        /// caller.
        /// </summary>
        private byte[] RequestOpen(string path, ref int status)
        {
            WireWriter writer = new WireWriter();
            writer.Write8((byte)3);
            writer.Write5(path);

            byte[] response = this.Transact(writer.ToBytes());
            WireReader reader = new WireReader(response);
            status = reader.ReadStatus();
            return reader.ReadRest();
        }

        private void SendClose(uint closingHandle)
        {
            WireWriter writer = new WireWriter();
            writer.Write8((byte)5);
            writer.Write4(closingHandle);
            // The close is best-effort; if it fails, Transact has already disconnected, and that
            // also discards the handle on the daemon side.
            try { this.Transact(writer.ToBytes()); } catch { }
        }

        private void SendFrame(byte[] payload)
        {
            if (socket == null)
            {
                throw new System.IO.IOException(Framework.Messages.ns());
            }

            // The length is written low byte first, so a 300-byte payload gets the header 2C 01 00
            // 00.
            byte[] header = new byte[4];
            uint length = (uint)payload.Length;
            header[0] = (byte)(length & 0xFF);
            header[1] = (byte)((length >> 8) & 0xFF);
            header[2] = (byte)((length >> 16) & 0xFF);
            header[3] = (byte)((length >> 24) & 0xFF);
            socket.Send(header);

            if (payload.Length > 0)
            {
                socket.Send(payload);
            }
        }

        private byte[] ReceiveFrame()
        {
            byte[] header = this.ReceiveExact(4);
            // The header bytes are reassembled in the same little-endian order SendFrame writes
            // them, and a zero length returns an empty array without another receive.
            uint length = (uint)header[0] | ((uint)header[1] << 8) | ((uint)header[2] << 16) | ((uint)header[3] << 24);
            if (length == 0)
            {
                return System.Array.Empty<byte>();
            }
            return this.ReceiveExact((int)length);
        }

        private byte[] ReceiveExact(int count)
        {
            byte[] data = new byte[count];
            int total = 0;
            while (total < count)
            {
                int read = socket.Receive(data, total, count - total, SocketFlags.None);
                // A receive of 0 bytes means the peer closed the connection. Throwing here makes
                // Transact or Read disconnect instead of returning a partial frame.
                if (read <= 0)
                {
                    throw new System.IO.IOException(Framework.Messages.nT());
                }
                total += read;
            }
            return data;
        }

        // The daemon reports why it refused as a negative code; turn it into
        // text the person reading the message can act on.
        private static string DescribeError(string context, int code)
        {
            string err;
            switch (code)
            {
                case -1: err = Framework.Messages.nt(); break;
                case -2: err = Framework.Messages.nU(); break;
                case -3: err = Framework.Messages.nu(); break;
                case -4: err = Framework.Messages.nV(); break;
                case -5: err = Framework.Messages.nv(); break;
                case -6: err = Framework.Messages.nW(); break;
                case -7: err = Framework.Messages.nw(); break;
                // Positive codes and unknown negative codes get a generic text with the number
                // appended.
                default: err = code > 0 ? Framework.Messages.nx() + code.ToString() : Framework.Messages.nX() + code.ToString(); break;
            }
            return context + Framework.Messages.nY() + err;
        }
    }
}
