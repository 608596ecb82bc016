/*
 * Each tick scans all live characters, records every Spirit Caller summon, and for each friendly
 * pairing tells the physics engine to ignore contact between every active collider of the two
 * bodies. UpdatePairs then restores any collider pair it did not meet again this tick, and prunes
 * collider caches for characters no longer live. The seen, live and characters sets are rebuilt
 * from scratch on each tick, while pairs and bodyCache persist between ticks until Clear runs on
 * disable or stop.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace PelvaBex;

/// <summary>
/// Ignores collisions between the four Spirit Caller summons and any character
/// that Valheim does not treat as an enemy. Active summon pairs are restored
/// when the pair goes away, changes colliders, disables the feature, or stops.
/// </summary>
internal sealed class SpiritCollisionFeature : QolFeature
{
    /// <summary>
    /// Holds the stable hashes of the summon prefab names, so they can be compared directly with
    /// the prefab hash stored on each character's ZDO.
    /// </summary>
    private static readonly HashSet<int> SpiritPrefabs = new HashSet<int>
    {
        "Boar_spiritcaller".GetStableHashCode(),
        "Wolf_spiritcaller".GetStableHashCode(),
        "Moose_spiritcaller".GetStableHashCode(),
        "Bjorn_spiritcaller".GetStableHashCode()
    };
    /// <summary>
    /// Keyed by the two colliders' instance IDs packed into one ulong, so each collider pair
    /// appears at most once however the two were found.
    /// </summary>
    private readonly Dictionary<ulong, Pair> pairs = new Dictionary<ulong, Pair>();
    /// <summary>
    /// Keys touched during the current tick; any stored pair missing from this set is restored at
    /// the end of the tick.
    /// </summary>
    private readonly HashSet<ulong> seen = new HashSet<ulong>();
    /// <summary>
    /// Scratch list, because removing entries from pairs while enumerating it would throw.
    /// </summary>
    private readonly List<ulong> removedPairs = new List<ulong>();
    private readonly Dictionary<Character, Bodies> bodyCache = new Dictionary<Character, Bodies>();
    private readonly HashSet<Character> live = new HashSet<Character>();
    private readonly List<Character> removedCharacters = new List<Character>();
    private readonly List<Node> characters = new List<Node>();

    public SpiritCollisionFeature(ConfigFile config)
        : base(config, "FriendlySpiritCollisions", "Friendly Spirit Caller collisions",
            "Anyone's four Spirit Caller summons pass through friendly characters. Every client and dedicated server must use matching settings; PvP-enabled players retain collision.") {}

    protected override void OnTick() => UpdatePairs();

    /// <summary>
    /// Enabling does nothing here; pairs are built on the next tick.
    /// </summary>
    protected override void OnToggle(bool next)
    {
        if (!next) Clear();
    }

    protected override void OnStop() => Clear();

    private void UpdatePairs()
    {
        seen.Clear();
        live.Clear();
        characters.Clear();
        foreach (var character in Character.GetAllCharacters())
        {
            if (!character || !character.gameObject.activeInHierarchy || character.IsDead()) continue;
            var view = character.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) continue;
            live.Add(character);
            characters.Add(new Node { Character = character, Spirit = SpiritPrefabs.Contains(view.GetZDO().GetPrefab()) });
        }
        // A spirit is matched against every other character, not only non-spirits.
        for (var s = 0; s < characters.Count; s++)
        {
            var spirit = characters[s];
            if (!spirit.Spirit) continue;
            for (var o = 0; o < characters.Count; o++)
            {
                var other = characters[o];
                // The o < s skip stops two spirits from being processed twice, once from each
                // side: with spirits at indices 0 and 2, s=0,o=2 runs and s=2,o=0 is skipped.
                if (s == o || (other.Spirit && o < s) || !Friendly(spirit.Character, other.Character)) continue;
                var spiritBodies = GetBodies(spirit.Character);
                var otherBodies = GetBodies(other.Character);
                foreach (var a in spiritBodies)
                {
                    foreach (var b in otherBodies)
                    {
                        // Cached lists can be up to half a second stale, so each collider is
                        // rechecked before use.
                        if (ActiveBody(a, spirit.Character) && ActiveBody(b, other.Character) && a != b) AddPair(a, b);
                    }
                }
            }
        }
        removedPairs.Clear();
        foreach (var pair in pairs)
        {
            if (!seen.Contains(pair.Key)) removedPairs.Add(pair.Key);
        }
        foreach (var key in removedPairs)
        {
            Restore(pairs[key]);
            pairs.Remove(key);
        }
        removedCharacters.Clear();
        foreach (var cached in bodyCache)
        {
            if (!live.Contains(cached.Key)) removedCharacters.Add(cached.Key);
        }
        foreach (var key in removedCharacters) bodyCache.Remove(key);
    }

    private static bool Friendly(Character a, Character b)
    {
        // A PvP-enabled player is never friendly to anyone, so its collisions are always kept.
        if ((a.IsPlayer() && a.IsPVPEnabled()) || (b.IsPlayer() && b.IsPVPEnabled())) return false;
        // Both directions are checked, so a one-sided enemy relation still counts as hostile.
        return !BaseAI.IsEnemy(a, b) && !BaseAI.IsEnemy(b, a);
    }

    /// <summary>
    /// Cached colliders are revalidated periodically because children can be
    /// added to, removed from, or disabled on a Character after load.
    /// </summary>
    private List<Collider> GetBodies(Character character)
    {
        Bodies cache;
        if (!bodyCache.TryGetValue(character, out cache))
        {
            cache = new Bodies();
            bodyCache.Add(character, cache);
        }
        var root = character.GetCollider();
        var body = root ? root.attachedRigidbody : null;
        // The list is rebuilt when the root collider or its rigidbody changes, or at most every
        // 0.5 seconds.
        if (cache.Root != root || cache.Body != body || Time.time >= cache.RefreshAt)
        {
            cache.Root = root;
            cache.Body = body;
            cache.RefreshAt = Time.time + 0.5f;
            cache.Colliders.Clear();
            if (root) cache.Colliders.Add(root);
            if (body)
            {
                foreach (var collider in character.GetComponentsInChildren<Collider>(true))
                {
                    // Keeps only colliders on the root's rigidbody whose nearest Character
                    // ancestor is this one, excluding colliders that belong to another Character
                    // nested below it.
                    if (collider != root && collider.attachedRigidbody == body && collider.GetComponentInParent<Character>() == character) cache.Colliders.Add(collider);
                }
            }
        }
        return cache.Colliders;
    }

    private static bool ActiveBody(Collider collider, Character character)
    {
        if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy || collider.isTrigger) return false;
        var root = character.GetCollider();
        return collider == root || (root && root.attachedRigidbody &&
            collider.attachedRigidbody == root.attachedRigidbody && collider.GetComponentInParent<Character>() == character);
    }

    private void AddPair(Collider left, Collider right)
    {
        var a = left.GetInstanceID();
        var b = right.GetInstanceID();
        // Orders the pair by instance ID so that (x, y) and (y, x) yield one key. For IDs 7 and
        // -3, the swap gives a=-3, b=7, and the uint cast puts 0xFFFFFFFD in the high 32 bits and
        // 7 in the low.
        if (a > b) { var t = left; left = right; right = t; var n = a; a = b; b = n; }
        var key = ((ulong)(uint)a << 32) | (uint)b;
        seen.Add(key);
        Pair pair;
        // The same key now maps to different collider objects, so the old pair is restored before
        // it is replaced.
        if (pairs.TryGetValue(key, out pair) && (pair.A != left || pair.B != right))
        {
            Restore(pair);
            pairs.Remove(key);
        }
        if (!pairs.TryGetValue(key, out pair))
        {
            // Whether the pair was already ignored is captured only once, when first recorded, so
            // Restore never re-enables an ignore set elsewhere.
            pair = new Pair { A = left, B = right, PreviouslyIgnored = Physics.GetIgnoreCollision(left, right) };
            pairs.Add(key, pair);
        }
        if (!Physics.GetIgnoreCollision(left, right)) Physics.IgnoreCollision(left, right, true);
    }

    private static void Restore(Pair pair)
    {
        // Skips colliders that have been destroyed, and pairs that were ignored before this
        // feature touched them.
        if (pair.A && pair.B && !pair.PreviouslyIgnored) Physics.IgnoreCollision(pair.A, pair.B, false);
    }

    private void Clear()
    {
        foreach (var pair in pairs.Values) Restore(pair);
        pairs.Clear();
        bodyCache.Clear();
        seen.Clear();
        live.Clear();
        characters.Clear();
    }

    private sealed class Pair
    {
        public Collider A;
        public Collider B;
        public bool PreviouslyIgnored;
    }

    private sealed class Bodies
    {
        public Collider Root;
        public Rigidbody Body;
        public float RefreshAt;
        public readonly List<Collider> Colliders = new List<Collider>();
    }

    private struct Node
    {
        public Character Character;
        public bool Spirit;
    }
}
