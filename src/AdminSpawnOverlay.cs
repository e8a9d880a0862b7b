/*
 * Draws a translucent overlay on the ground around the local player: green where a player-base
 * area or a blocked zone covers it, red elsewhere. Each Update call walks part of a 100 by 100
 * grid of one-unit cells around a captured center. Each cell's two triangles are split against the
 * captured base spheres by AdminSpawnGeometry.Partition, and EmitPolygon adds the colored pieces
 * to shared buffers. When the grid is done, the triangles go to a lazily created mesh, and
 * ClipToPlayer keeps only those within Radius of the player. Set arms the overlay, and Reset tears
 * down every object and buffer.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimAdminTool;

static class AdminSpawnOverlay
{
  /// <summary>
  /// Radius is in world units; Side is 100 cells per axis, and the 2500 used by InRange and Inside
  /// is Radius squared.
  /// </summary>
  internal const int Radius=50;

  static readonly Color Protected=new(.15f,.90f,.2f,.38f);
  static readonly Color Unprotected=new(1f,.12f,.08f,.38f);
  const int Side=Radius*2;
  /// <summary>
  /// Upper bound on grid cells per Update; the scan loop may also stop earlier once about 2 ms have
  /// passed.
  /// </summary>
  const int CellsPerFrame=512;
  /// <summary>
  /// Triangle-list buffers: each run of three Vertices is one triangle, and Colors holds one entry
  /// per vertex, so the two grow in step.
  /// </summary>
  static readonly List<Vector3> Vertices=new(32000);
  static readonly List<Color> Colors=new(32000);
  static readonly List<int> VisibleIndices=new(48000);
  /// <summary>
  /// clippedAt and clipCurrent let ClipToPlayer skip rebuilding indices while the player stands at
  /// the position already clipped for.
  /// </summary>
  static Vector3 clippedAt;
  static bool clipCurrent;
  /// <summary>
  /// Vertices of the last completed scan; ClipToPlayer reads this copy while Vertices is cleared
  /// and refilled by the next scan.
  /// </summary>
  static Vector3[] publishedVertices=[];
  static GameObject root;
  static Mesh mesh;
  static Material material;
  static Player character;
  /// <summary>
  /// generation is AdminNetworkAccess.Generation as captured by Set, and a change makes Active
  /// false. cursor is the next cell index, from 0 to Side*Side.
  /// </summary>
  static int generation,cursor;
  static Vector3 center,previousPosition;
  static bool requested,scanning;
  static float nextScan;
  static readonly List<AdminSpawnGeometry.Sphere> BaseSpheres=new();
  static readonly List<Collider> OtherBaseColliders=new();
  static readonly Collider[] OtherAreaHits=new Collider[128];

  internal static bool Available=>AdminNetworkAccess.Allowed&&ZoneSystem.instance!=null&&Player.m_localPlayer!=null&&
    Player.m_localPlayer.IsOwner()&&!Player.m_localPlayer.IsDead()&&!Player.m_localPlayer.IsTeleporting()&&!Player.m_localPlayer.InIntro();
  /// <summary>
  /// Active also requires the exact Player object captured by Set, so a respawned or replaced local
  /// player ends the overlay.
  /// </summary>
  internal static bool Active=>requested&&Available&&character==Player.m_localPlayer&&generation==AdminNetworkAccess.Generation;
  internal static void Set(bool enabled)
  {
    // Turning off, or turning on while unavailable, both tear everything down.
    if(!enabled||!Available){Reset();return;}
    character=Player.m_localPlayer;
    generation=AdminNetworkAccess.Generation;
    previousPosition=character.transform.position;
    requested=true;scanning=false;nextScan=0;
  }

  /// <summary>
  /// Returns false when no loaded, non-distant heightmap covers the point or the ground height is
  /// not finite. Otherwise it sets ground to that height without Ground's 0.1 lift and reports
  /// whether a PlayerBase area or a blocked zone covers it.
  /// </summary>
  internal static bool TrySample(Vector3 point,out Vector3 ground,out bool blocked)
  {
    ground=point;blocked=false;
    Heightmap heightmap=Heightmap.FindHeightmap(point);
    if(heightmap==null||heightmap.IsDistantLod||!ZoneSystem.instance.GetGroundHeight(point,out float height)||float.IsNaN(height)||float.IsInfinity(height)) return false;
    ground.y=height;
    blocked=EffectArea.IsPointInsideArea(ground,EffectArea.Type.PlayerBase,0)!=null||ZoneSystem.instance.IsBlocked(ground);
    return true;
  }

  internal static void Update()
  {
    if(!requested)return;
    if(!Active){Reset();return;}
    if(!Application.isFocused){if(root!=null)root.SetActive(false);return;}
    Vector3 currentPosition=character.transform.position;
    // A move of more than 8 units between calls (64 is 8 squared) hides and empties the shown mesh
    // and restarts scanning, so old coverage is not shown at the new place.
    if((currentPosition-previousPosition).sqrMagnitude>64f)
    {
      if(root!=null)root.SetActive(false);
      if(mesh!=null)mesh.Clear();
      publishedVertices=[];
      clipCurrent=false;
      scanning=false;nextScan=0;
    }
    previousPosition=currentPosition;
    ClipToPlayer(currentPosition);
    // Re-shows the overlay that the unfocused branch above hid.
    if(root!=null&&publishedVertices.Length>0)root.SetActive(true);
    if(!scanning)
    {
      // Between scans, a new scan starts only when the one-second delay has passed or the player
      // is more than 8 units from the last scan center.
      if(Time.unscaledTime<nextScan&&(currentPosition-center).sqrMagnitude<=64f)return;
      center=currentPosition;cursor=0;scanning=true;
      Vertices.Clear();Colors.Clear();
      // Base areas are captured once per scan, so every cell in one scan is tested against the
      // same set.
      CaptureBaseAreas();
    }
    long started=Stopwatch.GetTimestamp();
    int endCell=Mathf.Min(cursor+CellsPerFrame,Side*Side);
    while(cursor<endCell)
    {
      // The clock is read only every 16 cells; 0.002 times Stopwatch.Frequency ticks is 2 ms.
      if((cursor&15)==0&&Stopwatch.GetTimestamp()-started>Stopwatch.Frequency*.002) break;
      // Maps the flat index to offsets from the center: for example, cursor 0 gives dx -50, dz
      // -50, and cursor 5050 gives dx 0, dz 0.
      int dx=cursor%Side-Radius,dz=cursor/Side-Radius;
      Vector3 first=center+new Vector3(dx,0,dz),second=first+Vector3.right,third=second+Vector3.forward,fourth=first+Vector3.forward;
      // A cell is drawn only if all four corners are within Radius of the center and have ground.
      // Ground sets each corner to its ground height plus 0.1.
      if(Inside(first)&&Inside(second)&&Inside(third)&&Inside(fourth)&&Ground(ref first)&&Ground(ref second)&&Ground(ref third)&&Ground(ref fourth))
      {
        // Subtracting the lift undoes Ground's 0.1, so Partition works on points at ground height;
        // EmitPolygon adds 0.1 back when storing vertices.
        Vector3 lift=Vector3.up*.1f;
        AdminSpawnGeometry.Partition(first-lift,third-lift,second-lift,BaseSpheres,EmitPolygon);
        AdminSpawnGeometry.Partition(first-lift,fourth-lift,third-lift,BaseSpheres,EmitPolygon);
      }
      cursor++;
    }
    // An unfinished scan returns here, and the previously published mesh stays in place.
    if(cursor<Side*Side)return;
    scanning=false;nextScan=Time.unscaledTime+1f;
    // If the shader is missing, scanning has already ended with a one-second delay, so a later
    // Update scans and tries again.
    if(!EnsureVisual())return;
    mesh.Clear();
    mesh.SetVertices(Vertices);
    mesh.SetColors(Colors);
    // Copies the list so the published snapshot survives the next scan's Vertices.Clear.
    publishedVertices=Vertices.ToArray();
    // Forces ClipToPlayer to rebuild indices even if the player has not moved.
    clipCurrent=false;
    mesh.RecalculateBounds();
    ClipToPlayer(currentPosition);
    root.SetActive(true);
  }

  /// <summary>
  /// Sends only the index list as submesh 0: a triangle is kept only when all three of its vertices
  /// lie within Radius of position horizontally. Partly outside triangles are dropped whole, and
  /// vertices are left unchanged.
  /// </summary>
  static void ClipToPlayer(Vector3 position)
  {
    if(mesh==null||publishedVertices.Length==0)return;
    if(clipCurrent&&position==clippedAt)return;
    clippedAt=position;clipCurrent=true;
    VisibleIndices.Clear();
    for(int index=0;index<publishedVertices.Length;index+=3)
    {
      if(InRange(publishedVertices[index],position)&&InRange(publishedVertices[index+1],position)&&InRange(publishedVertices[index+2],position))
      {
        VisibleIndices.Add(index);VisibleIndices.Add(index+1);VisibleIndices.Add(index+2);
      }
    }
    // Bounds are not recomputed per clip; Update recalculates them once when it publishes the
    // vertices.
    mesh.SetTriangles(VisibleIndices,0,false);
  }
  /// <summary>
  /// Measures from the player's current position, while Inside measures from the scan center.
  /// </summary>
  static bool InRange(Vector3 point,Vector3 position){Vector3 offset=point-position;return offset.x*offset.x+offset.z*offset.z<=2500f;}

  static bool Inside(Vector3 point)
  {
    Vector3 offset=point-center;
    return offset.x*offset.x+offset.z*offset.z<=2500f;
  }
  static bool Ground(ref Vector3 point)
  {
    Heightmap heightmap=Heightmap.FindHeightmap(point);
    if(heightmap==null||heightmap.IsDistantLod||!ZoneSystem.instance.GetGroundHeight(point,out float height))return false;
    if(float.IsNaN(height)||float.IsInfinity(height))return false;
    point.y=height+.1f;
    return true;
  }

  /// <summary>
  /// Creates the overlay object, mesh and material once and reports false only when the
  /// Sprites/Default shader cannot be found.
  /// </summary>
  static bool EnsureVisual()
  {
    if(root!=null)return true;
    Shader shader=Shader.Find("Sprites/Default");
    if(shader==null)return false;
    // Render queue 3000 is Unity's Transparent queue, which suits the alpha-blended colors.
    material=new Material(shader){name="VAT Spawn Coverage",renderQueue=3000};
    // 32-bit indices let the mesh hold more than 65535 vertices.
    mesh=new Mesh{name="VAT Spawn Coverage Surface",indexFormat=IndexFormat.UInt32};
    mesh.MarkDynamic();
    root=new GameObject("VAT Spawn Coverage (local)");
    root.AddComponent<MeshFilter>().sharedMesh=mesh;
    MeshRenderer renderer=root.AddComponent<MeshRenderer>();
    renderer.sharedMaterial=material;
    renderer.shadowCastingMode=ShadowCastingMode.Off;
    renderer.receiveShadows=false;
    return true;
  }

  /// <summary>
  /// Clears every flag, destroys the Unity objects and empties all buffers, so a later Set starts
  /// from nothing.
  /// </summary>
  internal static void Reset()
  {
    requested=scanning=false;character=null;nextScan=0;cursor=0;
    if(root!=null){root.SetActive(false);UnityEngine.Object.Destroy(root);}
    if(mesh!=null)UnityEngine.Object.Destroy(mesh);
    if(material!=null)UnityEngine.Object.Destroy(material);
    root=null;mesh=null;material=null;
    Vertices.Clear();Colors.Clear();
    publishedVertices=[];
    VisibleIndices.Clear();
    clipCurrent=false;
    BaseSpheres.Clear();OtherBaseColliders.Clear();
    System.Array.Clear(OtherAreaHits,0,OtherAreaHits.Length);
  }

  /// <summary>
  /// Splits nearby PlayerBase areas into spheres that Partition can clip against analytically and
  /// other colliders that EmitPolygon checks by physics overlap. An area counts only if its
  /// collider is enabled, active, on the character_trigger layer and reachable by trigger queries.
  /// </summary>
  static void CaptureBaseAreas()
  {
    BaseSpheres.Clear();OtherBaseColliders.Clear();
    int mask=LayerMask.GetMask("character_trigger");
    foreach(EffectArea area in EffectArea.GetAllAreas())
    {
      if(area==null||(area.m_type&EffectArea.Type.PlayerBase)==0) continue;
      Collider collider=area.GetComponent<Collider>();
      if(collider==null||!collider.enabled||!collider.gameObject.activeInHierarchy||(mask&(1<<collider.gameObject.layer))==0||
        (collider.isTrigger&&!Physics.queriesHitTriggers))continue;
      Bounds bounds=collider.bounds;
      // The distance is measured at the bounds' own center height, so only the horizontal gap to
      // the scan center counts against 2500 (Radius squared).
      if(bounds.SqrDistance(new Vector3(center.x,collider.bounds.center.y,center.z))>2500f)continue;
      // Only a valid spherical PlayerBase volume is replicated; every other shape is tested
      // against the real collider.
      if(collider is SphereCollider sphere)
      {
        Vector3 scale=sphere.transform.lossyScale;
        // The world radius uses the largest absolute scale axis; for example, radius 10 with scale
        // (1, 2, 1) gives 20.
        float radius=sphere.radius*Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.y),Mathf.Abs(scale.z));
        if(radius>0&&radius<=1000&&!float.IsInfinity(radius)&&!float.IsNaN(radius))
          BaseSpheres.Add(new(sphere.transform.TransformPoint(sphere.center),radius));
        else OtherBaseColliders.Add(collider);
      }
      else OtherBaseColliders.Add(collider);
    }
  }

  /// <summary>
  /// Called by Partition with each piece of a cell. The whole piece is protected if Partition says
  /// so, if its centroid is in a blocked zone, or if a zero-radius overlap at the centroid hits one
  /// of the captured non-sphere colliders (at most 128 hits are read). It is fan-triangulated from
  /// point 0, and slivers with a squared cross product below 1e-12 are skipped.
  /// </summary>
  static void EmitPolygon(List<Vector3> polygon,bool protectedByBase)
  {
    Vector3 aggregate=Vector3.zero;
    foreach(Vector3 point in polygon)aggregate+=point;
    aggregate/=polygon.Count;
    bool protectedEdge=protectedByBase||ZoneSystem.instance.IsBlocked(aggregate);
    if(!protectedEdge&&OtherBaseColliders.Count>0)
    {
      int hits=Physics.OverlapSphereNonAlloc(aggregate,0,OtherAreaHits,LayerMask.GetMask("character_trigger"));
      for(int index=0;index<hits;index++)
        if(OtherBaseColliders.Contains(OtherAreaHits[index])){protectedEdge=true;break;}
    }
    Color color=protectedEdge?Protected:Unprotected;
    for(int index=1;index+1<polygon.Count;index++)
    {
      if(Vector3.Cross(polygon[index]-polygon[0],polygon[index+1]-polygon[0]).sqrMagnitude<.000000000001f)continue;
      Vertices.Add(polygon[0]+Vector3.up*.1f);Vertices.Add(polygon[index]+Vector3.up*.1f);Vertices.Add(polygon[index+1]+Vector3.up*.1f);
      Colors.Add(color);Colors.Add(color);Colors.Add(color);
    }
  }
}
