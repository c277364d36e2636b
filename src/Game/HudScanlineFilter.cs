/*
 * Hides a set of scanline renderers while one camera draws, then puts back each renderer's own
 * forceRenderingOff flag. Configure must run first; until then Hide does nothing. The built-in
 * pipeline reaches Hide and Restore through OnPreCull and OnPostRender, and scriptable pipelines
 * reach them through the camera-rendering events, filtered to the configured camera. A nesting
 * counter lets only the outermost pair save and restore.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace RepoClientTools.Game
{
    public class HudScanlineFilter : MonoBehaviour
    {
        private Camera camera;
        private Renderer[] scanlineRenderers;
        private Renderer[] renderers;
        /// <summary>
        /// Saved flags, indexed in step with renderers.
        /// </summary>
        private bool[] previous;
        private int nesting;

        public void Configure(Camera target, Transform scanlines)
        {
            camera = target;
            // Inactive children are included. A missing transform gives an empty set, so hiding
            // still nests but touches nothing.
            renderers = scanlineRenderers = scanlines ? scanlines.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
            previous = new bool[renderers.Length];
        }

        private void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += BeforeSrpRender;
            RenderPipelineManager.endCameraRendering += AfterSrpRender;
        }

        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= BeforeSrpRender;
            RenderPipelineManager.endCameraRendering -= AfterSrpRender;
            if (nesting > 0)
            {
                // If the component is disabled mid-render, any nesting collapses to one so the
                // single Restore writes the saved flags back.
                nesting = 1;
                Restore();
            }
        }

        private void OnPreCull() { Hide(); }
        private void OnPostRender() { Restore(); }

        private void BeforeSrpRender(ScriptableRenderContext context, Camera target)
        {
            if (target == camera)
                Hide();
        }

        private void AfterSrpRender(ScriptableRenderContext context, Camera target)
        {
            if (target == camera)
                Restore();
        }

        /// <summary>
        /// The renderers one render hides, chosen by the outermost Hide. A subclass can add its own.
        /// </summary>
        protected virtual Renderer[] Collect(Renderer[] scanlines) => scanlines;

        private void Hide()
        {
            // Post-increment lets only the call that finds zero go on. Two nested Hides leave
            // nesting at 2, and only the second Restore restores.
            if (renderers == null || nesting++ != 0)
                return;
            renderers = Collect(scanlineRenderers);
            if (previous.Length < renderers.Length)
                previous = new bool[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                if (!renderers[i]) continue;
                previous[i] = renderers[i].forceRenderingOff;
                renderers[i].forceRenderingOff = true;
            }
        }

        private void Restore()
        {
            // An unmatched Restore at zero returns without going negative.
            if (nesting == 0 || --nesting != 0)
                return;
            for (int i = 0; i < renderers.Length; i++)
            {
                if (!renderers[i]) continue;
                renderers[i].forceRenderingOff = previous[i];
            }
        }
    }
}
