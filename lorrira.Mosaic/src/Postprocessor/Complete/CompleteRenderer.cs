/*
 * Builds the full mosaic picture: Render allocates a transparent output bitmap, RenderRect draws
 * the tiles onto it, and the result is then optionally branded and saved. RenderRect prepares the
 * background and then runs a three-stage pipeline linked by two bounded ThreadQueues. One thread
 * loads tile bitmaps, ThreadDefines.ThreadCount threads crop, frame, rotate, resize and shadow
 * them in TransformOverlayBitmap, and one thread draws them onto the target. Each RenderInfo is
 * locked while a stage touches its bitmap, and a WorkerFailure rethrows a stage's exception after
 * all threads have joined. Finally the input picture can be blended over the result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using lorrira.Mosaic.Licensing;
using lorrira.Utils.Graphics;
using lorrira.Utils.Localization;
using lorrira.Utils.Logging;
using lorrira.Utils.Progress;
using lorrira.Utils.Threading;
using lorrira.Utils.UI;
using SkiaSharp;

namespace lorrira.Mosaic.Postprocessor.Complete
{
    public class CompleteRenderer : IMosaicPostprocessor, IMessageReporting, INamedObject
    {
        /// <summary>
        /// Capacity of each pipeline queue. The loader also forces a garbage collection every
        /// QueueSize tiles, at i = 0, 50, 100 and so on.
        /// </summary>
        private const int QueueSize = 50;
        private readonly CompleteRenderConfig config;
        /// <summary>
        /// Transformed tile bitmaps keyed by RenderInfo, read and filled only when RenderRect gets
        /// useBitmapCache; Render itself passes false.
        /// </summary>
        private readonly CacheList<SKBitmap> bitmapCache = new CacheList<SKBitmap>(500);

        public CompleteRenderer(CompleteRenderConfig config)
        {
            this.config = config;
        }

        public event EventHandler<MessageReportingEventArgs> MessageReporting;

        public virtual string ObjectName
        {
            get { return "Postprocessor.Complete"; }
        }

        /// <summary>
        /// The progress manager may be null, in which case every progress call is skipped. Saving
        /// happens only when OutputName is set and the run was not terminated.
        /// </summary>
        public virtual SKBitmap Render(Preprocessor.PostprocessorData renderData, bool isDemo, IProgressManager progressManager)
        {
            var outputSize = renderData.OutputSize;
            if (progressManager != null)
                progressManager.Display(LocalizationService.Instance.GetString(ObjectName, "initOutPicture", outputSize.Width, outputSize.Height));

            SKBitmap outputBitmap = null;
            try
            {
                // Any failure creating or clearing the bitmap is rethrown as ArgumentException
                // carrying the requested size, with the original as inner exception.
                outputBitmap = new SKBitmap(outputSize.Width, outputSize.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                outputBitmap.Erase(SKColors.Transparent);
            }
            catch (Exception exception)
            {
                throw new ArgumentException(string.Format("Error creating output bitmap with size {0}x{1}. Maybe size is too big. Exception was '{2}' with message: {3}", outputSize.Width, outputSize.Height, exception.GetType().FullName, exception.Message), exception);
            }

            if (progressManager != null)
            {
                progressManager.DisplayLine(LocalizationService.Instance.GetString(ObjectName, "done"));
                progressManager.InitStart(LocalizationService.Instance.GetString(ObjectName, "renderStart", renderData.RenderInformation.Count), renderData.RenderInformation.Count);
            }

            // The rect covers the whole output from (0,0). RenderRect may dispose the bitmap
            // passed in and return a new one, so the result must be reassigned.
            outputBitmap = RenderRect(progressManager, renderData, new SKPointI(0, 0).ToSKRect(outputSize), false, outputBitmap);
            // Branding applies only to a demo run of the standard version.
            if (LicenseVerify.IsStandardVersion && isDemo)
            {
                LicenseVerify.BrandResultPicture(outputBitmap);
            }

            if (!string.IsNullOrEmpty(config.OutputName))
            {
                if (progressManager == null || !progressManager.IsTerminated)
                {
                    if (progressManager != null)
                    {
                        // End closes the tile progress before the save message is shown.
                        progressManager.End();
                        progressManager.Display(LocalizationService.Instance.GetString(ObjectName, "savingBitmap", config.OutputName));
                    }
                    outputBitmap.Save(config.OutputName, 90);
                    if (progressManager != null)
                        progressManager.DisplayLine(LocalizationService.Instance.GetString(ObjectName, "done"));
                }
            }

            return outputBitmap;
        }

        /// <summary>
        /// Copies the event to a local so that a handler removed on another thread between the null
        /// check and the call cannot cause a NullReferenceException.
        /// </summary>
        protected virtual void OnMessageReporting(MessageReportingEventArgs e)
        {
            var handler = MessageReporting;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Renders the tiles that fall inside rect onto bitmap, placing each tile relative to
        /// rect's top-left corner. Callers must use the returned bitmap, since the one passed in
        /// may be disposed.
        /// </summary>
        protected SKBitmap RenderRect(IProgressManager progressManager, Preprocessor.PostprocessorData renderData, SKRectI rect, bool useBitmapCache, SKBitmap bitmap)
        {
            var outputSize = renderData.OutputSize;
            if (config.SetBackgroundColor)
            {
                using (var skPaint = new SKPaint()
                {
                    Color = config.BackgroundColor
                })
                using (var canvas = new SKCanvas(bitmap))
                {
                    canvas.DrawRect(0, 0, bitmap.Width, bitmap.Height, skPaint);
                }
            }

            if (config.SetInputBitmapAsBackground)
            {
                using (var inputBitmap = renderData.GetInputBitmap(config.IgnoreExifData))
                {
                    var inputSize = inputBitmap.GetSize();
                    // Gives input pixels per output pixel, taken from widths only and used for
                    // both axes. For example, a 2000-wide input and an 8000-wide output give 0.25,
                    // so an 800x800 rect at (4000,0) crops 200x200 at (1000,0) from the input,
                    // which is then resized back to 800x800.
                    var inputScale = ((double)inputSize.Width) / outputSize.Width;
                    var croppedBitmap = inputBitmap.Crop(MySkiaExtensions.ToSKRect((int)(rect.Left * inputScale), (int)(rect.Top * inputScale), (int)(rect.Width * inputScale), (int)(rect.Height * inputScale)));
                    // The bitmap passed in is replaced; its callers take the returned one instead.
                    bitmap.Dispose();
                    bitmap = croppedBitmap.Resize(rect.Size);
                    // Crop may return the input bitmap itself, so it is disposed here only when it
                    // is a separate bitmap; the using block disposes the input.
                    if (croppedBitmap != inputBitmap)
                        croppedBitmap.Dispose();
                }
            }

            var loadedBitmapQueue = new ThreadQueue<Preprocessor.RenderInfo>(QueueSize, progressManager);
            bool bitmapLoadingDone = false;

            var transformedBitmapQueue = new ThreadQueue<Preprocessor.RenderInfo>(QueueSize, progressManager);
            bool bitmapTransformingDone = false;

            // Both queues' Abort methods are handed to WorkerFailure, and every stage loop also
            // checks HasFailed to stop early.
            var failure = new WorkerFailure(progressManager, loadedBitmapQueue.Abort, transformedBitmapQueue.Abort);

            var threadLoadBitmap = new Thread(failure.Guard(() =>
            {
                for (int i = 0; i < renderData.RenderInformation.Count; i++)
                {
                    if (i % QueueSize == 0)
                        GC.Collect();
                    var renderInfo = renderData.RenderInformation[i];

                    if (failure.HasFailed || (progressManager != null && progressManager.IsTerminated))
                        break;

                    try
                    {
                        if (renderInfo != null)
                        {
                            var renderInfoRect = renderInfo.Position.ToSKRect(renderInfo.Size);
                            // A tile counts as cut off when it extends past rect's right or bottom
                            // edge or has a negative left or top. Cut-off tiles are skipped unless
                            // RenderCutOffTiles is set, and tiles not intersecting rect are always
                            // skipped, though both still count as progress.
                            var renderRectCutOff = renderInfoRect.Right > rect.Right || renderInfoRect.Left < 0 || renderInfoRect.Top < 0 || renderInfoRect.Bottom > rect.Bottom;
                            if ((config.RenderCutOffTiles || !renderRectCutOff) && renderInfoRect.IntersectsWith(rect))
                            {
                                // This lock pairs with the locks in the transform and merge
                                // stages, since each stage replaces the RenderInfo's bitmap. With
                                // the cache on, a cached tile is not loaded, because
                                // TransformOverlayBitmap takes its bitmap from the cache.
                                lock (renderInfo)
                                {
                                    if (!(useBitmapCache && bitmapCache.IsCached(renderInfo)))
                                    {
                                        renderInfo.LoadDatabaseBitmap();
                                    }
                                }
                                loadedBitmapQueue.Enqueue(renderInfo);
                            }
                            else
                            {
                                if (progressManager != null)
                                    progressManager.Progress();
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // A load error is logged and that tile is dropped without a progress step,
                        // and the loop moves on to the next tile.
                        Logger.Log(exception, LogType.CatchedException, ObjectName, "Exception loading bitmap.");
                    }
                }
            }));

            var threadsCreateBitmap = new List<Thread>();
            for(int i = 0; i < ThreadDefines.ThreadCount; i++)
            {
                threadsCreateBitmap.Add(new Thread(failure.Guard(() =>
                {
                    // Workers keep dequeuing until loading is done and the queue is empty, or
                    // until a failure or termination. A null from Dequeue is skipped.
                    while((!bitmapLoadingDone || loadedBitmapQueue.Count > 0) && !failure.HasFailed && (progressManager == null || !progressManager.IsTerminated))
                    {
                        var renderInfo = loadedBitmapQueue.Dequeue();
                        if (renderInfo != null)
                        {
                            lock (renderInfo)
                            {
                                TransformOverlayBitmap(renderInfo, useBitmapCache);
                            }
                            transformedBitmapQueue.Enqueue(renderInfo);
                        }
                    }
                })));
            }

            // Only this thread draws onto bitmap. Tiles arrive in whatever order the workers
            // finish, so the stacking of overlapping tiles can vary between runs.
            var threadMergeBitmaps = new Thread(failure.Guard(() =>
            {
                while ((!bitmapTransformingDone || transformedBitmapQueue.Count > 0) && !failure.HasFailed && (progressManager == null || !progressManager.IsTerminated))
                {
                    var renderInfo = transformedBitmapQueue.Dequeue();
                    if (renderInfo != null)
                    {
                        lock (renderInfo)
                        {
                            bitmap.DrawOverlayBitmap(renderInfo.SKBitmap, new SKPointI(renderInfo.Position.X - rect.Location.X, renderInfo.Position.Y - rect.Location.Y));
                            // A cached tile's bitmap is still held by the cache, so only the
                            // reference is cleared; otherwise UnloadDatabaseBitmap releases it.
                            if (useBitmapCache && bitmapCache.IsCached(renderInfo))
                            {
                                renderInfo.SKBitmap = null;
                            }
                            else
                            {
                                renderInfo.UnloadDatabaseBitmap();
                            }
                        }
                        if (progressManager != null)
                            progressManager.Progress();
                    }
                }
            }));

            // All stages start before any join, so they run concurrently.
            threadLoadBitmap.Start();
            foreach (Thread thread in threadsCreateBitmap)
            {
                thread.Start();
            }
            threadMergeBitmaps.Start();

            // Shutdown goes stage by stage. Once the loader ends, the done flag and DoneEnqueueing
            // let the workers drain the queue and exit, and once all workers have joined, the
            // merge thread is released the same way.
            threadLoadBitmap.Join();
            bitmapLoadingDone = true;
            loadedBitmapQueue.DoneEnqueueing();
            foreach (Thread thread in threadsCreateBitmap)
            {
                thread.Join();
            }
            bitmapTransformingDone = true;

            transformedBitmapQueue.DoneEnqueueing();
            threadMergeBitmaps.Join();

            // A stage's exception is rethrown only after every thread has joined, so no stage is
            // still touching bitmap.
            failure.ThrowIfFailed();

            if (config.BlendPercentOriginal > 0)
            {
                try
                {
                    // For example, 100 percent gives 0, and 25 gives -(255 - 63.75) = -191.25,
                    // which the cast truncates to -191.
                    var incAlphaValue = (short)(-(255 - 2.55 * config.BlendPercentOriginal));
                    // The input is scaled to the whole output and shifted by rect, so a part gets
                    // its own piece of it.
                    using (var inputBitmap = renderData.GetInputBitmap(config.IgnoreExifData))
                    using (var resizedInputBitmap = inputBitmap.Resize(outputSize))
                    using (var drawableInputBitmap = resizedInputBitmap.IncrementAlphaChannel(incAlphaValue))
                        bitmap.DrawOverlayBitmap(drawableInputBitmap, new SKPointI(-rect.Left, -rect.Top));
                }
                catch (Exception e)
                {
                    // Blending errors do not fail the render: they are raised as a warning event
                    // and logged, and the tiled bitmap is still returned.
                    OnMessageReporting(new MessageReportingEventArgs(IndependentMessageBoxIcon.Warning, LocalizationService.Instance.GetString(ObjectName, "errorBlending", e.Message)));
                    Logger.Log(e, LogType.LogicError, ObjectName, "Error blending original image.");
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Turns a loaded tile into the bitmap to draw, in this order: crop, frame, rotate, resize
        /// to Size, alpha adjustment, shadow. A cached result skips every step. Both callers hold
        /// the RenderInfo's lock.
        /// </summary>
        private void TransformOverlayBitmap(Preprocessor.RenderInfo renderInfo, bool useBitmapCache)
        {
            SKBitmap cachedBitmap = null;
            if (useBitmapCache)
            {
                cachedBitmap = bitmapCache.Get(renderInfo);
            }

            if (cachedBitmap == null)
            {
                if (renderInfo.CropTile)
                {
                    renderInfo.SKBitmap = renderInfo.SKBitmap.Crop(renderInfo.PictureFormat, renderInfo.CropCenterX, renderInfo.CropCenterY);
                }

                if (config.AddFrame)
                {
                    // Scales the frame to the tile's loaded size so it ends up about FrameWidth
                    // pixels wide after resizing. For example, a 400-wide bitmap for a 100-wide
                    // tile draws a 2 * 4 = 8 pixel frame.
                    var factor = ((double)renderInfo.SKBitmap.Width) / renderInfo.Size.Width;
                    renderInfo.SKBitmap.DrawFrame((int)(config.FrameWidth * factor), config.FrameColor);
                }
                if (renderInfo.Angle != 0)
                {
                    renderInfo.SKBitmap = renderInfo.SKBitmap.Rotate(renderInfo.Angle);
                }
                // Rotation can change the bitmap's size, so the size is compared only after it.
                // The second Resize argument is true only for uncropped tiles.
                if (!renderInfo.SKBitmap.GetSize().Equals(renderInfo.Size))
                {
                    renderInfo.SKBitmap = renderInfo.SKBitmap.Resize(renderInfo.Size, !renderInfo.CropTile);
                    if (renderInfo.CropTile)
                    {
                        renderInfo.SKBitmap = renderInfo.SKBitmap.IncrementAlphaChannel(255); // Set alpha channel to 255 to erase transparency that was set by cropping for instance.
                    }
                }
                if (config.AlphaChannelIncTile != 0)
                {
                    renderInfo.SKBitmap = renderInfo.SKBitmap.IncrementAlphaChannel(config.AlphaChannelIncTile);
                }
                if (config.AddShadow)
                {
                    renderInfo.SKBitmap = renderInfo.SKBitmap.DrawDropShadow(config.ShadowWidth, config.ShadowIncAlpha);
                }
                if (useBitmapCache)
                {
                    // The finished bitmap, shadow included, goes into the cache and also stays on
                    // renderInfo for the merge stage.
                    bitmapCache.Cache(renderInfo.SKBitmap, renderInfo);
                }
            }
            else
            {
                renderInfo.SKBitmap = cachedBitmap;
            }
        }
    }
}
