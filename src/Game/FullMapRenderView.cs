using System.Collections.Generic;
using UnityEngine;

namespace RepoClientTools.Game
{
    /// <summary>
    /// While the full map's camera renders, hides the world-space marker captions (FullMapLabels
    /// draws them on screen instead) and the source camera's scanlines. HudScanlineFilter does the
    /// counted hiding and restoring; this adds the captions of every active overlay floor.
    /// </summary>
    public sealed class FullMapRenderView : HudScanlineFilter
    {
        private readonly List<Renderer> hidden = new List<Renderer>();

        public void Configure(Camera target, Camera source)
        {
            Transform parent = source.transform.parent;
            Configure(target, parent == null ? null : parent.Find("Scanlines"));
        }

        protected override Renderer[] Collect(Renderer[] scanlines)
        {
            // Captions come and go with the markers, so they are gathered again for each render.
            hidden.Clear();
            hidden.AddRange(scanlines);
            foreach (MapOverlayFloor floor in MapOverlayFloor.Active)
                if (floor && floor.CaptionRenderers != null)
                    hidden.AddRange(floor.CaptionRenderers);
            return hidden.ToArray();
        }
    }
}
