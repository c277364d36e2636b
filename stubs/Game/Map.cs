// Stand-in for the game: the level map, the handheld map tool, the backtrack dots, rooms and the level generator.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Host builds: ActiveParent (map camera rendering into "Dirt Finder Map Texture", a "Scanlines" sibling),
// OverLayerParent holding the MapLayers with their MapObjects, and the ValuableObject prefab.
public class Map : MonoBehaviour
{
    public static Map Instance;
    // World height of one floor: floor N stands at y = N * FloorHeight.
    public const float FloorHeight = 4f;
    public bool Active;
    public GameObject ActiveParent;
    public Transform OverLayerParent;
    public float Scale = 0.1f;
    public List<MapLayer> Layers = new();
    public int PlayerLayer;
    public GameObject ValuableObject;

    private void Awake() => Instance = this;

    private void Update()
    {
        var local = SemiFunc.PlayerAvatarLocal();
        if (local) PlayerLayer = Floor(local.transform.position.y + 1f);
    }

    public void ActiveSet(bool active)
    {
        Active = active;
        if (ActiveParent) ActiveParent.SetActive(active);
    }

    public MapLayer GetLayerParent(float height)
    {
        int floor = Floor(height);
        return Layers.Find(layer => layer && layer.layer == floor);
    }

    private static int Floor(float height) => Mathf.FloorToInt(height / FloorHeight);
}

public class MapLayer : MonoBehaviour
{
    public int layer;
}

// A piece of the drawn map (a room's floor plan); carries a renderer.
public class MapObject : MonoBehaviour { }

public class MapValuable : MonoBehaviour
{
    public SpriteRenderer spriteRenderer;
}

// The handheld map: ToggleMap (or the host's Show) raises it and turns the map on.
public class MapToolController : MonoBehaviour
{
    public static MapToolController instance;
    public MeshRenderer DisplayMesh;
    private bool Active;

    private void Awake() => instance = this;

    private void Update()
    {
        if (InputManager.instance && InputManager.instance.KeyDown(InputKey.ToggleMap)) Show(!Active);
    }

    public void Show(bool active)
    {
        Active = active;
        if (DisplayMesh) DisplayMesh.gameObject.SetActive(active);
        if (Map.Instance) Map.Instance.ActiveSet(active);
    }
}

public class MapBacktrack : MonoBehaviour
{
    public GameObject pointPrefab;
    public float spacing = 1f;
    public float pointWait = 0.1f;
}

public class MapBacktrackPoint : MonoBehaviour
{
    public SpriteRenderer spriteRenderer;
    public AnimationCurve curve;
    public bool animating;

    // One pulse: the dot grows and shrinks along the curve over a second, faint when on another floor.
    public void Show(bool _sameLayer) => StartCoroutine(Pulse(_sameLayer));

    private IEnumerator Pulse(bool sameLayer)
    {
        animating = true;
        var color = spriteRenderer.color;
        color.a = sameLayer ? 1f : 0.3f;
        spriteRenderer.color = color;
        for (float time = 0f; time < 1f; time += Time.deltaTime)
        {
            transform.localScale = Vector3.one * (curve != null ? curve.Evaluate(time) : 1f);
            yield return null;
        }
        transform.localScale = Vector3.zero;
        animating = false;
    }
}

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public bool Explored;
    // Host: the map pieces of this room, shown once it is explored.
    public List<MapObject> MapObjects = new();

    public void SetExplored()
    {
        Explored = true;
        foreach (var piece in MapObjects)
            if (piece) piece.gameObject.SetActive(true);
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new();
    private void Awake() => Instance = this;
}

public class LevelPoint : MonoBehaviour
{
    public RoomVolume Room;
}
