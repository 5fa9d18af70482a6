/*
 * Captures screen frames to PNG files inside one existing directory without blocking Unity's main
 * thread. On the main thread, Capture checks the path, copies the screen into a render texture and
 * requests an async GPU readback. The readback callback copies the bytes, queues a Frame and
 * starts up to two thread-pool encoders, which flip rows when needed, encode and write each file.
 * Every thread shares the counters, the queue, the first error and the cancel flag under one lock.
 * Flush is a coroutine that stops new requests and waits until all readbacks and encoders drain or
 * a timeout hits, while Dispose cancels whatever is unfinished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlbeTec
{
    // Every PNG is a tightly packed RGBA32 image written into the QA directory.
    public sealed class PortQaFrameCapture : IDisposable
    {
        /// <summary>
        /// Guards every mutable field below, because the main thread, readback callbacks and
        /// encoder threads all read and write them.
        /// </summary>
        private readonly object gate = new object();
        private readonly string directory;
        private readonly int mainThread;
        private readonly int maxCaptures;
        private readonly float timeoutSeconds;
        private readonly Queue<Frame> queue = new Queue<Frame>();
        /// <summary>
        /// Comparison ignores case, so "Shot.png" and "shot.png" count as the same path and the
        /// second request is rejected.
        /// </summary>
        private readonly HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly SynchronizationContext mainContext;
        private readonly bool flipReadbackRows;
        /// <summary>
        /// Requested counts accepted Capture calls, readbacks counts textures not yet released,
        /// workers counts scheduled encoder items and written counts PNGs saved.
        /// </summary>
        private int requested;
        private int written;
        private int readbacks;
        private int workers;
        private bool sealedRequests;
        private bool cancelled;
        private bool finished;
        /// <summary>
        /// Holds the first failure only; later messages are dropped in Fail and wherever error is
        /// set directly.
        /// </summary>
        private string error;

        public int Requested { get { lock (gate) return requested; } }
        public int Written { get { lock (gate) return written; } }
        public string Error { get { lock (gate) return error; } }
        public bool Finished { get { lock (gate) return finished; } }
        /// <summary>
        /// For example, with 3 requested, 3 written, readbacks and workers at 0, Flush finished and
        /// no error, this is true; any shortfall makes it false.
        /// </summary>
        public bool Succeeded { get { lock (gate) return finished && error == null && requested > 0 && written == requested && readbacks == 0 && workers == 0; } }

        public PortQaFrameCapture(string qaDirectory, int maxCaptures = 12, float timeoutSeconds = 30f)
        {
            if (string.IsNullOrWhiteSpace(qaDirectory))
                throw new ArgumentException("QA directory is required.", "qaDirectory");
            if (maxCaptures < 1 || maxCaptures > 12)
                throw new ArgumentOutOfRangeException("maxCaptures");
            if (float.IsNaN(timeoutSeconds) || float.IsInfinity(timeoutSeconds) || timeoutSeconds <= 0f || timeoutSeconds > 120f)
                throw new ArgumentOutOfRangeException("timeoutSeconds");
            // Trailing separators are trimmed so the string matches what Path.GetDirectoryName
            // returns in ResolvePath.
            directory = Path.GetFullPath(qaDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Directory.Exists(directory))
                throw new DirectoryNotFoundException(directory);
            RejectLinks(directory);
            mainThread = Thread.CurrentThread.ManagedThreadId;
            // Kept so that readback callbacks arriving on another thread can post texture cleanup
            // back to the main thread.
            mainContext = SynchronizationContext.Current ?? throw new InvalidOperationException("Construct QA capture on Unity's main thread.");
            // Readback rows are flipped before encoding on graphics APIs whose texture origin is at the top.
            flipReadbackRows = SystemInfo.graphicsUVStartsAtTop;
            this.maxCaptures = maxCaptures;
            this.timeoutSeconds = timeoutSeconds;
        }

        // Call only on Unity's main thread. Readback, GPU wait, and PNG
        // encoding all happen off this stack.
        public bool Capture(string path)
        {
            RequireMainThread();
            RenderTexture target = null;
            // Set once the counters are bumped, so the catch undoes readbacks only for a request
            // that really counted one.
            bool accounted = false;
            try
            {
                string fullPath = ResolvePath(path);
                int width = Screen.width;
                int height = Screen.height;
                if (width <= 0 || height <= 0 || width > 8192 || height > 8192)
                    throw new InvalidOperationException("Invalid QA capture dimensions.");
                if (!SystemInfo.supportsAsyncGPUReadback)
                    throw new NotSupportedException("Async GPU readback is unavailable.");
                lock (gate)
                {
                    // Another thread may have set error, so the closed or failed state is read
                    // under the lock.
                    if (sealedRequests || cancelled || error != null)
                        throw new InvalidOperationException("QA capture is closed or failed.");
                    // Limits accepted requests, not written files; a request that fails later
                    // still uses up a slot.
                    if (requested >= maxCaptures)
                        throw new InvalidOperationException("QA capture request limit exceeded.");
                    // The path stays in the set even if a later step fails, so it can't be
                    // requested again.
                    if (!paths.Add(fullPath))
                        throw new InvalidOperationException("Duplicate QA capture path.");
                    requested++;
                    readbacks++;
                    accounted = true;
                }
                target = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32) { name = "QA frame readback" };
                if (!target.Create())
                    throw new InvalidOperationException("QA render texture allocation failed.");
                ScreenCapture.CaptureScreenshotIntoRenderTexture(target);
                // A separate local is needed because the lambda captures variables, and target is
                // set to null just below.
                RenderTexture ownedTarget = target;
                AsyncGPUReadback.Request(target, 0, TextureFormat.RGBA32,
                    (AsyncGPUReadbackRequest request) => ReadbackCompleted(request, ownedTarget, fullPath, width, height));
                // With target null, the catch can't release a texture the callback will release.
                target = null; // The completion callback owns destruction.
            }
            catch (Exception ex)
            {
                Fail(ex.Message);
                if (target != null) ReleaseTexture(target);
                if (accounted)
                    lock (gate) readbacks--; // Never queued; callback was not registered.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs when the GPU readback completes, on the main thread or another thread. Its finally
        /// always releases the texture and decrements readbacks, even on error or cancel, so Flush
        /// never waits on a lost readback.
        /// </summary>
        private void ReadbackCompleted(AsyncGPUReadbackRequest request, RenderTexture target, string path, int width, int height)
        {
            try
            {
                if (request.hasError)
                    throw new InvalidOperationException("GPU readback failed: " + Path.GetFileName(path));
                bool shouldEncode;
                // Skips copying pixels that would only be thrown away once the batch is cancelled
                // or failed.
                lock (gate) shouldEncode = !cancelled && error == null;
                if (shouldEncode)
                {
                    NativeArray<byte> data = request.GetData<byte>();
                    // Checked multiply; 1920×1080 needs 8,294,400 bytes, and the 8192 limit keeps
                    // the largest case at 268,435,456, within int.
                    if (data.Length != checked(width * height * 4))
                        throw new InvalidOperationException("Unexpected RGBA32 readback size.");
                    // The managed copy outlives the request and is handed to a thread-pool
                    // encoder.
                    byte[] pixels = new byte[data.Length];
                    data.CopyTo(pixels);
                    lock (gate)
                    {
                        // Checked again because a failure or cancel may have landed while the
                        // pixels were copied.
                        if (!cancelled && error == null)
                        {
                            queue.Enqueue(new Frame { path = path, width = width, height = height, pixels = pixels });
                            StartWorkersLocked();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Fail(ex.Message);
            }
            finally
            {
                // Unity object release and destruction must run on the main thread, so an
                // off-thread callback posts the cleanup.
                if (Thread.CurrentThread.ManagedThreadId == mainThread)
                    CompleteReadback(target);
                else
                    mainContext.Post(_ => CompleteReadback(target), null);
            }
        }

        /// <summary>
        /// readbacks is decremented in finally, so a failed release still lets Flush finish.
        /// </summary>
        private void CompleteReadback(RenderTexture target)
        {
            try { ReleaseTexture(target); }
            catch (Exception ex) { Fail("Render texture cleanup failed: " + ex.Message); }
            finally { lock (gate) readbacks--; }
        }

        private static void ReleaseTexture(RenderTexture target)
        {
            target.Release();
            UnityEngine.Object.Destroy(target);
        }

        // Assumes gate is held. At most two workers.
        // Incremental scheduling keeps an exception before thread two from orphaning queued readback.
        private void StartWorkersLocked()
        {
            // Starts a worker only while frames outnumber workers: 1 frame and 0 workers starts
            // one; 1 frame and 1 worker starts none; 3 frames and 1 worker starts a second, then
            // stops at 2. Each worker drains the queue in a loop.
            while (workers < 2 && queue.Count > workers)
            {
                workers++;
                try
                {
                    if (!ThreadPool.QueueUserWorkItem(_ => EncodeQueuedFrames()))
                        throw new InvalidOperationException("Could not queue PNG encoder.");
                }
                catch
                {
                    // Undoes the increment so workers matches the items really scheduled before
                    // the exception reaches the caller.
                    workers--;
                    throw;
                }
            }
        }

        private void EncodeQueuedFrames()
        {
            try
            {
                while (true)
                {
                    Frame frame;
                    lock (gate)
                    {
                        // Ends the worker when the batch is stopped or the queue is empty.
                        if (cancelled || error != null || queue.Count == 0)
                            return;
                        frame = queue.Dequeue();
                    }
                    if (flipReadbackRows)
                        ReverseRows(frame.pixels, frame.width, frame.height);
                    byte[] png = ImageConversion.EncodeArrayToPNG(frame.pixels,
                        UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm,
                        (uint)frame.width, (uint)frame.height, (uint)(frame.width * 4));
                    if (png == null || png.Length == 0)
                        throw new InvalidOperationException("PNG encoder returned no bytes.");
                    // Checked again after encoding, which can be slow, so nothing is written after
                    // a timeout or another worker's failure.
                    lock (gate)
                        if (cancelled || error != null)
                            return;
                    // The return value is ignored; the call only repeats the directory and link
                    // checks on the stored full path.
                    ResolvePath(frame.path); // Catch a junction appearing after request validation.
                    File.WriteAllBytes(frame.path, png);
                    // Counted only after the write succeeds.
                    lock (gate) written++;
                }
            }
            catch (Exception ex) { Fail("PNG write failed: " + ex.Message); }
            finally
            {
                lock (gate)
                {
                    // When frames remain, this worker's exit starts a replacement; a scheduling
                    // failure sets error directly because the lock is already held.
                    workers--;
                    if (cancelled || error != null)
                        queue.Clear();
                    else if (queue.Count > 0)
                    {
                        try { StartWorkersLocked(); }
                        catch (Exception ex)
                        {
                            error = "PNG scheduling failed: " + ex.Message;
                            queue.Clear();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Swaps row pairs from the outside in, so with height 3 rows 0 and 2 trade places and row
        /// 1 stays put.
        /// </summary>
        private static void ReverseRows(byte[] pixels, int width, int height)
        {
            int stride = checked(width * 4);
            byte[] row = new byte[stride];
            for (int forward = 0, backward = height - 1; forward < backward; forward++, backward--)
            {
                int a = forward * stride, b = backward * stride;
                Buffer.BlockCopy(pixels, a, row, 0, stride);
                Buffer.BlockCopy(pixels, b, pixels, a, stride);
                Buffer.BlockCopy(row, 0, pixels, b, stride);
            }
        }

        /// <summary>
        /// Must run as a coroutine on the main thread; it checks once per yielded frame. The
        /// timeout counts from the start of Flush, not from any capture.
        /// </summary>
        public IEnumerator Flush()
        {
            RequireMainThread();
            lock (gate) sealedRequests = true;
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                lock (gate)
                {
                    if (finished) break;
                    if (readbacks == 0 && workers == 0 && queue.Count == 0)
                    {
                        // An empty batch or fewer files written than requested counts as failure.
                        if (error == null && (requested == 0 || written != requested))
                            error = "QA capture count mismatch or empty batch.";
                        finished = true;
                        break;
                    }
                    if (watch.Elapsed.TotalSeconds >= timeoutSeconds)
                    {
                        if (error == null) error = "QA capture flush timed out.";
                        // Cancelling stops the encoders; pending readbacks still release their
                        // textures and decrement readbacks.
                        cancelled = true;
                        queue.Clear();
                        finished = true;
                        break;
                    }
                }
                yield return null;
            }
        }

        /// <summary>
        /// Does nothing once finished. Otherwise it marks the batch cancelled and failed without
        /// waiting; callbacks still release their textures.
        /// </summary>
        public void Dispose()
        {
            RequireMainThread();
            lock (gate)
            {
                sealedRequests = true;
                if (finished) return;
                cancelled = true;
                queue.Clear();
                finished = true;
                if (error == null) error = "QA capture disposed before Flush completed.";
            }
        }

        /// <summary>
        /// A relative path is joined to the directory; any result, rooted or not, must sit directly
        /// in that directory with a .png extension. "a.png" passes, while "sub/a.png" fails because
        /// its parent differs.
        /// </summary>
        private string ResolvePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("QA PNG path is required.");
            string full = Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(directory, path));
            if (!string.Equals(Path.GetDirectoryName(full), directory, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetExtension(full), ".png", StringComparison.OrdinalIgnoreCase)
                || Path.GetFileName(full).IndexOf(':') >= 0)
                throw new InvalidOperationException("QA PNG must be a direct child of the allowed directory.");
            // The directory is checked again on each call, since it could become a link after
            // construction.
            RejectLinks(directory);
            // Only an existing file is checked, because reading attributes needs the path to
            // exist.
            if (File.Exists(full)) RejectLinks(full);
            return full;
        }

        private static void RejectLinks(string path)
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("QA capture paths must not be links.");
        }

        /// <summary>
        /// Keeps the first message and clears the queue, so pending frames are dropped and encoders
        /// stop at their next check.
        /// </summary>
        private void Fail(string message)
        {
            lock (gate)
            {
                if (error == null) error = message;
                queue.Clear();
            }
        }

        private void RequireMainThread()
        {
            if (Thread.CurrentThread.ManagedThreadId != mainThread)
                throw new InvalidOperationException("QA capture API requires Unity's main thread.");
        }

        /// <summary>
        /// One readback waiting in the queue to be encoded.
        /// </summary>
        private sealed class Frame
        {
            public string path;
            public int width;
            public int height;
            public byte[] pixels;
        }
    }
}
