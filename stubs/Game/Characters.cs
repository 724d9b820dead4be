// Stand-in for the game's characters and the player's surroundings (Character, Player, BaseAI,
// GameCamera, EffectArea, RandEventSystem, Heightmap.Biome): the members the mod calls, reads by
// reflection or patches (patched methods private and not inlined). Fields marked as the stand-in's are
// the situation the host sets.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap
{
    public enum Biome { None = 0, Meadows, BlackForest, Swamp, Mountain, Plains, DeepNorth, Ocean, Mistlands }
}

public class Character : MonoBehaviour
{
    protected static readonly List<Character> s_characters = new List<Character>();

    // The stand-in's: a creature's situation.
    public bool m_boss, m_tamed;
    float m_health = 100f;

    public static List<Character> GetAllCharacters() { return s_characters; }
    public virtual bool IsPlayer() { return false; }
    public bool IsDead() { return m_health <= 0f; }
    public bool IsBoss() { return m_boss; }
    public bool IsTamed() { return m_tamed; }
    public BaseAI GetBaseAI() { return GetComponent<BaseAI>(); }
    public float GetHealth() { return m_health; }
    public float GetMaxHealth() { return 100f; }
    public void SetHealth(float health) { m_health = Mathf.Max(0f, Mathf.Min(health, GetMaxHealth())); }
    public float GetHealthPercentage() { return m_health / GetMaxHealth(); }

    void Awake() { s_characters.Add(this); }
    void OnDestroy() { s_characters.Remove(this); }
}

public class Player : Character
{
    public static Player m_localPlayer;

    bool m_underRoof;
    // The stand-in's: the player's situation, set by the host.
    public bool m_inShelter, m_inInterior;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public long m_playerID;
    public bool UnderRoof { set { m_underRoof = value; } }

    public override bool IsPlayer() { return true; }
    public bool InShelter() { return m_inShelter; }
    public bool InInterior() { return m_inInterior; }
    public Heightmap.Biome GetCurrentBiome() { return m_biome; }
    public long GetPlayerID() { return m_playerID; }
    public bool IsTeleporting() { return false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        s_characters.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

public class BaseAI : MonoBehaviour
{
    // The stand-in's: whether the creature is after someone.
    public bool m_haveTarget;

    public bool HaveTarget() { return m_haveTarget; }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    void Awake() { instance = this; }

    // Follows the local player, a little above and behind.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (Player.m_localPlayer != null) transform.position = Player.m_localPlayer.transform.position + new Vector3(0f, 2f, -4f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class EffectArea : MonoBehaviour
{
    public enum Type { PlayerBase }

    static readonly List<EffectArea> s_areas = new List<EffectArea>();

    // The stand-in's: what kind of area, and how far it reaches.
    public Type m_type = Type.PlayerBase;
    public float m_radius = 20f;

    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius)
    {
        foreach (EffectArea a in s_areas)
            if (a.m_type == type && Vector3.Distance(a.transform.position, point) < a.m_radius + radius) return a;
        return null;
    }

    void Awake() { s_areas.Add(this); }
    void OnDestroy() { s_areas.Remove(this); }
}

public class RandomEvent
{
    public string m_name;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    // The stand-in's: the raid going on, if any.
    public RandomEvent m_activeEvent;

    void Awake() { instance = this; }
    public RandomEvent GetActiveEvent() { return m_activeEvent; }
}
