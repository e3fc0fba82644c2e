/*
 * Starts a Python helper daemon that serves a small FAT image over a Unix socket, then drives
 * DaemonClient and a DiskReader built on it. The tests cover listing, raw reads, FAT scanning,
 * reconnecting after the daemon restarts, and the status codes of refused calls. xUnit builds a
 * new instance for each test, so each test gets its own temp folder, socket and image. Dispose
 * kills any daemon still running before it deletes that folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using App.Errors;
using DiskDigger;
using FileFormats;
using ViewModels;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The helper daemon's client and the disk class over it, served by the stand-in daemon
    /// (stubs/HelperDaemon) with a FAT image; and the helper installer.
    /// </summary>
    public class DaemonTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("dmn").FullName;
        private readonly string socketPath;
        private readonly string image;
        private Process daemon;

        public DaemonTests()
        {
            // The one-letter name keeps the socket path short, because Unix socket paths have a
            // length limit.
            socketPath = Path.Combine(dir, "s");
            image = Path.Combine(dir, "fat.img");
            // mkfs.fat -C creates the file with 2048 one-KiB blocks, giving a 2,097,152-byte
            // image.
            Run("mkfs.fat", "-C", image, "2048");
        }

        public void Dispose()
        {
            // The daemon is stopped first so nothing still has the image open when the folder is
            // deleted.
            StopDaemon();
            Directory.Delete(dir, true);
        }

        private static string Stubs([CallerFilePath] string source = "")
        {
            // The caller's source path is tests/Security.Tests/DaemonTests.cs. Going up two
            // folders from its directory lands at the root, so the result is <root>/stubs.
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "..", "..", "stubs"));
        }

        private static (int ExitCode, string StdOut) Run(string file, params string[] args)
        {
            var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in args)
            {
                // ArgumentList passes each argument as given, with no quoting or splitting.
                psi.ArgumentList.Add(arg);
            }
            using Process proc = Process.Start(psi);
            // Standard output is read to the end before WaitForExit, so a full pipe cannot block
            // the child.
            string output = proc.StandardOutput.ReadToEnd().Trim();
            proc.WaitForExit();
            return (proc.ExitCode, output);
        }

        private void StartDaemon()
        {
            var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(Stubs(), "HelperDaemon", "helper_daemon.py"));
            psi.ArgumentList.Add(socketPath);
            psi.ArgumentList.Add(image);
            daemon = Process.Start(psi);
            // This blocks until the daemon prints ready, so no test connects before the socket is
            // listening.
            Assert.Equal("ready", daemon.StandardOutput.ReadLine());
        }

        private void StopDaemon()
        {
            // The null check lets StopDaemon run when no daemon was started and run twice without
            // harm, as Dispose does after a test has already stopped it.
            if (daemon != null)
            {
                daemon.Kill();
                // Waiting for exit means a restart on the same socket path starts only after the
                // old process is gone.
                daemon.WaitForExit();
                daemon.Dispose();
                daemon = null;
            }
        }

        /// <summary>A disk from the daemon's list, made as ScanOptions makes it on macOS.</summary>
        private DiskReader ListedDisk()
        {
            // Single requires the daemon to list exactly one item.
            ItemInfo item = Assert.Single(DaemonClient.FetchItems(socketPath));
            DaemonClient client = new DaemonClient(socketPath);
            // The call falls back to 512 when that value is zero or negative.
            DiskInfo info = client.GetDiskInfo(item.CV, item.CW > 0 ? item.CW : 512);
            DiskReader disk = new DiskReader(client, item.CV, info.SectorSize, item.Cv);
            disk.SetFormatName(item.CX);
            return disk;
        }

        [Fact]
        public void ListsOpensAndReadsAnImage()
        {
            string file = Path.Combine(dir, "keep.txt");
            File.WriteAllText(file, new string('k', 3000));
            Run("mcopy", "-i", image, file, "::/keep.txt");
            StartDaemon();
            DiskReader disk = ListedDisk();
            byte[] expected = File.ReadAllBytes(image);
            Assert.Equal(image, disk.DevicePath());
            Assert.Equal(expected.Length, disk.GetLength());
            Assert.Equal(512, disk.SectorSize());

            disk.Open();
            byte[] read = new byte[expected.Length + 100];
            disk.Read(read, 0, read.Length);
            Assert.Equal(expected, read.AsSpan(0, expected.Length).ToArray());
            // The buffer is 100 bytes longer than the image, and those bytes past the end stay
            // zero.
            Assert.Equal(new byte[100], read.AsSpan(expected.Length).ToArray());

            // The FAT volume on it lists its file through the daemon.
            VolumeBase.FindVolumes(disk, false);
            VolumeBase volume = Assert.Single(disk.Volumes);
            List<FolderItem> found = null;
            // The handlers must be added before ScanVolume, and the completed handler keeps the
            // item list.
            volume.AddCompletedHandler(items => found = items);
            volume.AddProgressHandler((text, percent, stage) => true);
            volume.ScanVolume();
            Assert.Equal(3000, found.Single(i => i.Caption.Equals("keep.txt", StringComparison.OrdinalIgnoreCase)).Size);
            disk.Close();
        }

        [Fact]
        public void ADroppedConnectionIsReopenedOnTheNextRead()
        {
            StartDaemon();
            byte[] expected = File.ReadAllBytes(image).AsSpan(0, 4096).ToArray();
            using DaemonClient client = new DaemonClient(socketPath);
            Assert.True(client.Open(image));
            byte[] buffer = new byte[4096];
            // A status of 0 means success.
            Assert.Equal(0, client.Read(0, buffer, buffer.Length));

            // Restarting the daemon breaks the client's existing connection.
            StopDaemon();
            StartDaemon();
            // The read that finds the connection gone fails with EIO; the next one reconnects.
            Assert.Equal(5, client.Read(0, buffer, buffer.Length));
            Assert.False(client.IsConnected);
            // The buffer is cleared so that the match below proves the reconnected read filled it.
            Array.Clear(buffer);
            Assert.Equal(0, client.Read(0, buffer, buffer.Length));
            Assert.Equal(expected, buffer);
        }

        [Fact]
        public void RefusalsGiveTheirStatus()
        {
            // No daemon: an empty list, and -1 from Open.
            Assert.Empty(DaemonClient.FetchItems(socketPath));
            using DaemonClient absent = new DaemonClient(socketPath);
            Assert.False(absent.Open(image));
            Assert.Equal(-1, absent.LastStatus);

            // A path the daemon does not serve: ENOENT.
            StartDaemon();
            using DaemonClient client = new DaemonClient(socketPath);
            string other = Path.Combine(dir, "other.img");
            Assert.False(client.Open(other));
            Assert.Equal(2, client.LastStatus);
            Assert.Equal(2, Assert.Throws<ProtocolException>(() => client.GetDiskInfo(other, 512)).Status);
            // A read after the refused Open returns 5 as well.
            Assert.Equal(5, client.Read(0, new byte[512], 512));
        }

        [Fact]
        public void TheInstallerIsUnavailableOffMacOS()
        {
            // On macOS the test returns at once and passes without checks.
            if (OperatingSystem.IsMacOS())
            {
                return;
            }
            HelperInstallerResult result = HelperInstaller.Install();
            Assert.Equal(HelperInstallStatus.InstallerUnavailable, result.Status);
            Assert.Equal(Framework.Messages.Cu(), result.StdErr);
        }
    }
}
