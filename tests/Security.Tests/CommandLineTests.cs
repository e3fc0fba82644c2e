/*
 * Runs the command-line mode in-process against real inputs and checks its exit code, its printed
 * summary and the files it writes. One test uses a FAT16 image holding a deleted file, one uses a
 * raw image holding carved formats, and one uses bad paths. RunMode redirects Console output and
 * error around each CommandLine.Run call and puts both back afterwards, so each test reads only
 * what that one run printed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DiskDigger;
using ImageMagick;
using Xunit;
using static Security.Tests.Tools;

namespace Security.Tests
{
    public class CommandLineTests
    {
        /// <summary>Runs the mode with standard output and error caught.</summary>
        private static int RunMode(out string output, out string error, params string[] arguments)
        {
            // The current writers are kept so the finally block can put them back after the run.
            TextWriter oldOut = Console.Out;
            TextWriter oldError = Console.Error;
            StringWriter outWriter = new StringWriter();
            StringWriter errorWriter = new StringWriter();
            Console.SetOut(outWriter);
            Console.SetError(errorWriter);
            try
            {
                // The mode argument from Framework.Messages.CommandLineModeArgument() is always
                // placed first, ahead of the caller's arguments, and the exit code is passed
                // straight back.
                return CommandLine.Run(new[] { Framework.Messages.CommandLineModeArgument() }.Concat(arguments).ToArray());
            }
            finally
            {
                // The console is restored in finally, so a throwing Run cannot leave later tests
                // writing into these StringWriters.
                Console.SetOut(oldOut);
                Console.SetError(oldError);
                output = outWriter.ToString();
                error = errorWriter.ToString();
            }
        }

        [Fact]
        public void SavesTheFilesOfAFatImageDeletedOnesToo()
        {
            string image = Path.GetTempFileName();
            using (FileStream stream = File.Create(image))
            {
                // SetLength extends the new file to 20L << 20 = 20,971,520 bytes for mkfs.fat to
                // format.
                stream.SetLength(20L << 20);
            }
            string folder = Directory.CreateTempSubdirectory().FullName;
            string keep = new string('k', 5000);
            // The 2000 characters cycle through the alphabet: i = 0 gives 'a', i = 25 gives 'z',
            // and i = 26 wraps back to 'a'.
            string other = string.Concat(Enumerable.Range(0, 2000).Select(i => (char)('a' + i % 26)));
            string gone = new string('g', 3000);
            File.WriteAllText(Path.Combine(folder, "keep.txt"), keep);
            File.WriteAllText(Path.Combine(folder, "other.bin"), other);
            File.WriteAllText(Path.Combine(folder, "gone.txt"), gone);
            Run("mkfs.fat", "-F 16 " + image);
            foreach (string name in new[] { "keep.txt", "other.bin", "gone.txt" })
            {
                Run("mcopy", "-i " + image + " " + Path.Combine(folder, name) + " ::/" + name);
            }
            // mdel removes gone.txt from the directory, and the test then expects the mode to
            // still save its contents.
            Run("mdel", "-i " + image + " ::/gone.txt");
            string output = Directory.CreateTempSubdirectory().FullName;

            int code = RunMode(out string printed, out string error, image, output);

            Assert.Equal(CommandLine.Success, code);
            Assert.Contains("1 volume(s)", printed);
            string[] saved = Directory.GetFiles(output, "*", SearchOption.AllDirectories);
            // Single requires exactly one match, and the comparison ignores case, so either case
            // of the stored name is found.
            Assert.Equal(keep, File.ReadAllText(saved.Single(f => Path.GetFileName(f).Equals("keep.txt", StringComparison.OrdinalIgnoreCase))));
            Assert.Equal(other, File.ReadAllText(saved.Single(f => Path.GetFileName(f).Equals("other.bin", StringComparison.OrdinalIgnoreCase))));
            // The deleted file has lost its first letter.
            Assert.Equal(gone, File.ReadAllText(saved.Single(f => Path.GetFileName(f).EndsWith("one.txt", StringComparison.OrdinalIgnoreCase))));
            // Three files means the two live ones plus the deleted one.
            Assert.Contains("3 files saved", printed);

            // This cleanup only runs when every assertion above has passed.
            File.Delete(image);
            Directory.Delete(folder, true);
            Directory.Delete(output, true);
        }

        [Fact]
        public void CarvesAJpegAPngAndAZipFromARawImage()
        {
            byte[] zip;
            using (MemoryStream stream = new MemoryStream())
            {
                // The entry writer is disposed before the archive, and the archive writes its
                // central directory on dispose. ToArray is only called after that, and it still
                // works on the closed MemoryStream.
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create))
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry("inside.txt").Open()))
                {
                    writer.Write(new string('z', 3000));
                }
                zip = stream.ToArray();
            }
            byte[][] files = { PreviewTests.MakePicture(MagickFormat.Jpeg), PreviewTests.MakePicture(MagickFormat.Png), zip };
            string image = PreviewTests.MakeDisk(files, out long[] offsets);
            string output = Directory.CreateTempSubdirectory().FullName;

            int code = RunMode(out string printed, out string error, image, output);

            // When the exit code fails, the message shows everything the run printed.
            Assert.True(code == CommandLine.Success, printed + error);
            string[] saved = Directory.GetFiles(output, "*", SearchOption.AllDirectories);
            Assert.Equal(3, saved.Length);
            foreach (byte[] file in files)
            {
                // Each original must match some saved file byte for byte, in any order.
                Assert.Contains(saved, path => File.ReadAllBytes(path).SequenceEqual(file));
            }
            File.Delete(image);
            Directory.Delete(output, true);
        }

        [Fact]
        public void RefusesAMissingPathOrFolder()
        {
            string output = Directory.CreateTempSubdirectory().FullName;
            string missing = Path.Combine(output, "no-such.img");

            // The first case passes an image path that does not exist, and the error output must
            // name that path.
            Assert.Equal(CommandLine.BadArguments, RunMode(out _, out string error, missing, output));
            Assert.Contains(missing, error);

            string image = Path.GetTempFileName();
            // The second case passes an existing image but an output folder that does not exist.
            Assert.Equal(CommandLine.BadArguments, RunMode(out _, out error, image, Path.Combine(output, "no-such-folder")));
            Assert.Contains("no-such-folder", error);
            // The third case has no output folder argument at all.
            Assert.Equal(CommandLine.BadArguments, RunMode(out _, out error, image));
            Assert.NotEmpty(error);
            // None of the three refused runs may leave anything in the output folder.
            Assert.Empty(Directory.GetFileSystemEntries(output));

            File.Delete(image);
            Directory.Delete(output);
        }
    }
}
