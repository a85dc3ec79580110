// Stand-in for Unity's UnityEngine.ParticleSystem (a data holder: play state and module settings; module handles write through).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemAnimationMode { Grid = 0, Sprites = 1 }
    public enum ParticleSystemCustomData { Custom1 = 0, Custom2 = 1 }
    public enum ParticleSystemCustomDataMode { Disabled = 0, Vector = 1, Color = 2 }

    public class ParticleSystem : Component
    {
        // Settings live here; the module structs are handles onto them, as in Unity.
        MinMaxGradient startColor = new MinMaxGradient(Color.white);
        bool colEnabled;
        MinMaxGradient colColor = new MinMaxGradient(Color.white);
        bool tsaEnabled;
        ParticleSystemAnimationMode tsaMode;
        readonly List<Sprite> tsaSprites = new();
        ParticleSystemCustomDataMode[] customModes = new ParticleSystemCustomDataMode[2];
        MinMaxGradient[] customColors = { new MinMaxGradient(Color.white), new MinMaxGradient(Color.white) };

        public bool isPlaying { get; private set; }
        public bool isEmitting { get; private set; }

        IEnumerable<ParticleSystem> Targets(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };

        public void Play() => Play(true);
        /// <summary>
        /// Only the two flags are set and no particles are emitted or simulated, unlike Unity,
        /// which starts the simulation.
        /// </summary>
        public void Play(bool withChildren) { foreach (var ps in Targets(withChildren)) { ps.isPlaying = ps.isEmitting = true; } }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        // No particles are simulated, so stopping emission also ends playback.
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            // stopBehavior is never read, so both behaviors act alike, while Unity clears the live
            // particles only for StopEmittingAndClear.
            foreach (var ps in Targets(withChildren)) { ps.isEmitting = false; ps.isPlaying = false; }
        }

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public CustomDataModule customData => new CustomDataModule(this);

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.colEnabled; set => ps.colEnabled = value; }
            public MinMaxGradient color { get => ps.colColor; set => ps.colColor = value; }
        }

        public struct TextureSheetAnimationModule
        {
            readonly ParticleSystem ps;
            internal TextureSheetAnimationModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.tsaEnabled; set => ps.tsaEnabled = value; }
            public ParticleSystemAnimationMode mode { get => ps.tsaMode; set => ps.tsaMode = value; }
            public int spriteCount => ps.tsaSprites.Count;
            public void AddSprite(Sprite sprite) => ps.tsaSprites.Add(sprite);
            public void RemoveSprite(int index) { if (index >= 0 && index < ps.tsaSprites.Count) ps.tsaSprites.RemoveAt(index); }
            public Sprite GetSprite(int index) => ps.tsaSprites[index];
        }

        public struct CustomDataModule
        {
            readonly ParticleSystem ps;
            internal CustomDataModule(ParticleSystem ps) { this.ps = ps; }
            public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode) => ps.customModes[(int)stream] = mode;
            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient) => ps.customColors[(int)stream] = gradient;
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) => ps.customColors[(int)stream];
        }

        // A color source: one color, two colors, one gradient or two gradients.
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMin = gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            // The color at time t (the midpoint of a two-value range, as lerp factor 0.5 gives).
            public Color Evaluate(float time) => Evaluate(time, 0.5f);
            public Color Evaluate(float time, float lerpFactor) => mode switch
            {
                ParticleSystemGradientMode.Color => colorMax,
                ParticleSystemGradientMode.TwoColors => Color.Lerp(colorMin, colorMax, lerpFactor),
                ParticleSystemGradientMode.Gradient or ParticleSystemGradientMode.RandomColor => gradientMax != null ? gradientMax.Evaluate(time) : Color.white,
                _ => Color.Lerp(gradientMin != null ? gradientMin.Evaluate(time) : Color.white, gradientMax != null ? gradientMax.Evaluate(time) : Color.white, lerpFactor),
            };
        }
    }
}
