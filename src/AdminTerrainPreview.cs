/*
 * Draws a yellow ring on the terrain showing the reset radius while the pointer is held on Slider.
 * Update hides the ring whenever any condition fails and creates the LineRenderer on first use. It
 * places 160 points on a circle around the player, each lowered onto terrain by a raycast from 500
 * units above, or else onto the world generator's height, and raised 0.12. Clear drops the slider
 * and destroys the ring and material.
 */
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimAdminTool
{
  internal static class AdminTerrainPreview
  {
    internal static AdminSkillSlider Slider;
    private static readonly Vector3[] Points = new Vector3[160];
    private static LineRenderer ring;
    private static Material material;

    internal static void Update()
    {
      Player player = Player.m_localPlayer;
      if(!AdminNetworkAccess.TerrainAvailable||!Application.isFocused||player==null||!player.IsOwner()||
        player.IsDead()||player.IsTeleporting()||player.InIntro()||Slider==null||!Slider.IsActive()||
        !Slider.IsInteractable()||!Slider.IsPointerHeld)
      {
        if(ring!=null)ring.gameObject.SetActive(false);
        return;
      }
      if(ring==null)
      {
        // Without the shader nothing is drawn, and the next call tries again.
        Shader fallback=Shader.Find("Sprites/Default");if(fallback==null)return;
        material=new Material(fallback);
        ring=new GameObject("VAT Terrain Radius Preview").AddComponent<LineRenderer>();
        ring.sharedMaterial=material;
        ring.useWorldSpace=true; ring.loop=true;
        ring.startColor=ring.endColor=new Color(1,.8f,.1f,1);
        ring.positionCount=Points.Length;
      }
      ring.gameObject.SetActive(true);
      // Clamped to the same 1 to 50 range that AdminTerrainData.Reset accepts.
      float radius=Mathf.Clamp(Slider.value,1,AdminTerrainData.MaximumRadius);
      // Line width is 1.2% of the radius, kept between 0.07 and 0.35; radius 20 gives 0.24.
      ring.startWidth=ring.endWidth=Mathf.Clamp(radius*.012f,.07f,.35f);
      Vector3 center=player.transform.position;
      int terrainMask=LayerMask.GetMask("terrain");
      for(int index=0;index<Points.Length;index++)
      {
        float angle=index*Mathf.PI*2f/Points.Length;
        Vector3 point=center+new Vector3(Mathf.Cos(angle)*radius,0,Mathf.Sin(angle)*radius);
        // The ray starts 500 above and reaches 1000 down, so terrain up to 500 units above or
        // below the player's height is found.
        if(Physics.Raycast(point+Vector3.up*500f,Vector3.down,out RaycastHit hit,1000f,terrainMask))point.y=hit.point.y;
        else if(WorldGenerator.instance!=null)point.y=WorldGenerator.instance.GetHeight(point.x,point.z);
        point.y+=.12f;
        Points[index]=point;
      }
      ring.SetPositions(Points);
    }

    internal static void Clear()
    {
      Slider=null;
      if(ring!=null)
      {
        ring.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(ring.gameObject);
      }
      if(material!=null)UnityEngine.Object.Destroy(material);
      ring=null;material=null;
    }
  }
}
