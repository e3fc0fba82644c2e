#!/usr/bin/env python3
# Stand-in for the macOS helper daemon, for tests and tries; it is not the maker's daemon.
#
# The program's FileFormats.DaemonClient is the authority for the protocol, which this follows:
# frames of a u32 little-endian length and a payload; integers little-endian; strings a u16 byte
# count and UTF-8. Byte 0 of a request is its operation; each reply begins with an i32 status
# (0 OK, >0 an errno).
#   2 list   []                              -> i32 count, per disk: u64 size, u32 sector size,
#                                               u8 removable, str path, str description, str serial
#   3 open   [str path]                      -> u32 handle, u64 size, u32 sector size, u8 removable,
#                                               str description, str serial
#   4 read   [u32 handle][i64 offset][u32 n] -> u32 count, bytes (short at the end; 0 = end)
#   5 close  [u32 handle]                    -> nothing more
# It serves only the image files or devices named on its command line, read-only, each
# connection in its own thread with its own handles.
#
# Usage: helper_daemon.py SOCKET_PATH IMAGE [IMAGE ...]
# Prints "ready" on stdout once it listens; stops on SIGTERM or Ctrl-C.

import os
import signal
import socketserver
import struct
import sys

ENOENT, EIO, EBADF, EINVAL = 2, 5, 9, 22
MAX_READ = 1 << 20  # longer reads are answered short; the client asks again for the rest


def sector_size(fd):
    try:
        import fcntl
        return struct.unpack('<i', fcntl.ioctl(fd, 0x1268, b'\0' * 4))[0]  # BLKSSZGET (Linux)
    except (ImportError, OSError):
        return 512


def describe(path):
    fd = os.open(path, os.O_RDONLY)
    try:
        return os.lseek(fd, 0, os.SEEK_END), sector_size(fd)
    finally:
        os.close(fd)


def text(value):
    data = value.encode('utf-8')
    return struct.pack('<H', len(data)) + data


class Request:
    def __init__(self, payload):
        self.data, self.pos = payload, 0

    def take(self, fmt):
        values = struct.unpack_from(fmt, self.data, self.pos)
        self.pos += struct.calcsize(fmt)
        return values[0]

    def text(self):
        n = self.take('<H')
        if self.pos + n > len(self.data):
            raise struct.error('string past the end')
        self.pos += n
        return self.data[self.pos - n:self.pos].decode('utf-8')


class Connection(socketserver.BaseRequestHandler):
    def receive(self, count):
        data = b''
        while len(data) < count:
            chunk = self.request.recv(count - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, status, body=b''):
        payload = struct.pack('<i', status) + body
        self.request.sendall(struct.pack('<I', len(payload)) + payload)

    def handle(self):
        handles, next_handle = {}, 1
        try:
            while True:
                header = self.receive(4)
                if header is None:
                    return
                payload = self.receive(struct.unpack('<I', header)[0])
                if payload is None or not payload:
                    return
                req = Request(payload)
                op = req.take('<B')
                try:
                    if op == 2:
                        body = struct.pack('<i', len(self.server.images))
                        for path in self.server.images:
                            size, block = describe(path)
                            body += struct.pack('<QIB', size, block, 0) + text(path) + text(os.path.basename(path)) + text('')
                        self.send(0, body)
                    elif op == 3:
                        path = req.text()
                        if path not in self.server.images:
                            self.send(ENOENT)
                            continue
                        fd = os.open(path, os.O_RDONLY)
                        size, block = os.lseek(fd, 0, os.SEEK_END), sector_size(fd)
                        handles[next_handle] = fd
                        self.send(0, struct.pack('<IQIB', next_handle, size, block, 0) + text(os.path.basename(path)) + text(''))
                        next_handle += 1
                    elif op == 4:
                        handle, offset, count = req.take('<I'), req.take('<q'), req.take('<I')
                        if handle not in handles:
                            self.send(EBADF)
                        elif offset < 0:
                            self.send(EINVAL)
                        else:
                            data = os.pread(handles[handle], min(count, MAX_READ), offset)
                            self.send(0, struct.pack('<I', len(data)) + data)
                    elif op == 5:
                        fd = handles.pop(req.take('<I'), None)
                        if fd is not None:
                            os.close(fd)
                        self.send(0)
                    else:
                        self.send(EINVAL)
                except struct.error:
                    self.send(EINVAL)
                except OSError as e:
                    self.send(e.errno or EIO)
        except OSError:
            return
        finally:
            for fd in handles.values():
                os.close(fd)


class Server(socketserver.ThreadingMixIn, socketserver.UnixStreamServer):
    daemon_threads = True


def main():
    if len(sys.argv) < 3:
        sys.exit('usage: helper_daemon.py SOCKET_PATH IMAGE [IMAGE ...]')
    socket_path = sys.argv[1]
    if os.path.exists(socket_path):
        os.unlink(socket_path)
    server = Server(socket_path, Connection)
    server.images = [os.path.abspath(p) for p in sys.argv[2:]]
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print('ready', flush=True)
    try:
        server.serve_forever()
    except (KeyboardInterrupt, SystemExit):
        pass
    finally:
        server.server_close()
        os.unlink(socket_path)


if __name__ == '__main__':
    main()
