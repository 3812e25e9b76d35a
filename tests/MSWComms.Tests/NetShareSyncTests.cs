/*
 * Exercises NetShareSync sign-in, direct and background uploads, file counting and folder sync
 * against a fresh folder tree under /tmp. The constructor builds src with a.txt and sub/b.txt plus
 * an empty share/sub, and opens permissions so the signed-in account can read and write. Dispose
 * deletes the whole tree, and prijava connects with src/ as source and \NAME\share on host "tmp".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MSWComms;
using MSWComms.Exceptions;
using Xunit;

namespace MSWComms.Tests
{
    // The share \\tmp\NAME\share is the folder /tmp/NAME/share through MONO_IOMAP=all;
    // the stand-in in stubs/ signs in as the local account nobody.
    public class NetShareSyncTests : IDisposable
    {
        /// <summary>
        /// A hyphenless GUID gives each test instance its own folder, because xUnit creates a new
        /// class instance per test.
        /// </summary>
        readonly string ime = "mswcomms-" + Guid.NewGuid().ToString("N");
        readonly string koren;
        readonly string izvor;
        readonly string skladiste;

        public NetShareSyncTests()
        {
            koren = Path.Combine("/tmp", ime);
            izvor = Path.Combine(koren, "src");
            skladiste = Path.Combine(koren, "share");
            Directory.CreateDirectory(Path.Combine(izvor, "sub"));
            Directory.CreateDirectory(Path.Combine(skladiste, "sub"));
            File.WriteAllText(Path.Combine(izvor, "a.txt"), "prvi");
            File.WriteAllText(Path.Combine(izvor, "sub", "b.txt"), "drugi");
            // a+rwX grants read and write to everyone and execute only on folders (and already
            // executable files), so another account can traverse src and write into share.
            Process.Start("chmod", "-R a+rwX " + koren).WaitForExit();
        }

        public void Dispose()
        {
            Directory.Delete(koren, true);
        }

        NetShareSync prijava(string share = "share", string user = "nobody")
        {
            // The share path starts with a backslash, and verifyLogin prefixes "\\" and the host,
            // so the checked folder is \\tmp\NAME\share.
            return new NetShareSync(izvor + "/", "\\" + ime + "\\" + share, "tmp", user, "lozinka");
        }

        [Fact]
        public void SignInRefusesUnknownUserAndMissingShare()
        {
            // A valid user and share must connect and dispose without throwing.
            using (prijava())
            {
            }
            // An unknown user and a missing share both fail in the constructor with a plain
            // Exception and the same message prefix.
            Exception ex = Assert.Throws<Exception>(() => prijava(user: "nepostojeci_korisnik"));
            Assert.StartsWith("Nije uspostavljena veza", ex.Message);
            ex = Assert.Throws<Exception>(() => prijava(share: "nema"));
            Assert.StartsWith("Nije uspostavljena veza", ex.Message);
        }

        [Fact]
        public void UploadFileByNameAndPathKeepsExistingFile()
        {
            using (NetShareSync sync = prijava())
            {
                // A bare name resolves against the source folder, and a full path keeps its
                // subfolder below the share.
                sync.UploadFile("a.txt", false);
                sync.UploadFile(Path.Combine(izvor, "sub", "b.txt"), false);
                File.WriteAllText(Path.Combine(izvor, "a.txt"), "novi");
                // With false the existing target stays untouched, and the new copy goes to
                // a(1).txt, the name incrementName produces.
                sync.UploadFile("a.txt", false);
                // A missing source file surfaces as FileTransferException.
                Assert.Throws<FileTransferException>(() => sync.UploadFile("nema.txt", false));
            }
            Assert.Equal("prvi", File.ReadAllText(Path.Combine(skladiste, "a.txt")));
            Assert.Equal("novi", File.ReadAllText(Path.Combine(skladiste, "a(1).txt")));
            Assert.Equal("drugi", File.ReadAllText(Path.Combine(skladiste, "sub", "b.txt")));
        }

        [Fact]
        public void BeginUploadFileCopiesInBackground()
        {
            using (NetShareSync sync = prijava())
            {
                sync.EndUploadFIle(sync.BeginUploadFIle("a.txt", true, ar => { }));
                // End rethrows a background failure as FileTransferException.
                Assert.Throws<FileTransferException>(() => sync.EndUploadFIle(sync.BeginUploadFIle("nema.txt", true, ar => { })));
            }
            Assert.Equal("prvi", File.ReadAllText(Path.Combine(skladiste, "a.txt")));
        }

        [Fact]
        public void CountFilesCountsSubfolders()
        {
            using (NetShareSync sync = prijava())
            {
                // The count is 2, a.txt and sub/b.txt, so files in subfolders are counted.
                Assert.Equal(2, sync.CountFiles());
            }
        }

        [Fact]
        public void SyncFoldersCopiesNewAndChangedFilesWithProgress()
        {
            List<string> poruke = new List<string>();
            using (NetShareSync sync = prijava())
            {
                // The first sync runs before the handler subscribes, so only the second sync's
                // messages are collected.
                sync.SyncFolders();
                File.WriteAllText(Path.Combine(izvor, "a.txt"), "promenjen");
                Directory.CreateDirectory(Path.Combine(izvor, "nova"));
                File.WriteAllText(Path.Combine(izvor, "nova", "c.txt"), "treci");
                sync.syncProgress += (s, e) => { lock (poruke) poruke.Add(e.Message); };
                sync.SyncFolders();
            }
            // Messages may arrive after SyncFolders returns, so the handler locks the list and the
            // test waits up to 5 s for all 7.
            Assert.True(SpinWait.SpinUntil(() => { lock (poruke) return poruke.Count == 7; }, 5000));
            Assert.Equal("promenjen", File.ReadAllText(Path.Combine(skladiste, "a.txt")));
            Assert.Equal("drugi", File.ReadAllText(Path.Combine(skladiste, "sub", "b.txt")));
            Assert.Equal("treci", File.ReadAllText(Path.Combine(skladiste, "nova", "c.txt")));
            Assert.Contains(poruke, p => p.EndsWith("a.txt - kopiram preko starog..."));
            Assert.Contains(poruke, p => p.EndsWith("c.txt - kopiram novi..."));
            // b.txt is unchanged since the first sync, so it must not be copied again.
            Assert.DoesNotContain(poruke, p => p.Contains("b.txt - kopiram"));
            // The final message ends with " uspešna.", the same suffix the example program counts
            // as the closing signal.
            Assert.Contains(poruke, p => p.EndsWith("uspešna."));
        }
    }
}
