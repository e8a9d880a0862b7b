// Stand-in for the game's liquid volumes (water and tar): characters inside a volume get its surface level.
using System.Collections.Generic;
using UnityEngine;

// Shared volume logic: a horizontal radius and a depth below the surface (transform.position.y).
// Each frame characters entering or leaving the volume go through OnTriggerEnter/OnTriggerExit with their collider.
public abstract class LiquidVolume : MonoBehaviour
{
    public float m_radius = 20f, m_depth = 10f;
    public abstract LiquidType Type { get; }
    public abstract List<IWaterInteractable> Members { get; }

    /// <summary>
    /// The surface here is flat: every point gets the volume's own height and nothing else, unlike
    /// the game's water, whose level rises and falls with its waves.
    /// </summary>
    public float GetSurface() => transform.position.y;

    public bool Contains(Vector3 p)
    {
        Vector3 c = transform.position;
        return new Vector3(p.x - c.x, 0f, p.z - c.z).magnitude <= m_radius && p.y <= c.y + 0.5f && p.y >= c.y - m_depth;
    }

    /// <summary>
    /// Membership comes from polling positions with Contains each frame, not from physics, unlike
    /// Unity, where the physics engine itself calls OnTriggerEnter and OnTriggerExit for
    /// overlapping trigger colliders.
    /// </summary>
    public void Update()
    {
        foreach (Character character in Character.GetAllCharacters().ToArray())
        {
            if (character == null) continue;
            Collider collider = character.GetComponentInChildren<Collider>();
            if (collider == null) continue;
            bool inside = Contains(character.transform.position);
            bool member = Members.Contains(character);
            if (inside && !member) Enter(collider);
            else if (!inside && member) Exit(collider);
        }
        foreach (IWaterInteractable member in Members.ToArray()) member.SetLiquidLevel(GetSurface(), Type, this);
    }

    public abstract void Enter(Collider collider);
    public abstract void Exit(Collider collider);

    public static IWaterInteractable Interactable(Collider collider)
    {
        if (collider == null) return null;
        if (collider.attachedRigidbody != null && collider.attachedRigidbody.GetComponent<Character>() is Character c) return c;
        return collider.GetComponentInParent<Character>();
    }

    protected void Join(Collider collider)
    {
        IWaterInteractable member = Interactable(collider);
        if (member == null || Members.Contains(member)) return;
        member.Increment(Type);
        Members.Add(member);
    }

    protected void Leave(Collider collider)
    {
        IWaterInteractable member = Interactable(collider);
        if (member == null || !Members.Remove(member)) return;
        member.Decrement(Type);
    }
}

public class LiquidSurface : LiquidVolume
{
    public List<IWaterInteractable> m_inWater = new List<IWaterInteractable>();
    public override LiquidType Type => LiquidType.Tar;
    public override List<IWaterInteractable> Members => m_inWater;
    public void Awake() => m_inWater = new List<IWaterInteractable>();
    public override void Enter(Collider collider) => OnTriggerEnter(collider);
    public override void Exit(Collider collider) => OnTriggerExit(collider);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider collider) => Join(collider);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnTriggerExit(Collider collider) => Leave(collider);
}

public class WaterVolume : LiquidVolume
{
    public List<IWaterInteractable> m_inWater = new List<IWaterInteractable>();
    public override LiquidType Type => LiquidType.Water;
    public override List<IWaterInteractable> Members => m_inWater;
    public void Awake() => m_inWater = new List<IWaterInteractable>();
    public override void Enter(Collider collider) => OnTriggerEnter(collider);
    public override void Exit(Collider collider) => OnTriggerExit(collider);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider collider) => Join(collider);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnTriggerExit(Collider collider) => Leave(collider);
}
