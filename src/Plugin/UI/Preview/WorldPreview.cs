using System;
using System.Threading.Tasks;
using Worldhalla.Plugin.UI.Preview.Rendering;
using Worldhalla.Plugin.UI.Preview.Styles;

namespace Worldhalla.Plugin.UI.Preview;

/// Owns the live renders for one world. At most one generation runs and the newest request
/// replaces whatever was queued, so settings only need to push a version-tagged
/// request instead of queuing the middle of a slider drag.
public sealed class WorldPreview(int previewSize)
{
    private const int PREVIEW_SUPERSAMPLING = 3;

    private int previewSize = previewSize;
    private int version;

    private Func<PreviewGeneration> wanted;
    private PreviewGeneration running;
    private int runningVersion;

    private WorldGenerator generator;
    private Exception failure;

    private PreviewCache cache;
    private DetailsRender wholeDetails;
    private DetailsRender details;
    private DetailsRender pendingDetails;

    public PreviewRender Main { get; private set; }

    public Phase CurrentPhase
    {
        get
        {
            // With no request there is nothing to report, even if stale outputs were left behind.
            if (wanted == null) return Phase.Idle;
            if (failure != null || Main?.Error != null) return Phase.Failed;
            if (Main == null) return Phase.Generating;
            return Main.IsComplete ? Phase.Done : Phase.Sampling;
        }
    }

    /// The heightmap is only available after the generation has finished.
    public bool CanShowDetails => generator != null;

    /// The settled generator once generation has finished, otherwise null.
    public WorldGenerator Generator => generator;

    /// The world's radius, once the generator has settled.
    public float? WorldRadius => generator == null ? null : PreviewSampling.WorldRadius(generator);

    /// The progress of the running generation, as long as it belongs to the current request.
    public float? GenerationProgress => this.runningVersion == version ? running?.Progress : null;

    public DetailsRender WholeDetails => wholeDetails;

    public void Request(Func<PreviewGeneration> startGeneration)
    {
        DropOutputs();
        // Bumping the version makes a generation still running for an older request get discarded
        // when it completes.
        version++;
        wanted = startGeneration;
    }

    public void Clear()
    {
        DropOutputs();
        version++;
        wanted = null;
    }

    public void Tick()
    {
        var awaitedTask = running?.Completion;
        if (awaitedTask is { IsCompleted: true })
        {
            // Completions from superseded requests are dropped, so only the current request can
            // set the generator or a failure.
            if (runningVersion == version)
            {
                if (awaitedTask.Status == TaskStatus.RanToCompletion)
                    generator = awaitedTask.Result;
                else
                    failure = awaitedTask.Exception?.InnerException ?? (Exception)awaitedTask.Exception ?? new OperationCanceledException();
            }

            running = null;
        }

        // A stored failure stops the request from being retried on every tick until a new request
        // or Clear.
        if (running == null && wanted != null && generator == null && failure == null)
        {
            // The version is recorded before starting, so a request arriving mid-generation leaves
            // this one marked stale.
            runningVersion = version;
            running = wanted();
        }

        if (generator != null && Main == null)
            Main = PreviewRender.Start(generator, PreviewSampling.WorldRadius(generator), previewSize, PREVIEW_SUPERSAMPLING, new SimplePreviewStyle());
    }

    /// The zoom level this view needs first, paired with a complete map so panning around an unfinished zoom stays sharp
    public DetailsRender EnsureDetails(PreviewView view)
    {
        if (generator == null) return null;
        // The cache and whole-map render are shared by every view of one generator and dropped
        // with it in DropOutputs.
        cache ??= new PreviewCache(PreviewSampling.WorldRadius(generator), PreviewView.CELLS);
        wholeDetails ??= DetailsRender.Start(generator, cache, PreviewView.Whole, DetailsRender.COARSEST_BLOCK, new HdrPreviewStyle());

        // Only one zoomed render is pending at a time; a newer view waits until it is ready, and
        // the old one stays shown meanwhile.
        if (pendingDetails is { IsReady: true })
        {
            // Both sets of pixels are correct, they're just at different levels, and discarding the
            // settled one for the cheaper one forced at every level always lands blurry for a while.
            details = pendingDetails;
            pendingDetails = null;
        }

        if (pendingDetails == null && (details == null || !details.view.Equals(view)))
        {
            // The whole-map render is shared, so it must never be canceled when switching away
            // from it.
            if (!ReferenceEquals(details, wholeDetails)) details?.Cancel();
            if (view.IsWhole)
                details = wholeDetails;
            else
                pendingDetails = DetailsRender.Start(generator, cache, view, CoarsestBlock(view), new HdrPreviewStyle());
        }

        return details;
    }

    /// Starts from coarse blocks while the whole map is still sampling, and only from the blocks
    /// the whole map doesn't already cover once it is complete.
    private int CoarsestBlock(PreviewView view) => wholeDetails.IsComplete ? Math.Max(1, PreviewView.MAX_ZOOM / (2 * view.cellsPerPixel)) : DetailsRender.COARSEST_BLOCK;

    public Exception GetFailure() => failure ?? Main?.Error ?? wholeDetails?.Error ?? details?.Error;

    private void DropOutputs()
    {
        // Every render is canceled before the references are dropped, so nothing keeps drawing
        // from a generator that is gone.
        running?.Cancel();
        Main?.Cancel();
        wholeDetails?.Cancel();
        details?.Cancel();
        pendingDetails?.Cancel();
        Main = null;
        wholeDetails = null;
        details = null;
        pendingDetails = null;
        cache = null;

        generator = null;
        failure = null;
    }

    public enum Phase { Idle, Generating, Sampling, Done, Failed }
}
