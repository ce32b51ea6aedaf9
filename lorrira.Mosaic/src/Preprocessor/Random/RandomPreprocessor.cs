/*
 * Places each queued collage tile with no colour matching. Every tile scans every picture of the
 * used databases and drops those at MaxTileUseCount, with a ratio the config rejects, or within
 * MinTileEqualDistance of an earlier spot of the same picture. Of the least used survivors, one is
 * picked at random. The use counts in dbItemUsed and the spots in positions feed later tiles'
 * choices. Tiles with no survivor go to the not-found queue.
 */
using lorrira.Mosaic.Database;
using lorrira.Mosaic.Preprocessor.Chaos;
using lorrira.Utils.Localization;
using lorrira.Utils.Progress;
using lorrira.Utils.Threading;

namespace lorrira.Mosaic.Preprocessor.Random;

/// <summary>
/// Collage: places pictures at random size, angle and position on a blank canvas until it is
/// covered (the coverage loop of ChaosPreprocessor). The canvas has no colours to match, so each
/// tile gets one of the least used pictures that fit it, chosen at random.
/// </summary>
public class RandomPreprocessor : ChaosPreprocessor
{
    public RandomPreprocessor(RandomPreprocessorConfig config)
        : base(config)
    {
    }

    protected override PostprocessorData SolveOptimizationData(PostprocessorData postprocessorData,
        MosaicPreprocessorConfig preprocessorConfig, ThreadQueue<OptimizationData> optimizationDataQueue,
        ThreadQueue<OptimizationData> notFoundOptimizationDataQueue, IProgressManager? progressManager)
    {
        // Emptied first, so after the run it holds only this run's unplaced tiles.
        notFoundOptimizationDataQueue.Clear();

        if (progressManager != null)
            progressManager.InitStart(LocalizationService.Instance.GetString("Preprocessor", "identifyTiles", optimizationDataQueue.Count, MosaicDatabase.GetDatabaseCount(preprocessorConfig.UsedDatabases)), optimizationDataQueue.Count);

        // Uses of every picture in this run, as MosaicPreprocessor counts them.
        foreach (MosaicDatabase database in preprocessorConfig.UsedDatabases)
        {
            // TryAdd keeps counts already present instead of setting them back to zero.
            foreach (DatabaseItem dbItem in database.Items)
                dbItemUsed.TryAdd(dbItem, 0);
        }

        optimizationDataQueue.DoneEnqueueing();
        while (optimizationDataQueue.Count > 0 && (progressManager == null || !progressManager.IsTerminated))
        {
            OptimizationData? optimizationData = optimizationDataQueue.Dequeue();
            if (optimizationData == null)
                break;

            RenderInfo renderInfo = optimizationData.RenderInfo;
            int lowestUse = int.MaxValue;
            int candidateCount = 0;
            int currentDatabaseIndex = -1;
            int currentDatabaseItemIndex = -1;

            for (int dbIndex = 0; dbIndex < preprocessorConfig.UsedDatabases.Count; dbIndex++)
            {
                MosaicDatabase database = preprocessorConfig.UsedDatabases[dbIndex];

                for (int dbItemIndex = 0; dbItemIndex < database.Items.Count; dbItemIndex++)
                {
                    DatabaseItem dbItem = database.Items[dbItemIndex];
                    int used = dbItemUsed[dbItem];

                    // Pictures already used more than the best so far can't win; equal counts stay
                    // in the draw.
                    if (used >= preprocessorConfig.MaxTileUseCount || used > lowestUse)
                        continue;
                    if (!preprocessorConfig.AcceptsRatio(renderInfo.Size, dbItem.BitmapStorage.Size))
                        continue;
                    if (preprocessorConfig.MinTileEqualDistance > 0)
                    {
                        double shortestDistance = GetShortestDistance(dbItem, renderInfo.Position, positions);
                        // NaN means the picture has no recorded spot yet, so distance does not
                        // rule it out.
                        if (!double.IsNaN(shortestDistance) && shortestDistance <= preprocessorConfig.MinTileEqualDistance)
                            continue;
                    }

                    // Among the least used pictures each one gets the same chance.
                    if (used < lowestUse)
                    {
                        lowestUse = used;
                        // A strictly less used picture drops all earlier candidates;
                        // random.Next(1) below is always 0, so it is selected at once.
                        candidateCount = 0;
                    }
                    candidateCount++;
                    // With three equally least used pictures, the second replaces the first with
                    // chance 1/2 and the third replaces the pick with chance 1/3, so each ends up
                    // with 1/3.
                    if (random.Next(candidateCount) == 0)
                    {
                        currentDatabaseIndex = dbIndex;
                        currentDatabaseItemIndex = dbItemIndex;
                    }
                }
            }

            // Index -1 means no picture passed the filters for this tile.
            if (currentDatabaseIndex >= 0)
            {
                renderInfo.DatabaseIndex = currentDatabaseIndex;
                renderInfo.DatabaseItemIndex = currentDatabaseItemIndex;
                renderInfo.Database = preprocessorConfig.UsedDatabases[currentDatabaseIndex];
                // DatabaseItem reads Database and DatabaseItemIndex, so both are set before the
                // count is raised.
                dbItemUsed[renderInfo.DatabaseItem]++;

                // Spots are grouped by the picture's hash code, the key GetShortestDistance is
                // given through positions.
                int hashCode = renderInfo.DatabaseItem.GetHashCode();
                if (!positions.ContainsKey(hashCode))
                    positions.Add(hashCode, new List<SkiaSharp.SKPointI>());
                positions[hashCode].Add(renderInfo.Position);

                // Inserting at index 0 leaves the list in reverse order of dequeuing.
                postprocessorData.RenderInformation.Insert(0, renderInfo);
            }
            else
                notFoundOptimizationDataQueue.Enqueue(optimizationData);

            if (progressManager != null)
                progressManager.Progress();
        }

        if (progressManager != null)
            progressManager.End();

        return postprocessorData;
    }
}
