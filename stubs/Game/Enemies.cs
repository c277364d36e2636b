// Stand-in for the game: enemies, their health and the director that spawns them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Localization;

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new();
    private void Awake() => instance = this;
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public LocalizedString enemyNameLocalized;
    public bool Spawned;
    private Enemy Enemy;

    // Host: a spawned enemy: a parent, its Enemy (with health, a centre 1 m up and a mesh parent), listed by the director.
    public static EnemyParent Spawn(string name, int health, Vector3 position)
    {
        var root = new GameObject(name);
        root.transform.position = position;
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = name;
        var body = new GameObject("Enemy");
        body.transform.SetParent(root.transform, false);
        var hp = body.AddComponent<EnemyHealth>();
        hp.health = health;
        hp.meshParent = new GameObject("Mesh").transform;
        hp.meshParent.SetParent(body.transform, false);
        parent.Enemy = body.AddComponent<Enemy>();
        parent.Enemy.Link(parent, hp);
        parent.Enemy.CenterTransform = new GameObject("Center").transform;
        parent.Enemy.CenterTransform.SetParent(body.transform, false);
        parent.Enemy.CenterTransform.localPosition = Vector3.up;
        if (EnemyDirector.instance) EnemyDirector.instance.enemiesSpawned.Add(parent);
        parent.Spawned = true;
        hp.OnSpawn();
        return parent;
    }

    // Killed: the enemy leaves the level until it spawns again.
    public void Despawn()
    {
        Spawned = false;
        if (Enemy) Enemy.gameObject.SetActive(false);
    }
}

public class Enemy : MonoBehaviour
{
    public Transform CenterTransform;
    private EnemyHealth Health;
    private EnemyParent EnemyParent;

    internal void Link(EnemyParent parent, EnemyHealth health) { EnemyParent = parent; Health = health; }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public Transform meshParent;
    private int healthCurrent;

    // Every client receives the hit; only the master (or singleplayer) lowers the health, and kills at zero.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtRPC(int _damage, Vector3 _hurtDirection, PhotonMessageInfo _info)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || healthCurrent <= 0) return;
        healthCurrent = Mathf.Max(0, healthCurrent - _damage);
        var parent = GetComponentInParent<EnemyParent>();
        if (healthCurrent == 0 && parent) parent.Despawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawn() => healthCurrent = health;
}
