/*
 * Reads the keywords, rating and comment of one file through the Shell automation objects and
 * keeps the results in fields exposed by read-only properties. ReadFileTags clears the previous
 * results, then runs all COM work through RunAndWait on a new STA thread and waits up to
 * MaxWaitTime milliseconds. That thread creates the Shell, opens the file's directory, finds the
 * file and reads each enabled property into the shared fields and the captured fileItem variable.
 * ReadFileTags releases fileItem, _folder and _shell in its finally block; FinalCleanup releases
 * the cached objects fully and is also what Dispose runs, once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Shell32;

namespace SolreVia.Shell
{
    public class FileTagReader : IDisposable
    {
        /// <summary>
        /// Column indices for Folder.GetDetailsOf; only Rating is used, to get the rating's display
        /// text.
        /// </summary>
        public enum FileTagCodes
        {
            Keywords = 18,
            Rating = 19,
            Comments = 24
        }


        #region Variables

        /// <summary>
        /// Milliseconds, passed to Thread.Join in RunAndWait; 10000 is ten seconds.
        /// </summary>
        private int _maxWaitTime = 10000;
        /// <summary>
        /// Cleared at the start of every ReadFileTags; Tags returns this same instance, so a caller
        /// holding it sees it emptied and refilled by the next read.
        /// </summary>
        private readonly List<string> _tags = new List<string>();
        private string _comments = string.Empty;
        private string _ratingString = string.Empty;
        /// <summary>
        /// Directory of the currently opened _folder, compared against the next file's directory to
        /// decide whether the folder must be reopened.
        /// </summary>
        private string _previousFolder = string.Empty;
        private Shell32.Shell _shell;
        private Folder _folder;
        private bool _hasData;
        private int _ratingNum;
        /// <summary>
        /// Separator set for splitting hierarchical keywords when SplitHierarchicalKeywords is
        /// true.
        /// </summary>
        private static char[] _hierarchicalKeywordSeparators = new char[] { '|' };

        #endregion


        #region IDisposable

        /// <summary>
        /// Makes repeated Dispose calls run FinalCleanup only once.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// FinalCleanup runs the same way whatever disposing is.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                FinalCleanup();
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion


        #region Properties

        /// <summary>
        /// A logging interface.
        /// </summary>
        public ILogger Logger { get; set; }


        /// <summary>
        /// The maximum time to wait for the read to complete.
        /// </summary>
        public int MaxWaitTime
        {
            get => _maxWaitTime;
            set => _maxWaitTime = value;
        }


        /// <summary>
        /// If True, the read-tags operation will attempt to read keywords.
        /// </summary>
        public bool GrabKeywords { get; set; } = true;


        /// <summary>
        /// If True, the read-tags operation will attempt to read comments.
        /// </summary>
        public bool GrabComments { get; set; } = true;


        /// <summary>
        /// If True, the read-tags operation will attempt to read ratings.
        /// </summary>
        public bool GrabRating { get; set; } = true;


        /// <summary>
        /// If True, hierarchical keywords will be split at the separators
        /// and each hierarchy level will be added as a separate tag.
        /// Adobe Bridge uses the "|" character. 
        /// </summary>
        public bool SplitHierarchicalKeywords { get; set; } = true;


        /// <summary>
        /// A list containing all the tags read from the file.
        /// </summary> 
        public List<string> Tags => _tags;


        /// <summary>
        /// A string containing any comments read from the file.
        /// </summary> 
        public string Comments => _comments;


        /// <summary>
        /// If True, the object contains data read from the file.
        /// </summary>
        public bool HasData => _hasData;


        /// <summary>
        /// 0 represents unrated.
        /// 1 - 5 represent the rating stars.
        /// </summary>
        public int RatingNum => _ratingNum;


        /// <summary>
        /// String-representation of the rating, e.g. ★★★★★.
        /// ★ (filled) or ☆ (unfilled) stars.
        /// </summary>
        public string RatingString => _ratingString;

        #endregion


        #region Methods

        /// <summary>
        /// FinalReleaseComObject drops the wrapper's reference count to zero however many
        /// references it holds. Each object has its own try, so a failure releasing _shell still
        /// lets _folder be released. Because both fields are nulled, a second call does nothing.
        /// </summary>
        public void FinalCleanup()
        {
            try
            {
                if (_shell != null)
                {
                    Marshal.FinalReleaseComObject(_shell);
                    _shell = null;
                }
            }
            catch { }

            try
            {
                if (_folder != null)
                {
                    Marshal.FinalReleaseComObject(_folder);
                    _folder = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Shell automation objects are apartment-threaded, so the action runs on a new thread set
        /// to STA. Returns true only if the thread finished within timeout milliseconds; returns
        /// false on timeout or if creating, starting or joining the thread throws. Exceptions
        /// thrown inside the action are not seen here; the action passed by ReadFileTags catches
        /// its own.
        /// </summary>
        private bool RunAndWait(Action threadStart, int timeout)
        {
            try
            {
                var thread = new Thread(() => { threadStart(); });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();

                if (!thread.Join(timeout))
                {
                    // Requests the worker to stop; the lambda in ReadFileTags catches the
                    // resulting ThreadAbortException and logs it.
                    thread.Abort();
                    Logger?.WriteLine(
                        $"FileTagReader thread timed out after {timeout} ms.");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger?.WriteLine("Exception in FileTagReader: " + ex.Message);
                Logger?.WriteLine(ex);
                return false;
            }
        }

        /// <summary>
        /// Resets all results, reads the enabled properties on the STA thread, then releases the
        /// COM objects. HasData stays false if the folder cannot be opened, the file is not found,
        /// nothing is present, or the read times out or fails.
        /// </summary>
        public void ReadFileTags(string path)
        {
            FolderItem2 fileItem = null;

            // Reset first so no value from the previous file survives a failed or empty read.
            _hasData = false;
            _tags.Clear();
            _comments = string.Empty;
            _ratingNum = 0;
            _ratingString = string.Empty;

            // Set by any caught exception, including release failures, so FinalCleanup runs at the
            // end.
            bool bException = false;

            try
            {
                // A false result means the worker did not finish within MaxWaitTime.
                if (!RunAndWait(() =>
                {
                    try
                    {
                        if (_shell == null)
                        {
                            // Late-bound activation from the Shell's CLSID, cast to the declared
                            // dispatch interface.
                            _shell = (Shell32.Shell)Activator.CreateInstance(
                                Marshal.GetTypeFromCLSID(
                                    new Guid("13709620-C279-11CE-A49E-444553540000")));
                        }

                        // "C:\Photos\a.jpg" gives "C:\Photos".
                        var folderName = Path.GetDirectoryName(path);

                        // Current-culture comparison is case-sensitive, so "C:\Photos" and
                        // "c:\photos" count as different and the folder is reopened.
                        if (_folder == null ||
                            string.Compare(_previousFolder, folderName,
                                StringComparison.CurrentCulture) != 0)
                        {
                            if (_folder != null)
                            {
                                Marshal.ReleaseComObject(_folder);
                                _folder = null;
                            }

                            // Opened once the previous folder, if any, has been released.
                            _folder = _shell.NameSpace(folderName);

                            if (_folder == null)
                            {
                                // Releases the Shell too and returns without setting bException,
                                // leaving HasData false.
                                FinalCleanup();
                                return;
                            }

                            _previousFolder = folderName;
                        }

                        // The cast queries the item for FolderItem2; if the item does not support
                        // it, InvalidCastException is thrown and caught by the general catch
                        // below.
                        fileItem = (FolderItem2)_folder.ParseName(
                            Path.GetFileName(path));
                        if (fileItem == null)
                        {
                            // Logs only the file's extension, not its name or path.
                            Logger?.WriteLine(
                                "FileTagReader: Could not parse file name for " +
                                Path.GetExtension(path));
                            return;
                        }

                        if (GrabKeywords)
                        {
                            // A file without keywords gives null, which casts to a null array and
                            // skips the loop.
                            var keywordsArray = (string[])(dynamic)
                                fileItem.ExtendedProperty("System.Keywords");
                            if (keywordsArray != null)
                            {
                                foreach (var keywordString in keywordsArray)
                                {
                                    if (SplitHierarchicalKeywords)
                                    {
                                        // With splitting on, "Places|Europe|Paris" gives three
                                        // tags, and "a||b" gives two, since empty pieces are
                                        // dropped.
                                        var keywords =
                                            keywordString.Split(
                                                _hierarchicalKeywordSeparators,
                                                StringSplitOptions
                                                    .RemoveEmptyEntries);
                                        foreach (var keyword in keywords)
                                        {
                                            // HasData is set per piece, so a keyword such as "|",
                                            // which yields no pieces, adds nothing and does not
                                            // mark data.
                                            _tags.Add(keyword.Trim());
                                            _hasData = true;
                                        }
                                    }
                                    else
                                    {
                                        _tags.Add(keywordString.Trim());
                                        _hasData = true;
                                    }
                                }
                            }
                        }

                        if (GrabRating)
                        {
                            int? rating = (int?)(dynamic)
                                fileItem.ExtendedProperty("System.Rating");
                            // Worked through the formula below: 50 gives (50+12)/25+1 = 3, 12
                            // gives 24/25+1 = 1, 13 gives 2, 99 gives 111/25+1 = 5, and 0 stays 0.
                            if (rating != null)
                            {
                                // System.Rating runs from 1 to 99; the Shell shows 1-12 as one
                                // star, 13-37 as two, 38-62 as three, 63-87 as four, 88-99 as five.
                                _ratingNum = rating == 0 ? 0 : ((int)rating + 12) / 25 + 1;
                                // The display text is also appended to Tags, so the rating appears
                                // there alongside the keywords.
                                _ratingString = _folder.GetDetailsOf(
                                    fileItem, (int)FileTagCodes.Rating);
                                _tags.Add(_ratingString);
                                _hasData = true;
                            }
                        }

                        if (GrabComments)
                        {
                            string comment = (string)(dynamic)
                                fileItem.ExtendedProperty("System.Comment");
                            if (comment != null)
                            {
                                // Stored whole; an empty comment string still sets HasData.
                                _comments = comment;
                                _hasData = true;
                            }
                        }
                    }
                    catch (COMException ex)
                    {
                        // Marks the run as failed so the finally block fully releases the COM
                        // objects.
                        bException = true;
                        Logger?.WriteLine(
                            "COM exception in FileTagReader: " +
                            ex.Message);
                        Logger?.WriteLine(ex);
                    }
                    catch (ThreadAbortException ex)
                    {
                        // Reached after Abort on timeout; bException is not set, because the
                        // timeout branch below already calls FinalCleanup.
                        Logger?.WriteLine(
                            $"Thread aborted in FileTagReader: {ex.Message}");
                    }
                    catch (Exception ex)
                    {
                        bException = true;
                        Logger?.WriteLine("Exception in FileTagReader: " +
                            ex.Message);
                        Logger?.WriteLine(ex);
                    }
                }, MaxWaitTime))
                {
                    // Releases the cached objects after an aborted run, so the next call starts
                    // with a new Shell.
                    FinalCleanup();
                    Logger?.WriteLine("Reading tags for " +
                        Path.GetExtension(path) + " timed out.");
                }
            }
            catch (COMException ex)
            {
                Logger?.WriteLine("COM exception in FileTagReader: " +
                    ex.Message);
                Logger?.WriteLine(ex);
                bException = true;
            }
            catch (Exception ex)
            {
                Logger?.WriteLine("Exception in FileTagReader: " + ex.Message);
                Logger?.WriteLine(ex);
                bException = true;
            }
            finally
            {
                // Runs after every call, including a successful one; ReleaseComObject drops one
                // reference per object and the fields are nulled. As a result, each ReadFileTags
                // creates the Shell and opens the folder again. fileItem was assigned on the
                // worker thread and is released here on the calling thread.
                try
                {
                    if (fileItem != null)
                    {
                        Marshal.ReleaseComObject(fileItem);
                        fileItem = null;
                    }
                }
                catch (Exception ex)
                {
                    Logger?.WriteLine(
                        "[ReadFileTags]: Exception on an attempt to release" +
                        " FileItem COM object: " + ex.Message);
                    Logger?.WriteLine(ex);
                    bException = true;
                }

                try
                {
                    if (_folder != null)
                    {
                        Marshal.ReleaseComObject(_folder);
                        _folder = null;
                    }
                }
                catch (Exception ex)
                {
                    Logger?.WriteLine(
                        "[ReadFileTags]: Exception on an attempt to release" +
                        " Folder COM object: " + ex.Message);
                    Logger?.WriteLine(ex);
                    bException = true;
                }

                try
                {
                    if (_shell != null)
                    {
                        Marshal.ReleaseComObject(_shell);
                        _shell = null;
                    }
                }
                catch (Exception ex)
                {
                    Logger?.WriteLine(
                        "[ReadFileTags]: Exception on an attempt to release" +
                        " Shell COM object: " + ex.Message);
                    Logger?.WriteLine(ex);
                    bException = true;
                }

                // Any exception, including a failed release above, triggers FinalReleaseComObject
                // on whatever is still held.
                if (bException)
                {
                    FinalCleanup();
                }
            }
        }

        #endregion
    }
}
