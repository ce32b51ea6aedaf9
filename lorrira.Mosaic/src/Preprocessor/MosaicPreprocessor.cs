/*
 * Assigns database pictures to the tile positions of a mosaic. A subclass lays out the positions
 * through GetOptimizationData, and Process compares each position against every picture of the
 * used databases, keeping the picture whose average-colour bitmap gives the lowest noise against
 * that position's reference bitmap. Several worker threads share the work queue and two per-run
 * maps: dbItemUsed holds use counts for a use limit, and positions holds earlier placements for a
 * minimum spacing between equal pictures. Positions no picture fits are collected and retried in
 * up to five further rounds with shrinking spacing, the last with none. A preview that fills each
 * tile with the average input colour can be drawn before matching. SolveOptimizationData relies on
 * the maps that Process creates at its start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using lorrira.Mosaic.Database;
using lorrira.Mosaic.Licensing;
using lorrira.Mosaic.SmartCrop;
using lorrira.Utils.Graphics;
using lorrira.Utils.Localization;
using lorrira.Utils.Logging;
using lorrira.Utils.Progress;
using lorrira.Utils.Threading;
using lorrira.Utils.UI;
using SkiaSharp;

namespace lorrira.Mosaic.Preprocessor
{
    /// <summary>
    /// Base for concrete preprocessors, which decide only where tiles go, through
    /// GetOptimizationData. Matching, retry rounds and preview drawing are done here. Warnings go
    /// out through the MessageReporting event and are logged in some cases.
    /// </summary>
    public abstract class MosaicPreprocessor : IMosaicPreprocessor, IMessageReporting
    {
        #region ----- Member Variables -----

        /// <summary>
        /// Only its IgnoreExifData flag is read in this class, when the mask and the preview input
        /// are opened. Every other setting comes from the preprocessorConfig argument of each call.
        /// </summary>
        MosaicPreprocessorConfig config;

        /// <summary>
        /// Used for evaluate the distances between selected pictures
        /// </summary>
        protected Dictionary<int, List<SKPointI>> positions;

        /// <summary>
        /// Uses of every picture in the current run
        /// </summary>
        protected Dictionary<DatabaseItem, int> dbItemUsed;

        /// <summary>
        /// Guards positions, which workers read while they search and write when they adopt a tile.
        /// It is taken while holding the per-picture lock or renderDataLock.
        /// </summary>
        object positionsLock = new object();

        #endregion ----- Member Variables -----

        #region ----- Constructors -----

        /// <summary>
        /// The config given here is used only for opening image files. It need not be the object
        /// later passed to Process or GetPreviewBitmap.
        /// </summary>
        public MosaicPreprocessor(MosaicPreprocessorConfig config)
        {
            this.config = config;
        }

        #endregion ----- Constructors -----

        #region ----- Events -----

        /// <summary>
        /// In the shown code it is raised on the calling thread, because every warning is sent
        /// outside the worker threads.
        /// </summary>
        public event EventHandler<MessageReportingEventArgs>? MessageReporting;

        #endregion ----- Events -----

        #region ----- Properties -----

        /// <summary>
        /// Section name under which the localized keys, such as notEnoughTiles, notAllTilesFound
        /// and identifyTiles, are looked up.
        /// </summary>
        string ObjectName
        {
            get { return "Preprocessor"; }
        }

        #endregion ----- Properties -----

        #region ----- Methods -----

        /// <summary>
        /// Builds the positions as Process does and draws the preview from them without matching
        /// any picture. Each of the three steps runs only while no stop was requested, so a stop
        /// before the last step leaves the result null.
        /// </summary>
        public SKBitmap GetPreviewBitmap(MosaicPreprocessorConfig preprocessorConfig, IProgressManager? progressManager,
            IPreviewImageManager? previewManager)
        {
            SKBitmap? renderedPreviewBitmap = null;

            PostprocessorData? data = null;
            ThreadQueue<OptimizationData>? optimizationQueue = null;

            if (progressManager == null || !progressManager.IsTerminated)
                data = GetNewPostprocessorData(preprocessorConfig);

            if (progressManager == null || !progressManager.IsTerminated)
                optimizationQueue = GetOptimizationData(data, progressManager, previewManager);

            if (progressManager == null || !progressManager.IsTerminated)
                renderedPreviewBitmap = CreatePreviewPicture(preprocessorConfig, progressManager, optimizationQueue);

            return renderedPreviewBitmap;
        }

        /// <summary>
        /// Runs only position generation, including any filtering the subclass applies, and returns
        /// the number of positions. A stop before the queue exists gives 0.
        /// </summary>
        public int GetRealTileCount(MosaicPreprocessorConfig preprocessorConfig, IProgressManager? progressManager,
            IPreviewImageManager? previewManager)
        {
            PostprocessorData? data = null;
            ThreadQueue<OptimizationData>? optimizationQueue = null;

            if (progressManager == null || !progressManager.IsTerminated)
                data = GetNewPostprocessorData(preprocessorConfig);

            if (progressManager == null || !progressManager.IsTerminated)
                optimizationQueue = GetOptimizationData(data, progressManager, previewManager);

            return optimizationQueue?.Count ?? 0;
        }

        /// <summary>
        /// Full pipeline: positions, optional preview, capacity warning, one or two matching
        /// passes, then up to five retry rounds. After each stage a requested stop returns the data
        /// filled so far. It changes MaxTileUseCount on the passed config for a while and writes
        /// reduced MinTileEqualDistance values into it.
        /// </summary>
        public PostprocessorData Process(MosaicPreprocessorConfig preprocessorConfig, IProgressManager? progressManager,
            IPreviewImageManager? previewManager)
        {
            PostprocessorData postprocessorData = GetNewPostprocessorData(preprocessorConfig);
            // Placed positions and use counts are reset for each run; the spacing check and the
            // use limit in SolveOptimizationData read these maps, and all passes of one run share
            // them so spacing and use limit also apply across retry rounds.
            positions = new Dictionary<int, List<SKPointI>>();
            dbItemUsed = new Dictionary<DatabaseItem, int>();

            if (progressManager != null && progressManager.IsTerminated)
                return postprocessorData;

            ThreadQueue<OptimizationData> optimizationDataQueue = GetOptimizationData(postprocessorData, progressManager,
                previewManager);

            if (progressManager != null && progressManager.IsTerminated)
                return postprocessorData;

            // The preview is drawn from positions that have no picture yet, so it shows the layout
            // and the average input colours, not chosen pictures.
            HandlePreviewPicture(preprocessorConfig, optimizationDataQueue, progressManager, previewManager);

            if (progressManager != null && progressManager.IsTerminated)
                return postprocessorData;

            // This only warns. Matching still runs when there are more positions than the use
            // limit allows, and the surplus positions end up unfilled.
            CheckEnoughTiles(preprocessorConfig, optimizationDataQueue);

            // Positions for which no picture passed all checks go here. The retry rounds below
            // refill the work queue from it.
            ThreadQueue<OptimizationData> notFoundOptimizationDataQueue = new ThreadQueue<OptimizationData>(int.MaxValue, progressManager);

            if (preprocessorConfig.ForceUseAllTiles)
            {
                int maxTileUseCount = preprocessorConfig.MaxTileUseCount;
                // Each tile may be picked only once in this first pass, so every picture gets a
                // chance to be used before any is repeated; the configured limit is kept in
                // maxTileUseCount and restored right after this pass.
                preprocessorConfig.MaxTileUseCount = 1; // ensure that each tile is used at least ones

                // Total number of pictures across all used databases, compared with the number of
                // positions to tell whether every picture can appear.
                int dbCount = MosaicDatabase.GetDatabaseCount(preprocessorConfig.UsedDatabases);

                // Example: with 300 pictures and 200 positions, at most 200 pictures can be placed
                // once, so at least 100 stay out. The run continues after the warning.
                if (dbCount > optimizationDataQueue.Count)
                {
                    string message = LocalizationService.Instance.GetString(ObjectName, "notEnoughTilesToForceAll", optimizationDataQueue.Count, dbCount);
                    Logger.Log(LogType.ValueChecker, "MosaicPreprocessor", message);
                    OnMessageReporting(new MessageReportingEventArgs(IndependentMessageBoxIcon.Warning, message));
                }
                
                if (progressManager != null && progressManager.IsTerminated)
                    return postprocessorData;

                // First pass. With the limit at 1, each picture can fill at most one position.
                postprocessorData = SolveOptimizationData(postprocessorData, preprocessorConfig, optimizationDataQueue, notFoundOptimizationDataQueue, progressManager);
                // The limit is restored before the stop check, so an early return does not leave
                // it at 1 on the config.
                preprocessorConfig.MaxTileUseCount = maxTileUseCount;

                if (progressManager != null && progressManager.IsTerminated)
                    return postprocessorData;

                if (notFoundOptimizationDataQueue.Count > 0)
                {
                    // Leftover positions become the new work queue, so the second pass retries
                    // only the positions the first pass could not fill, now with the original use
                    // limit. Its uses are counted anew, so a picture may get one use more than the
                    // limit, as CheckEnoughTiles allows for.
                    optimizationDataQueue.Clear();

                    while (notFoundOptimizationDataQueue.Count > 0)
                    {
                        OptimizationData optimizationData = notFoundOptimizationDataQueue.Dequeue();
                        optimizationDataQueue.Enqueue(optimizationData);
                    }

                    notFoundOptimizationDataQueue.Clear();
                    // Clearing removes every key. SolveOptimizationData adds each picture back
                    // with count zero through TryAdd before it searches.
                    dbItemUsed.Clear();

                    // Second pass over the leftovers. Whatever it still cannot place stays in
                    // notFoundOptimizationDataQueue for the retry loop.
                    postprocessorData = SolveOptimizationData(postprocessorData, preprocessorConfig, optimizationDataQueue, notFoundOptimizationDataQueue, progressManager);
                }
            }
            else
                postprocessorData = SolveOptimizationData(postprocessorData, preprocessorConfig, optimizationDataQueue, notFoundOptimizationDataQueue, progressManager);

            if (progressManager != null && progressManager.IsTerminated)
                return postprocessorData;

            // If all tiles were programmable, there are not more interation cycles done.
            for (int i = 0; i < 5; i++)
            {
                // Each round moves the leftovers back into the work queue and matches them again
                // with a smaller spacing. The use limit and the counts gathered so far stay as
                // they are, so a position blocked only by use counts stays unfilled.
                if (notFoundOptimizationDataQueue.Count > 0)
                {
                    // yet tile positions has not determined 
                    string message = LocalizationService.Instance.GetString(ObjectName, "notAllTilesFound", notFoundOptimizationDataQueue.Count);
                    Logger.Log(LogType.ValueChecker, "MosaicPreprocessor", message);
                    OnMessageReporting(new MessageReportingEventArgs(IndependentMessageBoxIcon.Warning, message));
                    // The leftovers become the whole work queue, so each round searches only for
                    // positions still unfilled.
                    optimizationDataQueue.Clear();

                    while (notFoundOptimizationDataQueue.Count > 0)
                    {
                        OptimizationData optimizationData = notFoundOptimizationDataQueue.Dequeue();
                        optimizationDataQueue.Enqueue(optimizationData);
                    }

                    notFoundOptimizationDataQueue.Clear();
                    // Zero turns the spacing check off, which is what the fifth round uses. Rounds
                    // one to four take three quarters of the current value and store it back, so
                    // the reductions compound and truncate: 100 becomes 75, 56, 42, 31 and then 0,
                    // provided every round has leftovers.
                    int minTileEqualDistance = 0;

                    if (i < 4)
                        //other tiles should has a less restricted distance 
                        minTileEqualDistance = (int)(preprocessorConfig.MinTileEqualDistance * 3.0 / 4.0);

                    Logger.Log(LogType.Information, "MosaicPreprocessor",
                        $"Try to find suitable pictures for {optimizationDataQueue.Count} missing tiles. MinTileEqualDistance: old:{preprocessorConfig.MinTileEqualDistance} new:{minTileEqualDistance}");
                    preprocessorConfig.MinTileEqualDistance = minTileEqualDistance;

                    // try to find suitable tiles for the rest tiles
                    postprocessorData = SolveOptimizationData(postprocessorData, preprocessorConfig, optimizationDataQueue, notFoundOptimizationDataQueue, progressManager);
                }
            }

            // Positions still unfilled after the last round are not in RenderInformation.
            return postprocessorData;
        }

        /// <summary>
        /// Each preprocessor supplies its positions together with their reference bitmaps. Matching
        /// dequeues the returned queue, and the preview reads it through ToArray.
        /// </summary>
        protected abstract ThreadQueue<OptimizationData> GetOptimizationData(PostprocessorData renderData,
            IProgressManager? progressManager, IPreviewImageManager? previewManager);

        /// <summary>
        /// Drops positions whose area is not pure white in the mask image, mapped from output size
        /// to mask size. The list is changed in place and the same list is returned. Without a mask
        /// file it is returned unchanged.
        /// </summary>
        protected List<OptimizationData> GetMaskedOptimizationData(PostprocessorData renderData,
            List<OptimizationData> optimizationDataList)
        {
            //optimization data. Allows to avoid wallpaper generation tiles in masked areas.
            if (File.Exists(renderData.InputMaskName))
            {
                SKBitmap maskBitmap = BitmapExtension.Open(renderData.InputMaskName, this.config.IgnoreExifData);

                // Output pixels per mask pixel on each axis. Example: output width 2000 over mask
                // width 500 gives 4, so a tile at X 400 with width 100 maps to mask X 100 with
                // width 25.
                double xScaling = (double)renderData.OutputSize.Width / maskBitmap.Width;
                double yScaling = (double)renderData.OutputSize.Height / maskBitmap.Height;

                // Walking backwards keeps the indices of entries not yet visited valid when
                // RemoveAt shifts the list.
                for (int j = optimizationDataList.Count - 1; j >= 0; j--)
                {
                    RenderInfo currentRenderInfo = optimizationDataList[j].RenderInfo;

                    SKRectI rectI = MySkiaExtensions.ToSKRect((int)(currentRenderInfo.Position.X / xScaling),
                        (int)(currentRenderInfo.Position.Y / yScaling),
                        (int)(currentRenderInfo.Size.Width / xScaling),
                        (int)(currentRenderInfo.Size.Height / yScaling));

                    // A tile is kept only when red, green and blue of the averaged mask area are
                    // each exactly 255. Alpha is not looked at.
                    SKColor avgColor = maskBitmap.GetBitmapRect(rectI).GetAverageColor();

                    // If masked then a tile shouldn't be placed there
                    if (avgColor.Red != 255 || avgColor.Green != 255 || avgColor.Blue != 255)
                        optimizationDataList.RemoveAt(j);
                }
            }

            return optimizationDataList;
        }

        /// <summary>
        /// The delegate is copied to a local before the null check, so a handler removed on another
        /// thread in between does not lead to invoking null.
        /// </summary>
        protected virtual void OnMessageReporting(MessageReportingEventArgs e)
        {
            EventHandler<MessageReportingEventArgs>? handler = MessageReporting;

            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Matches every queued position against every picture, using ThreadDefines.ThreadCount
        /// threads, and returns postprocessorData with the adopted RenderInfo entries added. A
        /// candidate must be below the use limit, farther than MinTileEqualDistance from its
        /// earlier placements and accepted by AcceptsRatio. Among those, the one with the lowest
        /// Compare noise wins. Unfilled positions go to notFoundOptimizationDataQueue, which is
        /// emptied on entry.
        /// </summary>
        protected virtual PostprocessorData SolveOptimizationData(PostprocessorData postprocessorData,
           MosaicPreprocessorConfig preprocessorConfig, ThreadQueue<OptimizationData> optimizationDataQueue,
           ThreadQueue<OptimizationData> notFoundOptimizationDataQueue, IProgressManager? progressManager)
        {
            notFoundOptimizationDataQueue.Clear();
            // Serializes the final recheck and adoption, so two threads cannot both adopt a
            // picture against the same out-of-date positions and counts.
            object renderDataLock = new object();

            // The total is the queue length. A position reports progress once, when it is adopted
            // or moved to the not-found queue, and not when it is re-queued.
            if (progressManager != null)
                progressManager.InitStart(LocalizationService.Instance.GetString(ObjectName, "identifyTiles", optimizationDataQueue.Count, MosaicDatabase.GetDatabaseCount(preprocessorConfig.UsedDatabases)), optimizationDataQueue.Count);

            // avgCache holds a picture's average-colour bitmap for each rotation step and crop
            // ratio. refCache holds a position's reference bitmap scaled to a given width and
            // height. All workers share both, and they are cleared after the pass.
            CacheList<SKBitmap> avgCache = new CacheList<SKBitmap>();
            CacheList<SKBitmap> refCache = new CacheList<SKBitmap>();

            // Guards the increments and decrements of dbItemUsed made by the workers.
            object dbItemUsedLock = new object();
            // Usage count for every picture; pictures not counted yet in this run start at zero.
            for (int dbIndex = 0; dbIndex < preprocessorConfig.UsedDatabases.Count; dbIndex++)
            {
                MosaicDatabase database = preprocessorConfig.UsedDatabases[dbIndex];

#pragma warning disable CA1062 // Validate arguments of public methods
                for (int dbItemIndex = 0; dbItemIndex < database.Items.Count; dbItemIndex++)
#pragma warning restore CA1062 // Validate arguments of public methods
                {
                    DatabaseItem dbItem = database.Items[dbItemIndex];
#pragma warning disable CA1062 // Validate arguments of public methods
                    // TryAdd leaves existing entries untouched, so in retry rounds a picture keeps
                    // the uses it gathered in earlier passes of the same run.
                    dbItemUsed.TryAdd(dbItem, 0);
#pragma warning restore CA1062 // Validate arguments of public methods
                }
            }

            // Each worker body runs inside failure.Guard. The loop condition checks HasFailed, so
            // once a failure is flagged the other workers stop taking positions. ThrowIfFailed is
            // called only after every thread has joined.
            WorkerFailure failure = new WorkerFailure(progressManager);
            List<Thread> solveThreads = new List<Thread>();

            for (int i = 0; i < ThreadDefines.ThreadCount; i++)
            {
                solveThreads.Add(new Thread(failure.Guard(delegate 
                {
                    // All workers check the count and dequeue in two separate steps on the shared
                    // queue, and the dequeued value is null-checked before use.
                    while (optimizationDataQueue.Count > 0 && !failure.HasFailed && (progressManager == null || !progressManager.IsTerminated))
                    {
                        // Best result for this position. The indices stay -1 until a candidate
                        // passes every check, and the test after the picture loops relies on that.
                        double currentLowestNoise = double.MaxValue;
                        DatabaseItem currentDatabaseItem = null;
                        int currentDatabaseItemIndex = -1;
                        int currentDatabaseIndex = -1;
                        OptimizationData? optimizationData = optimizationDataQueue.Dequeue();

                        if (optimizationData != null)
                        {
                            //Does he find a suitable tile. Every tile must be looked at individually.
                            for (int dbIndex = 0; dbIndex < preprocessorConfig.UsedDatabases.Count; dbIndex++)
                            {
                                MosaicDatabase database = preprocessorConfig.UsedDatabases[dbIndex];

                                for (int dbItemIndex = 0; dbItemIndex < database.Items.Count; dbItemIndex++)
                                {
                                    DatabaseItem itemDbItem = database.Items[dbItemIndex];

                                    // Threads working on different positions take turns on the
                                    // same picture, so its distance check, count read and cache
                                    // access happen together.
                                    lock (itemDbItem)
                                    {
                                        double shortestDistance = double.MaxValue;

                                        // With a spacing of zero the distance stays MaxValue,
                                        // which passes the check below. A picture that has no
                                        // placements gives NaN, which passes as well.
                                        if (preprocessorConfig.MinTileEqualDistance > 0)
                                            lock (positionsLock)
                                                shortestDistance = GetShortestDistance(itemDbItem, optimizationData.RenderInfo.Position, positions);

                                        // Strictly below the limit, because the count also holds
                                        // reservations from other threads' searches that are still
                                        // running. A picture reserved up to the limit is skipped.
                                        if (dbItemUsed[itemDbItem] < preprocessorConfig.MaxTileUseCount)
                                        {
                                            if (double.IsNaN(shortestDistance) || shortestDistance > preprocessorConfig.MinTileEqualDistance)
                                            {
                                                // Pictures whose size ratio the config rejects for
                                                // this tile size are skipped before any bitmap work.
                                                if (preprocessorConfig.AcceptsRatio(optimizationData.RenderInfo.Size, itemDbItem.BitmapStorage.Size))
                                                {
                                                    // The angle is cut toward zero to a multiple of 3,
                                                    // so nearby angles share one cached bitmap. For
                                                    // example, 7.5 becomes 6 and -7.5 becomes -6.
                                                    float angle = ((int)(optimizationData.RenderInfo.Angle / 3d) * 3);
                                                    // A crop ratio of 0 marks an uncropped tile and
                                                    // keeps its cache entries apart from cropped ones.
                                                    double cropRatio = optimizationData.RenderInfo.CropTile
                                                        ? optimizationData.RenderInfo.PictureFormat.AspectRatio
                                                        : 0;

                                                    // LockGet and the Unlock in the finally block must
                                                    // use the same key. Because angle and cropRatio are
                                                    // part of the key, one picture can have several
                                                    // cached variants.
                                                    SKBitmap avgBitmap = avgCache.LockGet(itemDbItem, angle, cropRatio);
                                                    bool refLocked = false;
                                                    double tileNoise;

                                                    try
                                                    {
                                                        if (avgBitmap == null)
                                                        {
                                                            // Rotation is applied before cropping, and the crop
                                                            // anchor comes from GetCropCenter, so a focus point
                                                            // changes which part of the average-colour bitmap is
                                                            // compared.
                                                            avgBitmap = itemDbItem.AverageColors.ToBitmap();

                                                            if (angle != 0)
                                                            {
                                                                avgBitmap = avgBitmap.Rotate(angle);
                                                            }

                                                            if (optimizationData.RenderInfo.CropTile)
                                                            {
                                                                var (xAnchor, yAnchor) = GetCropCenter(preprocessorConfig, itemDbItem, optimizationData.RenderInfo);
                                                                avgBitmap = avgBitmap.Crop(optimizationData.RenderInfo.PictureFormat, xAnchor, yAnchor);
                                                            }
                                                            avgCache.Cache(avgBitmap, itemDbItem, angle, cropRatio);
                                                        }

                                                        // The reference bitmap is scaled to the candidate's
                                                        // bitmap size before Compare. Its cache key includes
                                                        // that width and height, so pictures with the same
                                                        // resulting size reuse it.
                                                        SKBitmap refBitmap = refCache.LockGet(optimizationData, avgBitmap.Width, avgBitmap.Height);
                                                        // Set only after LockGet returns, so the finally
                                                        // block unlocks refCache only when it was locked.
                                                        refLocked = true;

                                                        if (refBitmap == null)
                                                        {
                                                            refBitmap = optimizationData.ReferenceBitmap.Resize(avgBitmap.GetSize(), !optimizationData.RenderInfo.CropTile);
                                                            refCache.Cache(refBitmap, optimizationData, avgBitmap.Width, avgBitmap.Height);
                                                        }

                                                        // Compare also receives the best noise found so far
                                                        // for this position.
                                                        tileNoise = avgBitmap.Compare(refBitmap, currentLowestNoise);
                                                    }
                                                    finally
                                                    {
                                                        avgCache.Unlock(itemDbItem, angle, cropRatio);
                                                        if (refLocked)
                                                            refCache.Unlock(optimizationData, avgBitmap.Width, avgBitmap.Height);
                                                    }

                                                    // Find best tile
                                                    if (tileNoise < currentLowestNoise)
                                                    {
                                                        // The previous best's reservation is released and
                                                        // the new best's is taken. A thread therefore holds
                                                        // at most one reservation per position, and other
                                                        // threads see it in their limit checks.
                                                        currentLowestNoise = tileNoise;
                                                        if (currentDatabaseItem != null)
                                                        {
                                                            lock (dbItemUsedLock)
                                                                dbItemUsed[currentDatabaseItem]--;
                                                        }

                                                        currentDatabaseItem = itemDbItem;

                                                        lock (dbItemUsedLock)
                                                            dbItemUsed[currentDatabaseItem]++;

                                                        // The indices point into UsedDatabases and that
                                                        // database's Items, and they are written into
                                                        // RenderInfo on adoption.
                                                        currentDatabaseItemIndex = dbItemIndex;
                                                        currentDatabaseIndex = dbIndex;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Both indices are set together, so this holds exactly when some
                            // candidate passed every check.
                            if (currentDatabaseIndex >= 0 && currentDatabaseItemIndex >= 0)
                            {
                                // Tile found
                                lock (renderDataLock)
                                {
                                    // Other threads may have placed the same picture nearby since
                                    // the search, so spacing is measured again against the current
                                    // positions. The use check that follows uses <= because the
                                    // count already holds this thread's own reservation: with
                                    // limit 2 and count 2 the tile is still allowed.
                                    double shortestDistance = double.MaxValue;

                                    // Recheck if the shortest Distance is still conform
                                    if (preprocessorConfig.MinTileEqualDistance > 0)
                                        lock (positionsLock)
                                            shortestDistance = GetShortestDistance(currentDatabaseItem, optimizationData.RenderInfo.Position, positions);

                                    // Compare current distance in progress iteration with current iteration state
                                    if (dbItemUsed[currentDatabaseItem] <= preprocessorConfig.MaxTileUseCount)
                                    {
                                        // On failure the reservation made during the search is
                                        // handed back, and the position goes back into the queue
                                        // to be searched again.
                                        if (double.IsNaN(shortestDistance) || shortestDistance > preprocessorConfig.MinTileEqualDistance)
                                        {
                                            // All conditions are still met so the tile can be adopted.
                                            optimizationData.RenderInfo.DatabaseIndex = currentDatabaseIndex;
                                            // DatabaseIndex refers to UsedDatabases, which has the
                                            // same order as DataBaseFileNames filled by
                                            // GetNewPostprocessorData.
                                            optimizationData.RenderInfo.DatabaseItemIndex = currentDatabaseItemIndex;

                                            // local cropping area
                                            if (optimizationData.RenderInfo.CropTile)
                                            {
                                                // The crop centre is worked out the same way as for
                                                // the bitmap that was scored, so the stored crop
                                                // matches the comparison.
                                                var (xAnchor, yAnchor) = GetCropCenter(preprocessorConfig, currentDatabaseItem, optimizationData.RenderInfo);
                                                optimizationData.RenderInfo.CropCenterX = xAnchor;
                                                optimizationData.RenderInfo.CropCenterY = yAnchor;
                                            }
                                            optimizationData.RenderInfo.Database = preprocessorConfig.UsedDatabases[currentDatabaseIndex];

                                            // Entries are keyed by a hash code, and
                                            // GetShortestDistance looks them up by the picture's
                                            // GetHashCode. A key's list is created on its first
                                            // placement.
                                            lock (positionsLock)
                                            {
                                                // Add the position to the evaluation for distance checking
                                                if (!positions.ContainsKey(optimizationData.RenderInfo.DatabaseItem.GetHashCode()))
                                                    positions.Add(optimizationData.RenderInfo.DatabaseItem.GetHashCode(), new List<SKPointI>());

                                                positions[optimizationData.RenderInfo.DatabaseItem.GetHashCode()].Add(optimizationData.RenderInfo.Position);
                                            }

                                            // Inserting at index 0 puts each newly adopted tile
                                            // first, so the list ends up in reverse order of
                                            // adoption.
                                            postprocessorData.RenderInformation.Insert(0, optimizationData.RenderInfo);

                                            if (progressManager != null)
                                                progressManager.Progress();
                                        }
                                        else
                                        {
                                            lock (dbItemUsedLock)
                                                dbItemUsed[currentDatabaseItem]--;
                                            optimizationDataQueue.Enqueue(optimizationData); // take a less restricted tile later
                                        }
                                    }
                                    else
                                    {
                                        // Reached when other threads pushed the count past the
                                        // limit while this one searched. The position is searched
                                        // again in this same pass.
                                        lock (dbItemUsedLock)
                                            dbItemUsed[currentDatabaseItem]--;
                                        optimizationDataQueue.Enqueue(optimizationData); // take an less restricted tile later
                                    }
                                }
                            }
                            else
                            {
                                // No picture passed the checks, so the position is not searched
                                // again in this pass and goes back to Process for the next round.
                                notFoundOptimizationDataQueue.Enqueue(optimizationData);

                                if (progressManager != null)
                                    progressManager.Progress();
                            }
                        }
                    }
                })));
            }

            optimizationDataQueue.DoneEnqueueing();
            foreach (Thread solveThread in solveThreads)
            {
                solveThread.Start();
            }
            optimizationDataQueue.DoneEnqueueing();

            // All workers are joined before ThrowIfFailed and before the caches are cleared, so no
            // worker still holds a cache entry when they are emptied.
            foreach (Thread solveThread in solveThreads)
            {
                solveThread.Join();
            }

            failure.ThrowIfFailed();

            if (progressManager != null)
                progressManager.End();

            // After a stop the caches are left as they are.
            if (progressManager == null || !progressManager.IsTerminated)
            {
                refCache.Clear(progressManager, strong: true);
                avgCache.Clear(progressManager, strong: false);
            }

            return postprocessorData;
        }

        /// <summary>
        /// Warns when positions outnumber pictures times the use limit. Under ForceUseAllTiles the
        /// limit is raised by one, because the second pass counts uses again from zero after the
        /// single use of the first pass.
        /// </summary>
        private void CheckEnoughTiles(MosaicPreprocessorConfig preprocessorConfig, ThreadQueue<OptimizationData> optimizationDataQueue)
        {
            //Check whether enough images are available for the calculation
            int maxTileUseCount = preprocessorConfig.MaxTileUseCount;

            if (preprocessorConfig.ForceUseAllTiles)
                maxTileUseCount++;

            int dbCount = MosaicDatabase.GetDatabaseCount(preprocessorConfig.UsedDatabases);
            int tileCount = optimizationDataQueue.Count;

            // Example: 50 pictures and limit 2 with ForceUseAllTiles give 3 and room for 150. 200
            // positions trigger the warning, whose last argument is 200 / 3 = 66.
            if (tileCount > dbCount * maxTileUseCount)
            {
                string message = LocalizationService.Instance.GetString(ObjectName, "notEnoughTiles", tileCount, maxTileUseCount, dbCount, tileCount / maxTileUseCount);
                OnMessageReporting(new MessageReportingEventArgs(IndependentMessageBoxIcon.Warning, message));
            }
        }

        /// <summary>
        /// Draws a preview at PreviewResolution in which each position shows the average input
        /// colour of its area, without choosing any picture.
        /// </summary>
        private SKBitmap CreatePreviewPicture(MosaicPreprocessorConfig preprocessorConfig, IProgressManager? progressManager,
            ThreadQueue<OptimizationData> optimizationDataQueue)
        {
            if (progressManager != null)
                progressManager.InitStart(LocalizationService.Instance.GetString(ObjectName, "creatingPreview"), optimizationDataQueue.Count);

            // Two copies are opened: originalBitmap is only sampled and renderBitmap is drawn on,
            // so colours are never averaged from tiles already drawn.
            SKBitmap originalBitmap = BitmapExtension.Open(preprocessorConfig.InputName, this.config.IgnoreExifData);
            SKBitmap renderBitmap = BitmapExtension.Open(preprocessorConfig.InputName, this.config.IgnoreExifData);
            originalBitmap = originalBitmap.Resize(preprocessorConfig.PreviewResolution);
            renderBitmap = renderBitmap.Resize(preprocessorConfig.PreviewResolution);

            // Factor from preview pixels to mosaic pixels. Positions and sizes are divided by it
            // to place tiles on the preview.
            double scaling = BitmapExtension.GetScaling(renderBitmap.GetSize(), preprocessorConfig.MosaicResolution);
            int centerXOffset = 0, centerYOffset = 0;

            // Only the classic layout is centred: its tiles' extent at preview scale is measured
            // and shifted by half the unused margin. For example, a preview 800 wide with tiles
            // ending at 780 gives an X offset of 10. The type must match exactly, so a type
            // derived from it is not centred.
            if (this.GetType() == typeof(Classic.ClassicPreprocessor))
            {
                int imageMaxX = 0, imageMaxY = 0;

                foreach (OptimizationData data in optimizationDataQueue.ToArray())
                {
                    int endY = (int)(data.RenderInfo.Position.Y / scaling) + (int)(data.RenderInfo.Size.Height / scaling);
                    int endX = (int)(data.RenderInfo.Position.X / scaling) + (int)(data.RenderInfo.Size.Width / scaling);

                    if (endY > imageMaxY) imageMaxY = endY;
                    if (endX > imageMaxX) imageMaxX = endX;
                }

                centerXOffset = (renderBitmap.Width - imageMaxX) / 2;
                centerYOffset = (renderBitmap.Height - imageMaxY) / 2;
            }

            foreach (OptimizationData optimizationData in optimizationDataQueue.ToArray())
            {
                if (progressManager != null)
                {
                    if (progressManager.IsTerminated)
                        break;

                    progressManager.Progress();
                }

                SKRectI position = MySkiaExtensions.ToSKRect(
                    (int)(centerXOffset + optimizationData.RenderInfo.Position.X / scaling),
                    (int)(centerYOffset + optimizationData.RenderInfo.Position.Y / scaling),
                    (int)(optimizationData.RenderInfo.Size.Width / scaling),
                    (int)(optimizationData.RenderInfo.Size.Height / scaling));

                SKBitmap bitmap = originalBitmap.GetBitmapRect(position);
                // Each tile becomes a flat fill of its area's average colour with a black outline
                // of stroke width 4, then rotated by the tile's angle.
                SKBitmap noiseMap = new SKBitmap(position.Width, position.Height);

                using (SKCanvas canvas = new SKCanvas(noiseMap))
                {
                    SKColor averageColorFill = bitmap.GetAverageColor();

                    using (SKPaint paint = new SKPaint { Color = averageColorFill, Style = SKPaintStyle.Fill })
                    {
                        canvas.DrawRect(new SKRect(0, 0, noiseMap.Width, noiseMap.Height), paint);

                        using (SKPaint paint2 = new SKPaint { Color = SKColors.Black, StrokeWidth = 4, Style = SKPaintStyle.Stroke })
                        {
                            canvas.DrawRect(new SKRect(0, 0, noiseMap.Width, noiseMap.Height), paint2);
                        }
                    }
                }

                noiseMap = noiseMap.Rotate(optimizationData.RenderInfo.Angle);
                // Resized to the tile rectangle after rotation, so the overlay keeps the tile's
                // size at its position.
                noiseMap = noiseMap.Resize(position.Size, true);
                renderBitmap.DrawOverlayBitmap(noiseMap, position.Location);
            }

            // Branding is applied only when both the standard-version flag and the demo flag are
            // set.
            if (LicenseVerify.IsStandardVersion && preprocessorConfig.IsDemo)
                LicenseVerify.BrandResultPicture(renderBitmap);

            if (progressManager != null)
                progressManager.End();

            return renderBitmap;
        }

        /// <summary>
        /// Euclidean distance, for example (0,0) to (3,4) gives 5.
        /// </summary>
        private double GetDistance(SKPointI p1, SKPointI p2)
        {
            int xDistance = p1.X - p2.X;
            int yDistance = p1.Y - p2.Y;
            return Math.Sqrt(Math.Pow(xDistance, 2) + Math.Pow(yDistance, 2));
        }

        /// <summary>
        /// Result data holding the input name, the mask name and the database file names in
        /// UsedDatabases order. SolveOptimizationData adds the adopted tiles to it.
        /// </summary>
        private PostprocessorData GetNewPostprocessorData(MosaicPreprocessorConfig preprocessorConfig)
        {
            PostprocessorData postprocessorData = new PostprocessorData();

            postprocessorData.InputName = preprocessorConfig.InputName;
            postprocessorData.InputMaskName = preprocessorConfig.InputMaskName;

            foreach (MosaicDatabase mosaicDatabase in preprocessorConfig.UsedDatabases)
            {
                postprocessorData.DataBaseFileNames.Add(mosaicDatabase.FileName);
            }
            return postprocessorData;
        }

        /// <summary>
        /// Crop centre as relative coordinates. Without SmartCrop, or without a focus point, it is
        /// the middle, (0.5, 0.5).
        /// </summary>
        private (double xCenter, double yCenter) GetCropCenter(MosaicPreprocessorConfig preprocessorConfig, DatabaseItem dbItem, RenderInfo renderInfo)
        {
            if (preprocessorConfig.SmartCrop && dbItem.Metadata.Focus != null)
                return SmartCropRules.ComputeRelCenter(dbItem.BitmapStorage.Size, renderInfo.PictureFormat, dbItem.Metadata.Focus);
            return (0.5, 0.5);
        }

        /// <summary>
        /// Smallest distance from point to the places this picture was already adopted. It is NaN
        /// when there are none, which callers treat as passing the spacing check.
        /// </summary>
        protected double GetShortestDistance(DatabaseItem dbItem, SKPointI point,
            Dictionary<int, List<SKPointI>> positions)
        {
            int hashCode = dbItem.GetHashCode();

            if (positions.ContainsKey(hashCode))
            {
                if (positions[hashCode].Count > 0)
                {
                    double minDistance = double.MaxValue;

                    for (int i = 0; i < positions[hashCode].Count; i++)
                    {
                        double currentDistance = this.GetDistance(positions[hashCode][i], point);

                        if (currentDistance < minDistance)
                            minDistance = currentDistance;
                    }

                    return minDistance;
                }
                else
                    return double.NaN;
            }
            else
                return double.NaN;
        }

        /// <summary>
        /// Handle the creation of the preview picture:<br />
        /// <list type="bullet">
        /// <item><description>write the preview picture</description></item>
        /// <item><description>show the preview picture in a tab</description></item>
        /// <item><description>do nothing</description></item>
        /// </list>
        /// </summary>
        private void HandlePreviewPicture(MosaicPreprocessorConfig preprocessorConfig,
            ThreadQueue<OptimizationData> optimizationDataQueue, IProgressManager? progressManager,
            IPreviewImageManager? previewManager)
        {
            // The preview is made only when it is saved or shown. With both set, the same bitmap
            // is used for both.
            if (preprocessorConfig.PreviewFileName != null || previewManager != null)
            {
                SKBitmap previewBitmap = this.CreatePreviewPicture(preprocessorConfig, progressManager,
                    optimizationDataQueue);

                if (preprocessorConfig.PreviewFileName != null)
                {
                    previewBitmap.Save(preprocessorConfig.PreviewFileName, 90);
                }

                if (previewManager != null)
                {
                    previewManager.ShowBitmap(previewBitmap);
                }
            }
        }

        #endregion ----- Methods -----

        #region OptimizationData

        /// <summary>
        /// One position to fill: its RenderInfo, which receives the chosen picture, and the
        /// reference bitmap that candidates are compared against.
        /// </summary>
        protected class OptimizationData
        {
            SKColor averageColor = SKColors.Black;
            bool averageColorIsCalculated = false;

            double noise = double.MaxValue;

            public SKColor AverageColor
            {
                get
                {
                    // Computed once on first read. While ReferenceBitmap is null, black is
                    // returned and the flag stays unset, so a read after the bitmap is set
                    // computes the real value.
                    if (!this.averageColorIsCalculated && this.ReferenceBitmap != null)
                    {
                        this.averageColor = this.ReferenceBitmap.GetAverageColor();
                        this.averageColorIsCalculated = true;
                    }

                    return this.averageColor;
                }
            }
            public double Noise { get { return this.noise; } set { this.noise = value; } }
            public SKBitmap ReferenceBitmap { get; set; }
            public RenderInfo RenderInfo { get; set; }
        }

        #endregion //OptimizationData
    }
}
