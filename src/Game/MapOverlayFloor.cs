/*
 * Marker component that keeps a shared static set of its enabled instances and holds sprite and
 * caption references for other code to fill and read.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RepoClientTools.Game
{
    public sealed class MapOverlayFloor : MonoBehaviour
    {
        internal static readonly HashSet<MapOverlayFloor> Active = new HashSet<MapOverlayFloor>();
        public SpriteRenderer Sprite { get; set; }
        internal Color? CaptionTint { get; set; }
        public TextMesh Caption { get; set; }
        public Renderer[] CaptionRenderers { get; set; }

        private void OnEnable()  { Active.Add(this); }
        private void OnDisable() { Active.Remove(this); }
    }
}
