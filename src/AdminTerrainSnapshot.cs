/*
 * Holds the terrain ZDOs and building footprints in two lists that start empty.
 */
using System.Collections.Generic;

namespace ValheimAdminTool
{
  internal sealed class AdminTerrainSnapshot
  {
    internal readonly List<ZDO> Terrain=new();
    internal readonly List<AdminTerrainFootprint> Pieces=new();
  }
}
