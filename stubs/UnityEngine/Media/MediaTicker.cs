// Stand-in for the engine's per-frame media update: advances particle systems, trails and video players once a frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class MediaTicker
    {
        static readonly List<ParticleSystem> particleSystems = new List<ParticleSystem>();
        static readonly List<TrailRenderer> trails = new List<TrailRenderer>();
        static readonly List<Video.VideoPlayer> videos = new List<Video.VideoPlayer>();
        static bool hooked;

        static void Hook()
        {
            if (hooked) return;
            hooked = true;
            Engine.BeforeUpdate += BeforeUpdate;   // time has advanced: video clocks move with it
            Engine.AfterFrame += AfterFrame;       // after the game moved things: particles and trails sample them
        }

        internal static void Add(ParticleSystem system) { Hook(); if (!particleSystems.Contains(system)) particleSystems.Add(system); }
        internal static void Remove(ParticleSystem system) { particleSystems.Remove(system); }
        internal static void Add(TrailRenderer trail) { Hook(); if (!trails.Contains(trail)) trails.Add(trail); }
        internal static void Remove(TrailRenderer trail) { trails.Remove(trail); }
        internal static void Add(Video.VideoPlayer video) { Hook(); if (!videos.Contains(video)) videos.Add(video); }
        internal static void Remove(Video.VideoPlayer video) { videos.Remove(video); }

        static void BeforeUpdate()
        {
            foreach (var video in videos.ToArray())
                if (!video.IsDestroyed) Guard(video.Internal_Tick);
        }

        static void AfterFrame()
        {
            foreach (var system in particleSystems.ToArray())
                if (!system.IsDestroyed) Guard(system.Internal_Tick);
            foreach (var trail in trails.ToArray())
                if (!trail.IsDestroyed) Guard(trail.Internal_Tick);
        }

        static void Guard(Action tick)
        {
            try { tick(); }
            catch (Exception e) { Debug.LogError(e); }
        }
    }
}
