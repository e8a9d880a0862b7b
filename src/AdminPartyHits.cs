/*
 * Spawns a short confetti burst of world-space particles at a hit point while the party-hits
 * option is on. Bursts are at least 0.08 s apart, at most eight are alive at once, and NaN or
 * infinite points are ignored. Clear destroys every tracked effect and the shared material.
 */
namespace ValheimAdminTool {
  using System.Collections.Generic;
  using UnityEngine;

  // A tiny capped burst for every landed weapon hit. Removed when the mode
  // changes, even if no more hits occur before the setting is disabled.
  internal static class AdminPartyHits {
    /// <summary>
    /// Spawned bursts. Destroyed ones compare equal to null and are pruned before the cap check.
    /// </summary>
    private static readonly List<GameObject> Effects = new();
    private static readonly System.Random ConfettiRandom = new();
    /// <summary>
    /// Cycled by particle index: particle 7 takes entry 7 % 5 = 2.
    /// </summary>
    private static readonly Color[] Colors = { new(1, .2f, .3f), new(1, .8f, .1f), new(.2f, 1, .4f), new(.1f, .8f, 1), new(.8f, .3f, 1) };
    /// <summary>
    /// Created on the first burst and shared by all renderers; Clear destroys it.
    /// </summary>
    private static Material? material;
    private static float nextBurst;

    internal static void Burst (Vector3 point) {
      // A non-finite coordinate makes sqrMagnitude NaN or infinite, so one check covers all three
      // axes.
      if (!AdminActions.PartyHits || Time.unscaledTime < nextBurst || float.IsNaN(point.sqrMagnitude) ||
          float.IsInfinity(point.sqrMagnitude)) return;
      Effects.RemoveAll(effect => effect == null);
      if (Effects.Count >= 8) return;
      if (material == null) {
        var shader = Shader.Find("Sprites/Default");
        // Without the shader no material is cached, so the next hit tries again.
        if (shader == null) return;
        material = new Material(shader) { name = "VAT Party Hits", hideFlags = HideFlags.HideAndDontSave };
      }
      nextBurst = Time.unscaledTime + .08f;
      var effect = new GameObject("VAT Party Hit");
      Effects.Add(effect);
      effect.transform.position = point;
      var particles = effect.AddComponent<ParticleSystem>();
      // Stops and clears the new system before it is configured, so nothing appears until the Emit
      // calls below.
      particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
      var main = particles.main;
      main.loop = false; main.playOnAwake = false;
      main.startLifetime = 3f; main.startSize = .065f; main.gravityModifier = .1f;
      main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = 20;
      // Emission and shape are off, so only the 20 manual Emit calls produce particles, all from
      // the hit point.
      var emission = particles.emission; emission.enabled = false;
      var shape = particles.shape; shape.enabled = false;
      var fade = particles.colorOverLifetime; fade.enabled = true;
      var gradient = new Gradient();
      gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
        new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, .55f), new GradientAlphaKey(0, 1) });
      fade.color = gradient;
      var renderer = effect.GetComponent<ParticleSystemRenderer>();
      renderer.sharedMaterial = material; renderer.renderMode = ParticleSystemRenderMode.Billboard;
      particles.Play();
      // For i = 7: lifetime 2 + 2 * 0.25 = 2.5 s, size 0.045 + 1 * 0.015 = 0.06. Velocity is ±1.5
      // sideways and 1 to 3 upward.
      for (int i = 0; i < 20; ++i) {
        var emit = new ParticleSystem.EmitParams {
          position = point,
          velocity = new Vector3((float)ConfettiRandom.NextDouble() * 3f - 1.5f, 1f + (float)ConfettiRandom.NextDouble() * 2f,
            (float)ConfettiRandom.NextDouble() * 3f - 1.5f),
          startColor = Colors[i % Colors.Length], startLifetime = 2f + i % 5 * .25f,
          startSize = .045f + i % 3 * .015f, rotation = i * 47f
        };
        particles.Emit(emit, 1);
      }
      // The longest lifetime is 2 + 4 * 0.25 = 3 s, so destroying at 3.25 s lets every particle
      // finish.
      Object.Destroy(effect, 3.25f);
    }

    internal static void Clear () {
      // Deactivating hides the burst at once, because Destroy takes effect later.
      foreach (var effect in Effects) if (effect != null) { effect.SetActive(false); Object.Destroy(effect); }
      Effects.Clear();
      if (material != null) Object.Destroy(material);
      material = null; nextBurst = 0;
    }
  }
}
