// Stand-in for the game's Ship (sailing with the wind), TeleportWorld (portals) and WearNTear (building piece health).
using System.Runtime.CompilerServices;
using UnityEngine;

// The wind's share along the heading, times its strength and the sail force, pushes the ship forward (m/s).
public class Ship : MonoBehaviour
{
    public float m_sailForceFactor = 5f;
    public float m_speed;

    // The ship whose seat or helm the local player is attached to.
    public static Ship GetLocalShip()
    {
        Player player = Player.m_localPlayer;
        return player != null && player.IsAttachedToShip() && player.GetAttachPoint() != null ? player.GetAttachPoint().GetComponentInParent<Ship>() : null;
    }

    public void FixedUpdate()
    {
        if (EnvMan.instance == null) return;
        m_speed = Mathf.Max(0f, Vector3.Dot(EnvMan.instance.GetWindDir(), transform.forward)) * EnvMan.instance.GetWindIntensity() * m_sailForceFactor;
        transform.position += transform.forward * (m_speed * Time.fixedDeltaTime);
    }
}

// A portal linked to another: it moves a player who carries only teleportable items there.
public class TeleportWorld : MonoBehaviour
{
    public TeleportWorld m_target;

    public bool Teleport(Player player)
    {
        if (m_target == null || player == null) return false;
        if (!player.IsTeleportable())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return false;
        }
        return player.TeleportTo(m_target.transform.position + m_target.transform.forward, m_target.transform.rotation, distantTeleport: true);
    }
}

// A building piece's health: hits wear it down until it breaks.
public class WearNTear : WorldDamageable
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => ApplyDamage(hit.m_damage.GetTotalDamage());
}
