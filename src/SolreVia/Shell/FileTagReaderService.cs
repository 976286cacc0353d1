using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace SolreVia.Shell
{
    /// <summary>
    /// Implements a tag-reading service designed to be called repeatedly.
    /// </summary>
    ///
    /// <remarks>
    /// The service does not need to be started explicitly, because ReadTags
    /// calls will start it automatically. The service then keeps running
    /// in a background thread.
    /// </remarks>
    public sealed class FileTagReaderService
    {
        #region Variables

        /// <summary>
        /// One long-lived STA worker with one FileTagReader; ReadTags hands over each path through
        /// the two events, so only one read runs at a time and ReadTags is meant for one calling
        /// thread.
        /// </summary>
        private Thread _workerThread;
        private volatile bool _shouldStop;
        private string _filePath = string.Empty;
        private int _maxWaitTime = 10000;
        private int _runCount;
        private bool _hasData;
        /// <summary>
        /// Set by the caller to wake the worker; AutoResetEvent lets exactly one wait through per
        /// Set.
        /// </summary>
        private AutoResetEvent _newDataEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set by the worker when a request is done or it has stopped.
        /// </summary>
        private AutoResetEvent _dataConsumedEvent = new AutoResetEvent(false);
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private List<string> _tags = new List<string>();
        private string _comments = string.Empty;
        private int _ratingNum;
        private string _ratingString = string.Empty;
        private CancellationToken _cancellationToken;

        #endregion


        #region Properties

        /// <summary>
        /// A logging interface.
        /// </summary>
        public ILogger Logger { get; set; }


        /// <summary>
        /// The maximum time to wait for the read operation to complete.
        /// </summary>
        public int MaxWaitTime
        {
            get => _maxWaitTime;
            set => _maxWaitTime = value;
        }


        private bool ThreadStarted => _workerThread != null;


        /// <summary>
        /// The number of times the service has been called.
        /// </summary>
        public int RunCount => _runCount;


        /// <summary>
        /// The number of ms that the read operations took.
        /// </summary>
        public long RunTime => _stopwatch.ElapsedMilliseconds;


        /// <summary>
        /// A list containing all the tags read from the file.
        /// </summary> 
        public List<string> Tags => _tags;


        /// <summary>
        /// A string containing any comments read from the file.
        /// </summary> 
        public string Comments => _comments;


        /// <summary>
        /// If True, the read operation provided data.
        /// </summary>
        public bool HasData => _hasData;


        /// <summary>
        /// 0 represents unrated.
        /// 1 - 5 represent the rating stars.
        /// </summary>
        public int RatingNum => _ratingNum;


        /// <summary>
        /// String-representation of the rating, e.g. the string of
        /// 5 stars in Windows Explorer. ★ (filled) or ☆ (unfilled).
        /// </summary>
        public string RatingString => _ratingString;

        #endregion


        #region Thread control

        /// <summary>
        /// Tell the service to stop using resources.
        /// </summary>
        public void StopService()
        {
            // Set before waking the worker, so it leaves its loop instead of reading _filePath
            // again.
            _shouldStop = true;

            try
            {
                if (ThreadStarted)
                {
                    _newDataEvent.Set();
                    // Waits up to the read limit plus five seconds for the worker to confirm it
                    // stopped; a still-running read ends first, since the flag is only checked
                    // between reads.
                    _dataConsumedEvent.WaitOne(
                        MaxWaitTime + 5000); // Safety timeout
                }
            }
            catch (Exception ex)
            {
                Logger?.WriteLine(
                    $"[FileTagReaderService.StopService]: {ex.Message}");
            }

            // Cleared even if the worker did not answer, so the next ReadTags starts a new thread.
            _workerThread = null;
        }


        private bool StartThread()
        {
            try
            {
                _shouldStop = false;
                var thread =
                    new Thread(ReadTagsInternal);
                thread.SetApartmentState(ApartmentState.STA);
                // A background thread, so a host that never calls StopService can still exit.
                thread.IsBackground = true;
                // Passes the service itself, because ReadTagsInternal is static.
                thread.Start(this);
                _workerThread = thread;
            }
            catch (Exception ex)
            {
                Logger?.WriteLine("Exception in FileTagReader: " + ex.Message);
                Logger?.WriteLine(ex);
            }

            if (_workerThread != null)
            {
                Logger?.WriteLine("FileTagReader: Service started");
            }
            return _workerThread != null;
        }
        #endregion


        #region Service methods

        /// <summary>
        /// Starts the worker on first use, then blocks until the worker finishes this file or the
        /// safety timeout passes. Returns false on cancellation, error, timeout or when no data was
        /// found.
        /// </summary>
        public bool ReadTags(string filePath,
            CancellationToken cancellationToken)
        {
            if (!ThreadStarted)
            {
                if (!StartThread())
                {
                    return false;
                }
            }

            // Stored for the worker to check before and after the read; the worker resets it to
            // default after each request.
            _cancellationToken = cancellationToken;

            // The stopwatch is never reset, so RunTime adds up the time of every call.
            _stopwatch.Start();
            _runCount++;
            _hasData = false;
            _tags.Clear();
            _comments = string.Empty;
            _ratingNum = 0;
            _ratingString = string.Empty;
            _filePath = filePath;

            try
            {
                _newDataEvent.Set();
                // MaxWaitTime plus five seconds, longer than the worker's own 90% limit, so this
                // fires only when the worker no longer answers.
                if (!_dataConsumedEvent.WaitOne(
                    MaxWaitTime + 5000))
                {
                    Logger?
                        .WriteLine(
                            "[FileTagReaderService.ReadTags]: Safety-net " +
                            "timeout reached, worker thread may be dead");
                    // The old thread may still be blocked; dropping it makes the next call start a
                    // fresh worker.
                    _workerThread = null;
                }
            }
            catch (Exception ex)
            {
                Logger?.WriteLine(
                    $"[FileTagReaderService.ReadTags]: {ex.Message}");
            }
            _stopwatch.Stop();
            return _hasData;
        }

        /// <summary>
        /// Worker loop. One FileTagReader lives for the whole thread so each read runs on the same
        /// STA thread.
        /// </summary>
        private static void ReadTagsInternal(object param)
        {
            var service = param as FileTagReaderService;

            using (var reader = new FileTagReader())
            {
                reader.Logger = service.Logger;
                // 90% of the service limit, so the inner timeout fires first; 10000 ms gives 9000
                // ms.
                reader.MaxWaitTime = (int)(service.MaxWaitTime * 0.9);

                while (true)
                {
                    try
                    {
                        service._newDataEvent.WaitOne();

                        if (service._shouldStop)
                        {
                            break;
                        }

                        service._cancellationToken.ThrowIfCancellationRequested();

                        reader.ReadFileTags(service._filePath);

                        service._cancellationToken.ThrowIfCancellationRequested();

                        // Results are copied only when the reader found data, since ReadTags
                        // already reset them. Tags is the reader's own list, which the next read
                        // clears.
                        if (reader.HasData)
                        {
                            service._comments = reader.Comments;
                            service._ratingNum = reader.RatingNum;
                            service._ratingString = reader.RatingString;
                            service._tags = reader.Tags;
                            service._hasData = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        service.Logger?
                            .WriteLine(
                                "[FileTagReaderService]: Exception in ReadTagsInternal: " +
                                ex.Message);
                        service.Logger?.WriteLine(ex);
                    }
                    finally
                    {
                        try
                        {
                            // Reset before the signal, so it cannot overwrite the token of the
                            // caller's next request.
                            service._cancellationToken = default;
                            // Signalled after every request, even after an exception or
                            // cancellation, so ReadTags never waits for the full safety timeout on
                            // a normal failure. A stop is answered once, after the loop, so no
                            // stale signal is left for the next ReadTags.
                            if (!service._shouldStop)
                                service._dataConsumedEvent.Set();
                        }
                        catch (Exception) { }
                    }
                }
            }

            try
            {
                // Wakes StopService, which waits for this event after setting the stop flag.
                service._dataConsumedEvent.Set(); // Release any waiting thread
            }
            catch (Exception) { }
        }

        #endregion
    }
}
