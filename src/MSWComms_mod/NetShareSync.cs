/*
 * Copies files from a local source folder to a folder on a network host while impersonating a user
 * logged on with the supplied credentials. The constructor normalises both paths with
 * FileSystemUtils.formatPath and obtains a logon token through TryGetLoginToken; it throws if no
 * token results. UploadFile copies a single file, and BeginUploadFIle and EndUploadFIle run it
 * asynchronously through a delegate. SyncFolders mirrors the whole source tree, copying files that
 * are missing or differ in length and reporting each step through syncProgress. Each operation
 * impersonates the token only for its own duration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Principal;
using System.Security;
using Microsoft.Win32.SafeHandles;
using BasicUtils;
using MSWComms.Exceptions;
using MSWComms.Events;

namespace MSWComms
{
    public class NetShareSync : IDisposable
    {
        public delegate void UploadFileDelegate(string filename, bool overwrite);

        /// <summary>
        /// Receives exceptions from uploads completed by uploadCallback, where no caller is waiting
        /// to observe them.
        /// </summary>
        public Queue<Exception> faults;
        string _srcpath;
        string _dstpath;
        string _netuser;
        string _netpass;
        string _dsthost;
        public event EventHandler<ProgressEventArgs> syncProgress;

        /// <summary>
        /// A value of IntPtr.Zero means no logon. The operations that check it do nothing when it
        /// is zero: UploadFile and SyncFolders return silently, and CountFiles returns 0.
        /// </summary>
        private IntPtr netIdentityToken = IntPtr.Zero;

        /// <summary>
        /// Running counters across SyncFolders calls. SyncFolders adds to total up front and
        /// removes its own share of both counters once a sync completes.
        /// </summary>
        double total = 0.0;
        double current = 0.0;

        public NetShareSync(string sourcepath, string destination, string dsthost, string netuser, string netpass)
        {
            faults = new Queue<Exception>();

            _srcpath = FileSystemUtils.formatPath(sourcepath);
            _dstpath = FileSystemUtils.formatPath(destination);
            _dsthost = dsthost;
            _netuser = netuser;
            _netpass = netpass;

            try
            {
                netIdentityToken = TryGetLoginToken();
            }
            catch (Exception exDirLogin)
            {
                throw new Exception("Nije uspostavljena veza sa mrežnim skladištem datoteka. \n\r" + exDirLogin.Message, exDirLogin);
            }
            if (netIdentityToken == IntPtr.Zero)
            {
                throw new Exception("Nije uspostavljena veza sa mrežnim skladištem datoteka, podaci nisu validni ili destinacija nije dostupna.");
            }
        }

        /// <summary>
        /// When no callback is given, uploadCallback ends the call and stores any error in faults.
        /// With a caller's callback, the caller must call EndUploadFIle. The delegate is passed as
        /// AsyncState so that EndUploadFIle can cast it back.
        /// </summary>
        public IAsyncResult BeginUploadFIle(String filename, bool overwrite, AsyncCallback callBack)
        {
            IAsyncResult rezIAsync = null;
            UploadFileDelegate udel = new UploadFileDelegate(UploadFile);
            if (callBack != null)
            {
                rezIAsync = udel.BeginInvoke(filename, overwrite, callBack, udel);
            }
            else
            {
                rezIAsync = udel.BeginInvoke(filename, overwrite, new AsyncCallback(uploadCallback), udel);
            }
            return rezIAsync;
        }

        private void uploadCallback(IAsyncResult ar)
        {
            try
            {
                EndUploadFIle(ar);
            }
            catch (Exception exEnd)
            {
                faults.Enqueue(exEnd);
            }
        }

        /// <summary>
        /// A null result is ignored. A FileTransferException from UploadFile is rethrown as is,
        /// while any other exception is wrapped with the same message.
        /// </summary>
        public void EndUploadFIle(IAsyncResult result)
        {
            if (result != null)
            {
                UploadFileDelegate udel = (UploadFileDelegate)result.AsyncState;
                try
                {
                    udel.EndInvoke(result);
                }
                catch (FileTransferException exFT)
                {
                    throw exFT;
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message, ex);
                }

            }
        }

        /// <summary>
        /// Paths are resolved before copying, and any failure, including a missing source or
        /// destination, is rethrown as a FileTransferException carrying whichever paths were
        /// resolved by then.
        /// </summary>
        public void UploadFile(String filename, bool overwrite)
        {
            string srcfile = "";
            // UNC root of the destination. _dstpath is appended directly after the host, with no
            // separator inserted.
            string destdir = "\\\\" + _dsthost + _dstpath;
            string destfile = "";
            try
            {
                if (netIdentityToken != IntPtr.Zero)
                {
                    using (WindowsIdentity remoteLogIdentity = new WindowsIdentity(netIdentityToken))
                    {
                        using (WindowsImpersonationContext remoteLogContext = remoteLogIdentity.Impersonate())
                        {
                            FileInfo file = new FileInfo(filename);

                            // A name that is not an existing file relative to the working
                            // directory is taken as relative to _srcpath, and its destination is
                            // destdir plus that same name.
                            if (!file.Exists)
                            {
                                srcfile = _srcpath + "\\" + filename;
                                destfile = destdir + "\\" + filename;
                                file = new FileInfo(srcfile);
                            }
                            else
                            {
                                srcfile = filename;
                                // For a file under the source folder, every occurrence of the
                                // _srcpath text is removed from the full path and the remainder is
                                // appended to destdir, which keeps the relative subfolder.
                                if (file.FullName.Contains(_srcpath))
                                {
                                    destfile = destdir + file.FullName.Replace(_srcpath, "");
                                }
                                else
                                {
                                    destfile = destdir + "\\" + file.Name;
                                }
                            }

                            if (file.Exists)
                            {
                                // Only the destination root is checked, not any subfolder taken
                                // from the relative path.
                                if (Directory.Exists(destdir))
                                {
                                    // Without overwrite, an existing target is renamed in place by
                                    // FileSystemUtils.incrementName, and CopyTo then runs with
                                    // overwrite false.
                                    if (!overwrite && File.Exists(destfile))
                                    {
                                        FileSystemUtils.incrementName(ref destfile);
                                    }
                                    file.CopyTo(destfile, overwrite);
                                }
                                else
                                {
                                    throw new Exception("Ne mogu da izvršim kopiranje zato što destinacija ne postoji ili nije dostupna.");
                                }
                            }
                            else
                            {
                                throw new Exception("Ne mogu da izvršim kopiranje zato što ne postoji izvorni fajl.");
                            }
                            remoteLogContext.Undo();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new FileTransferException(srcfile, destfile, "Pojavio se problem prilikom kopiranja fajla u mrežno skladište. \n\r" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the number of files under the source tree. It throws if either folder is missing
        /// and returns 0 when there is no token.
        /// </summary>
        public int CountFiles()
        {
            int rezint = 0;
            DirectoryInfo disrc;
            DirectoryInfo didest;
            if (netIdentityToken != IntPtr.Zero)
            {
                using (WindowsIdentity remoteLogIdentity = new WindowsIdentity(netIdentityToken))
                {
                    using (WindowsImpersonationContext remoteLogContext = remoteLogIdentity.Impersonate())
                    {
                        disrc = new DirectoryInfo(_srcpath);
                        didest = new DirectoryInfo("\\\\" + _dsthost + _dstpath);
                        if (didest.Exists && disrc.Exists)
                        {
                            rezint = recursiveCount(disrc);
                        }
                        else
                        {
                            throw new Exception("Ne postoji ciljni ili izvorni folder.");
                        }
                    }
                }
            }
            return rezint;
        }

        /// <summary>
        /// Counts files depth first across all subfolders. For example, a root with 2 files and one
        /// subfolder with 3 files gives 5.
        /// </summary>
        private int recursiveCount(DirectoryInfo directory)
        {
            int subdirectoryFiles = 0;
            foreach (DirectoryInfo subdirectory in directory.GetDirectories())
            {
                subdirectoryFiles += recursiveCount(subdirectory);
            }
            return directory.GetFiles().Length + subdirectoryFiles;
        }

        /// <summary>
        /// Start and end progress events use this call's own count, while the per-file events in
        /// recursiveSync use the running total and current.
        /// </summary>
        public void SyncFolders()
        {
            DirectoryInfo disrc = null;
            DirectoryInfo didest = null;
            double count = 0;
            try
            {
                if (netIdentityToken != IntPtr.Zero)
                {
                    using (WindowsIdentity remoteLogIdentity = new WindowsIdentity(netIdentityToken))
                    {
                        using (WindowsImpersonationContext remoteLogContext = remoteLogIdentity.Impersonate())
                        {
                            disrc = new DirectoryInfo(_srcpath);
                            didest = new DirectoryInfo("\\\\" + _dsthost + _dstpath);
                            if (didest.Exists && disrc.Exists)
                            {
                                count = recursiveCount(disrc);
                                // Example: starting from 0 and 0, a 5-file tree raises total to 5,
                                // and current reaches 5 during recursiveSync. The two subtractions
                                // below then return both counters to 0.
                                total = total + count;
                                OnProgress(0, count, String.Format("Start sinhronizacije: ' {0} ' sa ' {1} ' ...", disrc.FullName, didest.FullName));
                                recursiveSync(disrc, didest, "");
                                OnProgress(current, count, String.Format("Sinhronizacija ' {0} ' sa ' {1} ' uspešna.", disrc.FullName, didest.FullName));
                                total = total - count;
                                current = current - count;
                            }
                            else
                            {
                                throw new Exception("Ne postoji ciljni ili izvorni folder.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Paths are reported only for the folder objects created before the failure; the
                // others are passed as null.
                throw new FileTransferException((disrc != null ? disrc.FullName : null), (didest != null ? didest.FullName : null), ex.Message);
            }
        }

        /// <summary>
        /// subpath is "" for the root and grows as "\\a", then "\\a\\b". Subfolders are fully
        /// synced before the current folder's own files.
        /// </summary>
        private void recursiveSync(DirectoryInfo disrc, DirectoryInfo didest, string subpath)
        {
            String destsubpath;
            foreach (DirectoryInfo subdirectory in disrc.GetDirectories())
            {
                recursiveSync(subdirectory, didest, subpath + "\\" + subdirectory.Name);
            }
            destsubpath = didest.FullName + "\\" + subpath;
            // Destination folders are created as needed. Files that exist only in the destination
            // are left in place.
            if (!Directory.Exists(destsubpath))
            {
                Directory.CreateDirectory(destsubpath);
            }
            foreach (FileInfo source in disrc.GetFiles())
            {
                FileInfo destf = new FileInfo(Path.Combine(destsubpath, source.Name));
                // Missing files are copied, and files whose length differs are overwritten. A file
                // of equal length is left untouched even if its content differs, yet it still
                // counts toward current.
                if (!destf.Exists)
                {
                    OnProgress(current, total, destf + " - kopiram novi...");
                    source.CopyTo(destf.FullName);
                }
                else if (source.Length != destf.Length)
                {
                    OnProgress(current, total, destf + " - kopiram preko starog...");
                    source.CopyTo(destf.FullName, true);
                }
                current++;
                OnProgress(current, total, destf + " - sinhronizovan.");
            }
        }

        /// <summary>
        /// Returns a token only if all three credentials are non-null, LogonUser succeeds with the
        /// host as the domain argument, and NetShareTools.verifyLogin accepts it. Otherwise any
        /// token obtained is closed and IntPtr.Zero is returned.
        /// </summary>
        private IntPtr TryGetLoginToken()
        {
            IntPtr token = IntPtr.Zero;
            string error = null;
            if (_netpass != null && _dsthost != null && _netuser != null)
            {
                bool rezult = NativeLogin.LogonUser(_netuser, _dsthost, _netpass,
                    NativeLogin.LogonType.NEW_CREDENTIALS,
                    NativeLogin.LogonProvider.DEFAULT,
                    ref token);
                if (!rezult)
                {
                    NetShareTools.closeToken(token);
                    token = IntPtr.Zero;
                }
                else
                {
                    bool test = NetShareTools.verifyLogin(token, _dsthost, _dstpath, ref error);
                    if (!test)
                    {
                        NetShareTools.closeToken(token);
                        token = IntPtr.Zero;
                    }
                }
            }
            return token;
        }

        /// <summary>
        /// Handlers are invoked with BeginInvoke so that copying does not wait for them, which
        /// means they may run concurrently and out of order. A failure to start the invocation is
        /// swallowed.
        /// </summary>
        private void OnProgress(double current, double total, string message)
        {
            EventHandler<ProgressEventArgs> et = syncProgress;
            try
            {
                if (et != null)
                {
                    ProgressEventArgs eargs = new ProgressEventArgs(current, total);
                    if (message != null) eargs.Message = message;
                    et.BeginInvoke(this, eargs, new AsyncCallback(callback), et);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ends the asynchronous handler call and discards any exception the handler threw.
        /// </summary>
        private void callback(IAsyncResult ar)
        {
            try
            {
                EventHandler<ProgressEventArgs> et = (EventHandler<ProgressEventArgs>)ar.AsyncState;
                et.EndInvoke(ar);
            }
            catch (Exception)
            { }
        }

        #region IDisposable implementation

        /// <summary>
        /// Clears and releases only the faults queue.
        /// </summary>
        public void Dispose()
        {
            if(faults != null)
            {
                faults.Clear();
                faults = null;
            }
        }

        #endregion IDisposable implementation
    }
}
