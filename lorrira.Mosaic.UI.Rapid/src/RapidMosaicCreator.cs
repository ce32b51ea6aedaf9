/*
 * Runs a complete batch of photo mosaics as a BackgroundWorker job. It writes a prepared input
 * image to a temporary file, builds or refreshes a picture database from the search paths, and
 * then, for each enabled mosaic kind and each tile size or noise value, runs a preprocessor and
 * renders the result. Each rendering is blended with the input at every configured blend value,
 * except collages, which keep a single unblended rendering. DoCalculation drives the sequence:
 * CreateLoadDatabase fills readErrors and pictureCount, which DoCalculation copies into the
 * result, and the per-kind methods build configs through a shared GetPreprocessorConfig before
 * handing the prepared data to RenderMosaic. The main progress manager counts coarse steps, while
 * the other is passed to the database and preprocessors, and its IsTerminated flag stops work
 * between steps; the collected data is saved only when the run was not cancelled.
 */
using SkiaSharp;
using lorrira.Utils.Graphics;
using lorrira.Mosaic.Database;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.Postprocessor;
using lorrira.Mosaic.Postprocessor.Complete;
using lorrira.Mosaic.Preprocessor;
using lorrira.Mosaic.Preprocessor.Chaos;
using lorrira.Mosaic.Preprocessor.Classic;
using lorrira.Mosaic.Preprocessor.Random;
using lorrira.Utils.Localization;
using lorrira.Utils.IO;
using lorrira.Utils.Logging;
using lorrira.Utils.Mono;
using lorrira.Utils.Progress;
using lorrira.Utils.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace lorrira.Mosaic.UI.Rapid
{
    /// <summary>
    /// Holds one run's state in instance fields, so a single instance is meant to carry out one
    /// DoCalculation at a time.
    /// </summary>
    public class RapidMosaicCreator : INamedObject
    {
        /// <summary>
        /// DoCalculation writes TmpInputPath into this shared config, and every preprocessor config
        /// built later reads that path back, so the temp file must exist before any per-kind method
        /// runs.
        /// </summary>
        private ProgramConfig programConfig;
        /// <summary>
        /// Passed to the database and to each preprocessor and renderer; its IsTerminated flag is
        /// the only cancellation signal checked here.
        /// </summary>
        private readonly IProgressManager? progressManager;
        private readonly IProgressManager? progressManagerMain;
        /// <summary>
        /// Replaced as a whole by CreateLoadDatabase, so it is only meaningful after the database
        /// has been created.
        /// </summary>
        List<SkippedPicture> readErrors = [];
        /// <summary>
        /// Used as MaxRatioFactor in GetPreprocessorConfig when SmartCrop is on;
        /// CenterCropRatioFactor is used when it is off.
        /// </summary>
        const double SmartCropRatioFactor = 2d;
        const double CenterCropRatioFactor = 1.6d;

        public RapidMosaicCreator(ProgramConfig config, IProgressManager? progressManager, IProgressManager? progressManagerMain)
        {
            this.programConfig = config;
            this.progressManager = progressManager;
            this.progressManagerMain = progressManagerMain;
        }

        /// <summary>
        /// Set by CreateLoadDatabase to the number of distinct found files plus the number of
        /// distinct files skipped for unsupported format.
        /// </summary>
        int pictureCount;
        /// <summary>
        /// Null until DoCalculation starts and assigns a fresh instance, so MosaicData returns null
        /// before the first run.
        /// </summary>
        RapidMosaicData mosaicData = null!;
        public RapidMosaicData MosaicData => mosaicData;

        /// <summary>
        /// Has the DoWork signature of System.ComponentModel.BackgroundWorker, so it runs on the
        /// worker thread and any exception it rethrows reaches the worker's completion handling.
        /// </summary>
        public void DoCalculation(object? sender, System.ComponentModel.DoWorkEventArgs e)
        {
            mosaicData = new RapidMosaicData();

            // For example, with Classic set to three tile sizes and Detail set to two noise
            // values, steps is 1 + 3*2 + 2*2 = 11; when a collage is made, all the other kinds are
            // ignored.
            try
            {
                // The progress total holds one step for the database plus two per tile size or
                // noise value, one for preprocessing and one for rendering.
                int steps = 1;
                if (programConfig.CollageMosaic.DoCreate)
                {                    
                    steps += (programConfig.CollageMosaic.TileSizes.Items.Count * 2);                    
                }
                else
                {
                    if (programConfig.ChaosMosaic.DoCreate)
                    {
                        steps += (programConfig.ChaosMosaic.TileSizes.Items.Count * 2);
                    }

                    if (programConfig.ClassicMosaic.DoCreate)
                    {
                        steps += (programConfig.ClassicMosaic.TileSizes.Items.Count * 2);
                    }

                    if (programConfig.DetailMosaic.DoCreate)
                    {
                        steps += (programConfig.DetailMosaic.Noises.Items.Count * 2);
                    }

                    if (programConfig.ParquetMosaic.DoCreate)
                    {
                        steps += (programConfig.ParquetMosaic.TileSizes.Items.Count * 2);
                    }
                }
                                                                           
                // The database phase takes the first step here; it is advanced once by the empty
                // Progress call after the database is ready.
                progressManagerMain?.InitStart("Preparing Database...", steps);

                // Without a collage, the user's picture is transformed and saved; a collage
                // instead gets a blank canvas of the print size as its input.
                if(!programConfig.CollageMosaic.DoCreate)
                {
                    programConfig.TmpInputPath = FileExtension.GetTempFile(".jpg");
                    // bitmap may point to inputBitmap or to a new rotated or mirrored copy; the
                    // using disposes only inputBitmap, so each intermediate copy is disposed by
                    // hand, and only when it is a different object from the original.
                    using (SKBitmap inputBitmap = BitmapExtension.Open(programConfig.InputPath, programConfig.IgnoreExifData))
                    {
                        SKBitmap bitmap = inputBitmap;
                        if (programConfig.RotateAngle != 0)
                        {
                            bitmap = bitmap.Rotate(programConfig.RotateAngle);
                        }

                        if (programConfig.MirrorHorizontal)
                        {
                            SKBitmap mirror = bitmap.MirrorHorizontal();
                            if (bitmap != inputBitmap)
                            {
                                bitmap.Dispose();
                            }
                            bitmap = mirror;
                        }

                        // ApplyColorEffect may return the same object, which is why colored is
                        // disposed only when it differs from bitmap.
                        SKBitmap colored = bitmap.ApplyColorEffect(programConfig.ColorEffect);
                        colored.SaveJpg(programConfig.TmpInputPath, MosaicDefines.JpgQuality);
                        if (colored != bitmap)
                        {
                            colored.Dispose();
                        }

                        if (bitmap != inputBitmap)
                        {
                            bitmap.Dispose();
                        }
                    }

                    // Cropping reads the temp file back and writes it to a fresh temp path. The
                    // earlier temp file is deleted once it has been read.
                    if (programConfig.CropInputBitmap)
                    {
                        // The uncropped path is kept because TmpInputPath is overwritten with the
                        // new target before the old file can be deleted.
                        string uncroppedPath = programConfig.TmpInputPath;
                        using (SKBitmap croppedInput = BitmapExtension.Open(uncroppedPath, programConfig.IgnoreExifData))
                        {
                            programConfig.TmpInputPath = FileExtension.GetTempFile(".jpg");
                            double inputAspect = (double)croppedInput.GetSize().Width / croppedInput.GetSize().Height;
                            double printAspect = programConfig.PrintSize.AspectRatio;

                            // The print aspect is inverted when the picture and the print lie in
                            // opposite orientations; for example, a 3000x2000 input (1.5) with a
                            // print aspect of 0.707 crops to 1.414. An aspect of exactly 1 on
                            // either side never triggers the inversion.
                            if ((inputAspect < 1 && printAspect > 1) || (inputAspect > 1 && printAspect < 1))
                            {
                                printAspect = 1 / printAspect;
                            }

                            // An empty CropRect means no area was chosen, so the crop is derived
                            // from the aspect ratio alone; otherwise the given rectangle is cut
                            // out.
                            if (programConfig.CropRect.IsEmpty)
                            {
                                using (SKBitmap croped = croppedInput.Crop(new PictureFormat(printAspect)))
                                {
                                    croped.SaveJpg(programConfig.TmpInputPath, MosaicDefines.JpgQuality);
                                }
                            }
                            else
                            {
                                using (SKBitmap croped = croppedInput.Crop(programConfig.CropRect))
                                {
                                    croped.SaveJpg(programConfig.TmpInputPath, MosaicDefines.JpgQuality);
                                }
                            }
                        }
                        File.Delete(uncroppedPath);
                    }
                }
                else
                {
                    programConfig.TmpInputPath = FileExtension.GetTempFile(".jpg");
                    // Print Height 30 and Width 20 give a 20 wide by 30 high canvas, and with
                    // Landscape set the canvas becomes 30 by 20. The values are truncated to int.
                    int longSide = (int)Math.Max(programConfig.PrintSize.Height, programConfig.PrintSize.Width);
                    int shortSide = (int)Math.Min(programConfig.PrintSize.Height, programConfig.PrintSize.Width);
                    int canvasWidth = shortSide;
                    int canvasHeight = longSide;
                    if (programConfig.CollageMosaic.Landscape)
                    {
                        canvasWidth = longSide;
                        canvasHeight = shortSide;
                    }
                    using (SKBitmap canvas = new SKBitmap(canvasWidth, canvasHeight))
                    {
                        canvas.SaveJpg(programConfig.TmpInputPath, MosaicDefines.JpgQuality);
                    }
                }                

                // The mask is copied only when both paths are set and the source exists; File.Copy
                // without overwrite throws if TmpInputPathMask already exists.
                if(programConfig.InputPathMask != null && programConfig.TmpInputPathMask != null && File.Exists(programConfig.InputPathMask))
                {
                    File.Copy(programConfig.InputPathMask, programConfig.TmpInputPathMask);
                }

                mosaicData.PrintSize = programConfig.PrintSize;
                // The ppi value is passed only for the log line inside CreateLoadDatabase.
                using (MosaicDatabase database = CreateLoadDatabase(programConfig.TmpDatabasePath, programConfig.AllSearchPaths, (int)programConfig.PrintSize.Ppi))
                {
                    // These two fields are set by CreateLoadDatabase, so they must be copied after
                    // the call above has returned.
                    mosaicData.ReadErrors = readErrors;
                    mosaicData.PictureCount = pictureCount;
                    progressManagerMain?.Progress("");

                    // An empty database leads to a warning that lists the search paths, and
                    // nothing is computed or saved.
                    if (database.Count > 0)
                    {
                        if (programConfig.CollageMosaic.DoCreate)
                        {
                            DoCalculationCollage(mosaicData, database);
                            GC.Collect();                            
                        }
                        else
                        {
                            // Kinds run in the order Classic, Parquet, Detail, Chaos; once
                            // cancelled, every remaining kind is skipped, and GC.Collect between
                            // kinds frees the large bitmaps of the previous one.
                            if (progressManager == null || progressManager.IsTerminated == false)
                            {
                                DoCalculationClassic(mosaicData, database);
                                GC.Collect();                                
                            }
                            if (progressManager == null || progressManager.IsTerminated == false)
                            {
                                DoCalculationParquet(mosaicData, database);
                                GC.Collect();                                
                            }
                            if (progressManager == null || progressManager.IsTerminated == false)
                            {
                                DoCalculationDetail(mosaicData, database);
                                GC.Collect();
                            }
                            if (progressManager == null || progressManager.IsTerminated == false)
                            {
                                DoCalculationChaos(mosaicData, database);
                                GC.Collect();
                            }
                        }
                        
                        if (progressManager == null || progressManager.IsTerminated == false)
                        {
                            // A cancelled run still leaves partial results in mosaicData, but they
                            // are not written to OutputPath.
                            mosaicData.Save(programConfig.OutputPath);
                        }
                    }
                    else
                    {
                        // The dialog is resolved through the dependency resolver, and its text and
                        // caption come from localization keyed by ObjectName.
                        lorrira.Utils.DependencyInjection.DependencyResolver.Instance.Resolve<IMessageBox>().Show(LocalizationService.Instance.GetString(ObjectName, "dlgNoPicturesFoundText", string.Join(", ", programConfig.AllSearchPaths)), LocalizationService.Instance.GetString(ObjectName, "dlgNoPicturesFoundCaption"), IndependentMessageBoxButtons.OK, IndependentMessageBoxIcon.Warning);
                    }
                }
                
                return;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Deleting the temp input is best effort: any failure is swallowed so that both
                // progress managers are still ended, on success, on cancellation and when an
                // exception propagates.
                try
                {
                    File.Delete(programConfig.TmpInputPath);
                }
                catch { }

                progressManager?.End();
                progressManagerMain?.End();
            }
        }

        /// <summary>
        /// Upgrades the database file, loads existing entries, adds every bitmap found under the
        /// search paths and loads again, then records unsupported and failed files in readErrors
        /// and the file total in pictureCount.
        /// </summary>
        private MosaicDatabase CreateLoadDatabase(string fileName, IReadOnlyList<string> searchPaths, int ppi)
        {
            MosaicDatabase.UpgradeFormat(fileName, progressManager);
            MosaicDatabase database = new MosaicDatabase(fileName);
            // The first Load runs only when the file already holds entries; a new database starts
            // empty and is loaded after Add.
            if(database.Count > 0)
            {
                database.Load(progressManager);
            }
            string[] errors = [];

            List<string> foundFiles = [];
            List<string> illegalFiles = [];

            foreach (string path in searchPaths)
            {
                Logger.Log(LogType.Message, "Database", $"Searching for bitmaps in \"{path}\".");
                // illegalFiles collects paths that FindBitmaps rejected; the search recurses into
                // all subdirectories.
                foundFiles.AddRange(MosaicDatabase.FindBitmaps(path, SearchOption.AllDirectories, true, progressManager, illegalFiles)!);
            }

            // Duplicates are removed case-insensitively, so folders that overlap or appear twice
            // in searchPaths do not add a picture twice.
            string[] files = foundFiles.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            Logger.Log(LogType.Message, "Database", $"Adding {files.Length} found bitmaps to database (resolution: {programConfig.MaxDatabaseResolution}px [{programConfig.MaxTileSize}cm, {ppi}ppi]).");
            // Pictures are stored at no more than MaxDatabaseResolution and with the same color
            // effect as the input, so the tiles and the target image are compared in the same
            // color space.
            database.Add(files, programConfig.MaxDatabaseResolution, true, programConfig.IgnoreExifData, ref errors, progressManager, null, programConfig.ColorEffect);
            // The second Load is skipped after cancellation; the database is still returned and
            // disposed by the caller's using.
            if (progressManager == null || progressManager.IsTerminated == false)
            {
                database.Load(progressManager);
            }

            string[] missedFormatFiles = illegalFiles.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            // Unsupported formats come first with their full path, followed by the database's add
            // errors, each of which carries its path stripped of the matching search-path base.
            readErrors = [
                .. missedFormatFiles.Select(f => new SkippedPicture(f, PictureSkipReason.UnsupportedFormat)),
                .. (from e in database.AddErrors
                    select new SkippedPicture(e.Path, e.Reason, MosaicInfo.StripBasePath(e.Path, searchPaths)))
                ];

            // For example, 950 distinct found files plus 50 distinct unsupported ones give 1000;
            // the add errors are not counted separately because their files are already among the
            // found ones.
            pictureCount = (files.Length) + (missedFormatFiles.Length);
            MosaicDatabaseStatistic dbStats = new MosaicDatabaseStatistic(database);
            Logger.Log(LogType.Message, "Database", $"Count ({database.Count}): landscape ({dbStats.CountLandscape}), portrait ({dbStats.CountPortrait}), square ({dbStats.CountSquare}). Average aspect: landscape ({dbStats.AvrgAspectLandscape:0.##}), portrait ({dbStats.AvrgAspectPortrait:0.##}), square ({dbStats.AvrgAspectSquare:0.##}).");

            return database;
        }

        /// <summary>
        /// Runs only when Chaos is enabled; each tile-size range becomes one solution, and its two
        /// progress steps are advanced only when that solution gets past preprocessing and
        /// rendering.
        /// </summary>
        private void DoCalculationChaos(RapidMosaicData data, MosaicDatabase database)
        {
            if (programConfig.ChaosMosaic.DoCreate)
            {
                MosaicType type = new()
                {
                    PreprocessorType = PreprocessorTypes.Chaos
                };

                foreach (var tileSizeChaosMosaic in programConfig.ChaosMosaic.TileSizes.Items)
                {
                    // Checking before the solution is created keeps a cancelled loop from leaving
                    // an empty solution in the type.
                    if (progressManager != null && progressManager.IsTerminated)
                    {
                        break;
                    }

                    MosaicSolution solution = new()
                    {
                        Param = new MosaicSolutionParam("TileSize [cm]", $"{tileSizeChaosMosaic}"),
                    };
                    // The type is added to data even when the loop breaks early, so a cancelled
                    // run can hold only some of the solutions.
                    type.Solutions.Add(solution);

                    progressManagerMain?.Display("Preprocessing Chaos: " + solution.Param + "...");
                    RandomPreprocessorConfig config = GetChaosPreprocessorConfig(programConfig.TmpInputPath, programConfig.PrintSize, tileSizeChaosMosaic, database);
                    PostprocessorData prepData = new ChaosPreprocessor(config).Process(config, progressManager, null);
                    progressManagerMain?.Progress();
                    if (progressManager != null && progressManager.IsTerminated)
                    {
                        break;
                    }

                    progressManagerMain?.Display("Rendering Chaos: " + solution.Param + "...");
                    // The RenderCutOffTiles flag decides whether tiles cut by the border count as
                    // used; Classic, Detail and Parquet always pass true.
                    solution.MosaicInfo.SetDatabaseFileNameUsedCount(prepData, database, programConfig.AllSearchPaths, programConfig.ChaosMosaic.RenderCutOffTiles);
                    solution.MosaicInfo.SetSkippedPictures(prepData, database, config);
                    RenderMosaic(programConfig.PrintSize, prepData, solution, PreprocessorTypes.Chaos);
                    progressManagerMain?.Progress();
                }

                data.MosaicTypes.Add(type);
            }
        }

        private void DoCalculationClassic(RapidMosaicData data, MosaicDatabase database)
        {
            if (programConfig.ClassicMosaic.DoCreate)
            {
                MosaicType type = new()
                {
                    PreprocessorType = PreprocessorTypes.Classic,
                };

                // Unlike the other kinds, the solution is added before the termination check, so a
                // cancellation at this point leaves one solution without renderings in the type.
                foreach (var tileWidthCm in programConfig.ClassicMosaic.TileSizes.Items)
                {
                    MosaicSolution solution = new()
                    {
                        Param = new MosaicSolutionParam("TileSize [cm]", $"{tileWidthCm}"),
                    };
                    type.Solutions.Add(solution);

                    if (progressManager != null && progressManager.IsTerminated)
                    {
                        break;
                    }

                    progressManagerMain?.Display("Preprocessing Classic: " + solution.Param + "...");
                    ClassicPreprocessorConfig config = GetClassicPreprocessorConfig(programConfig.TmpInputPath, programConfig.PrintSize, tileWidthCm, database);
                    PostprocessorData prepData = new ClassicPreprocessor(config).Process(config, progressManager, null);
                    progressManagerMain?.Progress();
                    if (progressManager != null && progressManager.IsTerminated)
                    {
                        break;
                    }

                    progressManagerMain?.Display("Rendering Classic: " + solution.Param + "...");
                    solution.MosaicInfo.SetDatabaseFileNameUsedCount(prepData, database, programConfig.AllSearchPaths, true);
                    solution.MosaicInfo.SetSkippedPictures(prepData, database, config);
                    RenderMosaic(programConfig.PrintSize, prepData, solution, PreprocessorTypes.Classic);
                    progressManagerMain?.Progress();
                }

                data.MosaicTypes.Add(type);
            }
        }

        /// <summary>
        /// Collages use RandomPreprocessor instead of ChaosPreprocessor, and SetSkippedPictures
        /// receives no config here.
        /// </summary>
        private void DoCalculationCollage(RapidMosaicData data, MosaicDatabase database)
        {
            if (programConfig.CollageMosaic.DoCreate)
            {
                MosaicType type = new()
                {
                    PreprocessorType = PreprocessorTypes.Collage
                };

                foreach (var tileSizeCollage in programConfig.CollageMosaic.TileSizes.Items)
                {
                    if (progressManager != null && progressManager.IsTerminated)
                    {
                        break;
                    }

                    MosaicSolution solution = new()
                    {
                        Param = new MosaicSolutionParam("TileSize [cm]", $"{tileSizeCollage}"),
                    };
                    type.Solutions.Add(solution);

                    progressManagerMain?.Display("Preprocessing Collage: " + solution.Param + "...");
                    RandomPreprocessorConfig config = GetCollagePreprocessorConfig(programConfig.TmpInputPath, programConfig.PrintSize, tileSizeCollage, database);
                    PostprocessorData prepData = new RandomPreprocessor(config).Process(config, progressManager, null);
                    progressManagerMain?.Progress();
                    if (progressManager != null && progressManager.IsTerminated)
                    {
                        break;
                    }

                    progressManagerMain?.Display("Rendering Collage: " + solution.Param + "...");
                    solution.MosaicInfo.SetDatabaseFileNameUsedCount(prepData, database, programConfig.AllSearchPaths, programConfig.CollageMosaic.RenderCutOffTiles);
                    solution.MosaicInfo.SetSkippedPictures(prepData, database, null);
                    RenderMosaic(programConfig.PrintSize, prepData, solution, PreprocessorTypes.Collage);
                    progressManagerMain?.Progress();
                }

                data.MosaicTypes.Add(type);
            }
        }

      
        private void DoCalculationDetail(RapidMosaicData data, MosaicDatabase database)
        {
            if (programConfig.DetailMosaic.DoCreate)
            {
                MosaicType type = new()
                {
                    PreprocessorType = PreprocessorTypes.Detail,
                };

                // Detail iterates noise values rather than tile sizes; the tile size comes from
                // DetailMosaic.StartSize in its config builder.
                foreach (var noiseD in programConfig.DetailMosaic.Noises.Items)
                {
                    // The cast truncates toward zero, so a noise of 2.7 is used and labelled as 2.
                    int noise = (int)noiseD;
                    if (progressManager != null && progressManager.IsTerminated)
                    {
                        break;
                    }

                    MosaicSolution solution = new()
                    {
                        Param = new MosaicSolutionParam("Noise", $"{noise}"),
                    };
                    type.Solutions.Add(solution);

                    progressManagerMain?.Display("Preprocessing Detail: " + solution.Param + "...");
                    var config = GetDetailPreprocessorConfig(programConfig.TmpInputPath, programConfig.PrintSize, noise, database);
                    PostprocessorData prepData = new DetailPreprocessor(config).Process(config, progressManager, null);
                    progressManagerMain?.Progress();
                    if (progressManager != null && progressManager.IsTerminated)
                    {
                        break;
                    }

                    progressManagerMain?.Display("Rendering Detail: " + solution.Param + "...");
                    solution.MosaicInfo.SetDatabaseFileNameUsedCount(prepData, database, programConfig.AllSearchPaths, true);
                    solution.MosaicInfo.SetSkippedPictures(prepData, database, config);
                    RenderMosaic(programConfig.PrintSize, prepData, solution, PreprocessorTypes.Detail);
                    progressManagerMain?.Progress();
                }

                data.MosaicTypes.Add(type);
            }
        }

        private void DoCalculationParquet(RapidMosaicData data, MosaicDatabase database)
        {
            if (programConfig.ParquetMosaic.DoCreate)
            {
                MosaicType type = new()
                {
                    PreprocessorType = PreprocessorTypes.Parquet,
                };

                // Each tile width produces its own parquet pattern, chosen from the database's
                // landscape and portrait counts in GetParquetPreprocessorConfig.
                foreach (var tileWidthCm in programConfig.ParquetMosaic.TileSizes.Items)
                {
                    if (progressManager != null && progressManager.IsTerminated)
                    {
                        break;
                    }

                    MosaicSolution solution = new()
                    {
                        Param = new MosaicSolutionParam("TileSize [cm]", $"{tileWidthCm}"),
                    };
                    type.Solutions.Add(solution);

                    progressManagerMain?.Display("Preprocessing Parquet: " + solution.Param + "...");
                    ParquetPreprocessorConfig config = GetParquetPreprocessorConfig(programConfig.TmpInputPath, programConfig.PrintSize, tileWidthCm, database);
                    PostprocessorData prepData = new ParquetPreprocessor(config).Process(config, progressManager, null);
                    progressManagerMain?.Progress();
                    if (progressManager != null && progressManager.IsTerminated)
                    {
                        break;
                    }

                    progressManagerMain?.Display("Rendering Parquet: " + solution.Param + "...");
                    solution.MosaicInfo.SetDatabaseFileNameUsedCount(prepData, database, programConfig.AllSearchPaths, true);
                    solution.MosaicInfo.SetSkippedPictures(prepData, database, config);
                    RenderMosaic(programConfig.PrintSize, prepData, solution, PreprocessorTypes.Parquet);
                    progressManagerMain?.Progress();
                }

                data.MosaicTypes.Add(type);
            }
        }

        /// <summary>
        /// The tile range is turned into a pixel area: at 254 ppi printPPcm is 100, so a maximum of
        /// 3 cm gives (3*100)^2 = 90000.
        /// </summary>
        private RandomPreprocessorConfig GetChaosPreprocessorConfig(string inputName, PrintSize printSize, MinMaxD tileSizeChaosMosaic, MosaicDatabase database)
        {
            RandomPreprocessorConfig config = (RandomPreprocessorConfig)GetPreprocessorConfig(PreprocessorTypes.Chaos, inputName, printSize, database, 1d);
            double printPPcm = printSize.Ppi / 2.54d;
            config.MaxTileAngle = programConfig.ChaosMosaic.TileAngleVariation;
            config.MinTileAngle = -config.MaxTileAngle;
            config.MaxTileResolution = (int)Math.Pow(tileSizeChaosMosaic.Max * printPPcm, 2);
            config.MinTileResolution = (int)Math.Pow(tileSizeChaosMosaic.Min * printPPcm, 2);
            // GetRealTileCount needs the tile resolutions already set in config, so it must run
            // after those lines.
            int tileCount = new ChaosPreprocessor(config).GetRealTileCount(config, progressManager, null);
            // For example, 1200 tiles over 500 pictures gives floor(2.4)*3 + 1 = 7, which is above
            // the base of 3, so each picture may be used 7 times; database.Count is never zero
            // here because DoCalculation only calls this with a non-empty database.
            double minNeededRepeatings = (Math.Floor((double)tileCount / database.Count) * 3 + 1);
            if(minNeededRepeatings > config.MaxTileUseCount)
            {
                config.MaxTileUseCount = (int)minNeededRepeatings;
            }
            // Equal tiles must be at least twice the largest tile side apart, e.g. 2*3 cm at 100
            // px/cm = 600.
            config.MinTileEqualDistance = (int)(2 * tileSizeChaosMosaic.Max * printPPcm);
            
            Logger.Log(LogType.Message, ObjectName, $"Generated a new ChaosPreprocessorConfig: TileCount: {tileCount}, MaxTileUseCount: {config.MaxTileUseCount}, MosaicResolution: {config.MosaicResolution}, MinTileEqualDistance: {config.MinTileEqualDistance}, MaxRatioDiff: {config.MaxRatioDiff}");

            return config;
        }

        /// <summary>
        /// Uses the dominant picture format of the database as the tile format and counts repeats
        /// against the pictures of that format only.
        /// </summary>
        private ClassicPreprocessorConfig GetClassicPreprocessorConfig(string inputName, PrintSize printSize, double tileWidthCm, MosaicDatabase database)
        {            
            MosaicDatabaseStatistic dbStats = new MosaicDatabaseStatistic(database);
            // The grid comes from the print size in cm divided by the tile width, so the repeat
            // count is known before the config exists and can be passed in as minNeededRepeatings.
            SKPointI tiles = GetTileCount(printSize, tileWidthCm);
            int tileCount = tiles.X * tiles.Y;
            double minNeededRepeatings = (Math.Floor((double)tileCount / dbStats.DominantCount) * 3 + 1);
            ClassicPreprocessorConfig config = (ClassicPreprocessorConfig)GetPreprocessorConfig(PreprocessorTypes.Classic, inputName, printSize, database, minNeededRepeatings);
            config.TileCount = tileCount;
            config.CropInputBitmap = true;
            config.TileFormat = dbStats.DominantPictureFormat;
            // For example, a MosaicResolution of 24000000 and 600 tiles give
            // sqrt(24000000)/sqrt(600) = 200, so the distance is 800.
            config.MinTileEqualDistance = (int)(4 * Math.Sqrt(config.MosaicResolution) / Math.Sqrt(config.TileCount));
            
            Logger.Log(LogType.Message, ObjectName, $"Generated a new ClassicPreprocessorConfig: TileCount: {config.TileCount}, MaxTileUseCount: {config.MaxTileUseCount}, MosaicResolution: {config.MosaicResolution}, MinTileEqualDistance: {config.MinTileEqualDistance}, MaxRatioDiff: {config.MaxRatioDiff}");

            return config;
        }

        private RandomPreprocessorConfig GetCollagePreprocessorConfig(string inputName, PrintSize printSize, MinMaxD tileSizeCollage, MosaicDatabase database)
        {
            // GetPreprocessorConfig throws for any type outside its four cases, so the collage
            // config is requested as Chaos, which produces a RandomPreprocessorConfig; since Chaos
            // skips the ratio factor, MaxRatioFactor stays unset for collages too.
            RandomPreprocessorConfig config = (RandomPreprocessorConfig)GetPreprocessorConfig(PreprocessorTypes.Chaos, inputName, printSize, database, 1d);
            double printPPcm = printSize.Ppi / 2.54d;
            config.MaxTileAngle = programConfig.ChaosMosaic.TileAngleVariation;
            config.MinTileAngle = -config.MaxTileAngle;
            config.MaxTileResolution = (int)Math.Pow(tileSizeCollage.Max * printPPcm, 2);
            config.MinTileResolution = (int)Math.Pow(tileSizeCollage.Min * printPPcm, 2);
            int tileCount = new RandomPreprocessor(config).GetRealTileCount(config, progressManager, null);
            double minNeededRepeatings = (Math.Floor((double)tileCount / database.Count) * 3 + 1);
            if(minNeededRepeatings > config.MaxTileUseCount)
            {
                config.MaxTileUseCount = (int)minNeededRepeatings;
            }
            config.MinTileEqualDistance = (int)(2 * tileSizeCollage.Max * printPPcm);
            
            Logger.Log(LogType.Message, ObjectName, $"Generated a new ChaosPreprocessorConfig: TileCount: {tileCount}, MaxTileUseCount: {config.MaxTileUseCount}, MosaicResolution: {config.MosaicResolution}, MinTileEqualDistance: {config.MinTileEqualDistance}, MaxRatioDiff: {config.MaxRatioDiff}");

            return config;
        }

        /// <summary>
        /// TileCount is first derived from StartSize and then replaced by the count the
        /// preprocessor reports, which is what the repeat limit is based on.
        /// </summary>
        private DetailPreprocessorConfig GetDetailPreprocessorConfig(string inputName, PrintSize printSize, int noise, MosaicDatabase database)
        {
            MosaicDatabaseStatistic dbStats = new MosaicDatabaseStatistic(database);
            SKPointI tiles = GetTileCount(printSize, programConfig.DetailMosaic.StartSize);
            int tileCount = tiles.X * tiles.Y;
            DetailPreprocessorConfig config = (DetailPreprocessorConfig)GetPreprocessorConfig(PreprocessorTypes.Detail, inputName, printSize, database, 1d);
            config.CropInputBitmap = true;
            config.MaxNoise = noise;
            config.MaxRefiningSteps = programConfig.DetailMosaic.MaxRefiningSteps;
            config.TileCount = tileCount;
            config.TileFormat = dbStats.DominantPictureFormat;
            int realTileCount = new DetailPreprocessor(config).GetRealTileCount(config, progressManager, null);
            // Detail multiplies by 4 rather than 3: 900 real tiles over 300 dominant-format
            // pictures gives 3*4 + 1 = 13 uses per picture.
            double minNeededRepeatings = (Math.Floor((double)realTileCount / dbStats.DominantCount) * 4 + 1);
            if (minNeededRepeatings > config.MaxTileUseCount)
            {
                config.MaxTileUseCount = (int)minNeededRepeatings;
            }                                    
            
            config.MinTileEqualDistance = (int)(2 * Math.Sqrt(config.MosaicResolution) / Math.Sqrt(config.TileCount));

            double printPPcm = printSize.Ppi / 2.54d;            
            // The final distance is StartSize in pixels, e.g. 2 cm at 254 ppi gives 200.
            config.MinTileEqualDistance = (int)(programConfig.DetailMosaic.StartSize * printPPcm);

            Logger.Log(LogType.Message, ObjectName, $"Generated a new DetailPreprocessorConfig: TileCount: {realTileCount}, MaxTileUseCount: {config.MaxTileUseCount}, MosaicResolution: {config.MosaicResolution}, MinTileEqualDistance: {config.MinTileEqualDistance}, MaxRatioDiff: {config.MaxRatioDiff}");

            return config;
        }

        private ParquetPreprocessorConfig GetParquetPreprocessorConfig(string inputName, PrintSize printSize, double tileWidthCm, MosaicDatabase database)
        {
            MosaicDatabaseStatistic dbStats = new MosaicDatabaseStatistic(database);
            SKPointI tiles = GetTileCount(printSize, tileWidthCm);
            int tileCount = tiles.X * tiles.Y;
            double minNeededRepeatings = (Math.Floor((double)tileCount / dbStats.DominantCount) * 3 + 1);
            ParquetPreprocessorConfig config = (ParquetPreprocessorConfig)GetPreprocessorConfig(PreprocessorTypes.Parquet, inputName, printSize, database, minNeededRepeatings);
            config.TileCount = tileCount;
            // Ties fall into the second branch, where equal counts round to 1 and give P1L1.
            if (dbStats.CountPortrait < dbStats.CountLandscape)
            {
                // The ratio is rounded to the nearest whole number: 300 landscape over 100
                // portrait gives 3 and P1L3, and ratios of 3.5 or more select P1L4.
                switch ((int)Math.Round((double)dbStats.CountLandscape / dbStats.CountPortrait))
                {
                    case 0:
                    case 1: config.Pattern = ParquetPreprocessor.Patterns.P1L1; break;
                    case 2: config.Pattern = ParquetPreprocessor.Patterns.P1L2; break;
                    case 3: config.Pattern = ParquetPreprocessor.Patterns.P1L3; break;
                    default: config.Pattern = ParquetPreprocessor.Patterns.P1L4; break;
                }
            }
            else
            {
                // The mirror case for more portrait pictures: 250 portrait over 100 landscape
                // gives 2.5, which Math.Round rounds to even, 2, so the pattern is P2L1.
                switch ((int)Math.Round((double)dbStats.CountPortrait / dbStats.CountLandscape))
                {
                    case 0:
                    case 1: config.Pattern = ParquetPreprocessor.Patterns.P1L1; break;
                    case 2: config.Pattern = ParquetPreprocessor.Patterns.P2L1; break;
                    case 3: config.Pattern = ParquetPreprocessor.Patterns.P3L1; break;
                    default: config.Pattern = ParquetPreprocessor.Patterns.P4L1; break;
                }
            }
            config.MinTileEqualDistance = (int)(4 * Math.Sqrt(config.MosaicResolution) / Math.Sqrt(config.TileCount));
            
            Logger.Log(LogType.Message, ObjectName, $"Generated a new ParquettPreprocessorConfig: Pattern: {config.Pattern}, TileCount: {config.TileCount}, MaxTileUseCount: {config.MaxTileUseCount}, MosaicResolution: {config.MosaicResolution}, MinTileEqualDistance: {config.MinTileEqualDistance}, MaxRatioDiff: {config.MaxRatioDiff}");

            return config;
        }

        /// <summary>
        /// Builds the settings common to every preprocessor; the type only picks the config class,
        /// and the callers cast the result back to that class.
        /// </summary>
        private MosaicPreprocessorConfig GetPreprocessorConfig(PreprocessorTypes type, string inputName, PrintSize printSize, MosaicDatabase database, double minNeededRepeatings)
        {
            MosaicPreprocessorConfig config;
            switch (type)
            {
                case PreprocessorTypes.Classic:
                    config = new ClassicPreprocessorConfig();
                break;
                
                case PreprocessorTypes.Parquet:
                    config = new ParquetPreprocessorConfig();
                break;

                case PreprocessorTypes.Chaos:
                    config = new RandomPreprocessorConfig();
                break;

                case PreprocessorTypes.Detail:
                    config = new DetailPreprocessorConfig();
                break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(type));
            }

            // ForceUseAllTiles is set for every kind, together with the temp input and mask paths
            // written earlier by DoCalculation.
            config.ForceUseAllTiles = true;
            config.InputName = inputName;
            config.InputMaskName = programConfig.TmpInputPathMask;
            config.IgnoreExifData = programConfig.IgnoreExifData;
            config.SmartCrop = programConfig.SmartCrop;
            config.IsDemo = false;
            config.MaxRatioDiff = 0.5d;

            // Chaos configs, and so collage configs, keep their own MaxRatioFactor; all other
            // kinds get 2.0 with SmartCrop and 1.6 without.
            if (type != PreprocessorTypes.Chaos)
            {
                config.MaxRatioFactor = programConfig.SmartCrop ? SmartCropRatioFactor : CenterCropRatioFactor;
            }

            config.MosaicResolution = printSize.GetResolution();
            // The base of 3 uses per picture can only be raised, never lowered: a
            // minNeededRepeatings of 1 keeps 3, while 7 raises it to 7.
            config.MaxTileUseCount = 3;
            if (minNeededRepeatings > config.MaxTileUseCount)
            {
                config.MaxTileUseCount = (int)minNeededRepeatings;
            }
            config.UsedDatabases.Add(database);

            return config;
        }

        /// <summary>
        /// Both divisions are truncated, so 61.5 cm by 40 cm with 2 cm tiles gives 30 by 20 tiles.
        /// </summary>
        private SKPointI GetTileCount(PrintSize printSize, double tileWidthCm)
        {
            SKSize printSizeCm = printSize.GetSize(PrintSize.Unit.Centimeter);
            return new SKPointI((int)(printSizeCm.Width / tileWidthCm), (int)(printSizeCm.Height / tileWidthCm));
        }

        /// <summary>
        /// Renders the prepared data once, then for each blend value adds a rendering to the
        /// solution with the input drawn over a copy of the result; a collage gets one rendering
        /// with blend 0 and no overlay.
        /// </summary>
        private void RenderMosaic(PrintSize printSize, PostprocessorData renderData, MosaicSolution solution, PreprocessorTypes preprocessorType)
        {
            CompleteRenderConfig config = new CompleteRenderConfig();
            // The renderer itself mixes in none of the original, because the blending is done
            // afterwards for each blend value.
            config.BlendPercentOriginal = 0;

            if (preprocessorType == PreprocessorTypes.Chaos || preprocessorType == PreprocessorTypes.Collage)
            {
                // Frame and shadow widths are given in millimetres: 2 mm at 254 ppi is 10 px/mm,
                // giving 20 px, and Ceiling makes 1.5 mm at 300 ppi (17.7) into 18.
                double printPPmm = printSize.Ppi / 25.4d;
                config.SetInputBitmapAsBackground = false;

                if (preprocessorType == PreprocessorTypes.Chaos)
                {
                    config.AddFrame = programConfig.ChaosMosaic.AddFrame;
                    config.FrameWidth = (int)Math.Ceiling(programConfig.ChaosMosaic.FrameWidthMm * printPPmm);
                    config.FrameColor = programConfig.ChaosMosaic.FrameColor;
                    config.AddShadow = programConfig.ChaosMosaic.AddShadow;
                    config.ShadowWidth = (int)Math.Ceiling(programConfig.ChaosMosaic.ShadowWidthMm * printPPmm);
                    config.BackgroundColor = programConfig.ChaosMosaic.BackgroundColor;
                    config.SetBackgroundColor = programConfig.ChaosMosaic.SetBackgroundColor;
                    config.RenderCutOffTiles = programConfig.ChaosMosaic.RenderCutOffTiles; 
                }
                else
                {
                    config.AddFrame = programConfig.CollageMosaic.AddFrame;
                    config.FrameWidth = (int)Math.Ceiling(programConfig.CollageMosaic.FrameWidthMm * printPPmm);
                    config.FrameColor = programConfig.CollageMosaic.FrameColor;
                    config.AddShadow = programConfig.CollageMosaic.AddShadow;
                    config.ShadowWidth = (int)Math.Ceiling(programConfig.CollageMosaic.ShadowWidthMm * printPPmm);
                    config.BackgroundColor = programConfig.CollageMosaic.BackgroundColor;
                    config.SetBackgroundColor = programConfig.CollageMosaic.SetBackgroundColor;
                    config.RenderCutOffTiles = programConfig.CollageMosaic.RenderCutOffTiles;
                }                
            }
            else
            {
                // Classic, Parquet and Detail never get a frame or a shadow.
                config.AddFrame = false;
                config.AddShadow = false;
            }

            Logger.Log(LogType.Message, ObjectName, $"Start rendering...");
            using SKBitmap rendered = new CompleteRenderer(config).Render(renderData, false, progressManager);

            Logger.Log(LogType.Message, ObjectName, $"Rendering complete...");
            if (preprocessorType == PreprocessorTypes.Collage)
            {
                MosaicRendering rendering = new MosaicRendering();
                rendering.BlendValue = 0;
                solution.Renderings.Add(rendering);
                rendering.SetBitmapData(rendered);
                return;
            }

            using SKBitmap input = renderData.GetInputBitmap(programConfig.IgnoreExifData);

            // If the loop is cancelled, the renderings already added stay in the solution and
            // later blend values are not produced.
            foreach (double blendValue in programConfig.BlendValues.Items)
            {
                if (progressManager != null && progressManager.IsTerminated)
                {
                    return;
                }

                try
                {
                    Logger.Log(LogType.Message, ObjectName, $"Blending bitmap ({blendValue}%)...");
                    MosaicRendering rendering = new MosaicRendering();
                    rendering.BlendValue = blendValue;
                    solution.Renderings.Add(rendering);

                    using SKBitmap mosaic = rendered.Copy();

                    // The input is resized to the renderer's output size so that the overlay lines
                    // up pixel for pixel when drawn at the origin.
                    SKBitmap overlay = input.Resize(renderData.OutputSize);
                    // When cut-off tiles are not rendered, the input is made transparent wherever
                    // mosaic shows the background color, so the overlay only tints the tiles.
                    if (preprocessorType == PreprocessorTypes.Chaos && !programConfig.ChaosMosaic.RenderCutOffTiles)
                    {
                        using (SKBitmap resized = overlay)
                        {
                            // The resized input is disposed as soon as the masked copy exists, and
                            // overlay then points to the new bitmap.
                            overlay = mosaic.SetColorToTransparency(resized, programConfig.ChaosMosaic.BackgroundColor);
                        }
                    }

                    // A negative step lowers the overlay's alpha: blend 40 gives -(255 - 102) =
                    // -153, blend 100 gives 0 (fully opaque) and blend 0 gives -255.
                    short incrementValue = (short)-(255 - 2.55 * blendValue);

                    // The alpha step is applied to the resized input only, so the rendered mosaic
                    // itself stays opaque and the input is drawn over it at the chosen strength.
                    using (SKBitmap unblended = overlay)
                    {
                        overlay = unblended.IncrementAlphaChannel(incrementValue);
                    }
                    // On Mono the bitmap is saved as PNG and decoded again from the start of the
                    // stream before it is drawn as an overlay.
                    if(MonoExtension.IsRunningOnMono)
                    {
                        using (SKBitmap encoded = overlay)
                        using (MemoryStream stream = new MemoryStream())
                        {
                            encoded.Save(stream, SKEncodedImageFormat.Png, 100);
                            stream.Position = 0;
                            using (SKData pngData = SKData.Create(stream))
                            {
                                overlay = SKBitmap.Decode(pngData);
                            }
                        }
                    }

                    // The overlay is disposed right after drawing, while the mosaic copy is
                    // disposed by its using once SetBitmapData has been called.
                    mosaic.DrawOverlayBitmap(overlay, new SKPointI(0, 0));
                    overlay.Dispose();

                    rendering.SetBitmapData(mosaic);

                    GC.Collect();
                }
                catch (Exception exp)
                {                    
                    // The blend value is logged with the error, and the rethrow ends the loop and
                    // leaves DoCalculation through its finally block.
                    Logger.Log(exp, LogType.Error, ObjectName, $"Error alphablending mosaic [{blendValue}%]");
                    throw;
                }
            }
        }

        /// <summary>
        /// Used both as the log source and as the localization key for the no-pictures dialog.
        /// </summary>
        public string ObjectName => "Rapid.MosaicCreator";
    }
}
