using RepoClientTools.Core;
using RepoClientTools.Game;
using UnityEngine;

namespace RepoClientTools.Features;

// Marks every room of the level explored, so the whole map shows.
internal sealed class RevealRooms : Feature
{
    private float nextScan;

    public override string Category => "Map";
    public override string Key => "RevealRooms";
    public override string Label => "Reveal all rooms";
    public override string JapaneseLabel => "全ての部屋をマップに表示";

    public override void Tick()
    {
        // Rooms are looked up at most once a second of unscaled time.
        if (!LocalGame.InLevel || Time.unscaledTime < nextScan) return;
        nextScan = Time.unscaledTime + 1f;
        foreach (var room in Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
            if (room && !room.Explored) room.SetExplored();
    }

    // Zero lets the first Tick of the next level reveal it at once.
    public override void Reset() => nextScan = 0f;
}
