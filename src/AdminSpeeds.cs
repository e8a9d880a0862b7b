/*
 * Keeps one speed percentage per AdminSpeedKind and applies it through Scale, either to the local
 * player's own movement or, for Mounted, to the tamed creature the local player rides in a saddle.
 * Percentages stay within 10 to 300 and are read or written only while AdminNetworkAccess.Allowed;
 * otherwise GetPercent reports 100 and Scale returns the speed unchanged.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimAdminTool
{
  internal static class AdminSpeeds
  {
    internal const int MinimumPercent=10,MaximumPercent=300,DefaultPercent=100;
    private static readonly int[] Percentages={DefaultPercent,DefaultPercent,DefaultPercent,DefaultPercent,DefaultPercent};
    /// <summary>
    /// Bound once when the class initializes; if Sadle has no IsLocalUser method, the exception
    /// makes the whole type fail to initialize.
    /// </summary>
    private static readonly Func<Sadle,bool> IsLocalSaddleUser=(Func<Sadle,bool>)(typeof(Sadle).GetMethod("IsLocalUser",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)??
      throw new MissingMethodException(nameof(Sadle),"IsLocalUser")).CreateDelegate(typeof(Func<Sadle,bool>));

    internal static int GetPercent(AdminSpeedKind kind){return AdminNetworkAccess.Allowed&&Valid(kind)?Percentages[(int)kind]:DefaultPercent;}
    internal static void SetPercent(AdminSpeedKind kind,int percent)
    {
      if(!AdminNetworkAccess.Allowed||!Valid(kind))return;
      // Clamps into range; for example, 500 becomes 300 and 0 becomes 10.
      Percentages[(int)kind]=Math.Max(MinimumPercent,Math.Min(MaximumPercent,percent));
    }
    internal static void Reset(){for(int index=0;index<Percentages.Length;index++)Percentages[index]=DefaultPercent;}

    /// <summary>
    /// Scales the local player's speed, or the speed of the tamed mount the local player is riding.
    /// </summary>
    internal static float Scale(float speed,Character character,AdminSpeedKind kind)
    {
      Player local=Player.m_localPlayer;
      if(!AdminNetworkAccess.Allowed||local==null||character==null||!Valid(kind))return speed;
      // For the player, the Mounted kind is left as is, and every other kind uses its own
      // percentage.
      if(character==local)return kind==AdminSpeedKind.Mounted?speed:ApplyPercent(speed,GetPercent(kind));
      if(GetPercent(AdminSpeedKind.Mounted)==DefaultPercent)return speed;
      // Another character is scaled only with the Mounted percentage, never for Flying, and only
      // when it is the owned, tamed creature controlled by the saddle the local player is using.
      if(kind!=AdminSpeedKind.Flying&&local.GetDoodadController() is Sadle sadle&&sadle!=null&&sadle.isActiveAndEnabled&&
        ReferenceEquals(sadle.GetControlledComponent(),character)&&character.IsOwner()&&character.IsTamed()&&IsLocalSaddleUser(sadle))
        return ApplyPercent(speed,GetPercent(AdminSpeedKind.Mounted));
      return speed;
    }
    /// <summary>
    /// For example, 150 percent turns speed 4 into 6.
    /// </summary>
    private static float ApplyPercent(float speed,int percent){return percent==DefaultPercent?speed:speed*(percent/100f);}
    private static bool Valid(AdminSpeedKind kind){return (int)kind>=0&&(int)kind<Percentages.Length;}
  }

  internal enum AdminSpeedKind { Walking, Running, Swimming, Flying, Mounted }
}
