/*
 * Records the latest terrain-reset policy reply: Receive marks it permitted only when the version
 * equals Version and the reply allowed it. Fresh is true only within 10 seconds of that reply,
 * measured on the same clock.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace ValheimAdminTool
{
  internal sealed class AdminTerrainCapability
  {
    internal const int Version = 1;
    internal const string Hello = "VAT_TerrainHello_v1";
    internal const string Policy = "VAT_TerrainPolicy_v1";
    internal const string Request = "VAT_TerrainReset_v1";
    internal bool Seen{get;private set;}
    private bool permitted;
    private float received;

    /// <summary>
    /// A now earlier than received counts as stale, as well as any gap over 10.
    /// </summary>
    internal bool Fresh(float now) =>Seen&&permitted&&now>=received&&now-received<=10;
    internal void Receive(int version,bool allowed,float now){Seen=true;permitted=version==Version&&allowed;received=now;}
    internal void Reset(){Seen=permitted=false;received=0;}
  }
}
