// Stand-in for Unity's assets: textures (PNG/JPEG really decoded with StbImageSharp), sprites,
// materials, shaders, fonts, audio clips and the audio source/listener/settings the game uses.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public partial class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed partial class Texture2D : Texture
    {
        internal byte[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format;
            pixels = new byte[width * height * 4];
        }
        public TextureFormat format { get; private set; }
        internal void SetDecoded(int w, int h, byte[] rgba) { width = w; height = h; pixels = rgba; format = TextureFormat.RGBA32; }
        public Color32 GetPixel32(int x, int y)
        {
            int i = (y * width + x) * 4;
            return new Color32(pixels[i], pixels[i + 1], pixels[i + 2], pixels[i + 3]);
        }
        public void SetPixel(int x, int y, Color c)
        {
            int i = (y * width + x) * 4;
            pixels[i] = (byte)(Mathf.Clamp01(c.r) * 255f + 0.5f); pixels[i + 1] = (byte)(Mathf.Clamp01(c.g) * 255f + 0.5f);
            pixels[i + 2] = (byte)(Mathf.Clamp01(c.b) * 255f + 0.5f); pixels[i + 3] = (byte)(Mathf.Clamp01(c.a) * 255f + 0.5f);
        }
        /// <summary>
        /// Apply does nothing in this stub; in Unity it uploads the changed pixels to the GPU and
        /// by default rebuilds the mipmaps, so SetPixel changes appear on screen only after it.
        /// </summary>
        public void Apply() { }
        /// <summary>
        /// Both arguments are ignored here; in Unity makeNoLongerReadable set to true frees the CPU
        /// copy so that later pixel reads fail, while here the pixels always stay readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool LoadImage(byte[] data) => ImageConversion.LoadImage(this, data);
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPEG into the texture, resizing it; false when the bytes are not an image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// markNonReadable is ignored in this stub; in Unity true leaves the texture unreadable
        /// from scripts once it is loaded.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            try
            {
                var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                tex.SetDecoded(image.Width, image.Height, image.Data);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, default(Vector4));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, Vector4 border)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.width <= 0 || rect.height <= 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: rect outside the texture.");
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name };
        }
    }

    public sealed partial class Shader : Object
    {
        internal readonly HashSet<string> properties = new HashSet<string>();
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            // An unknown name still gives a new Shader here, cached under that name, whereas
            // Unity's Shader.Find returns null for a shader it cannot find.
            if (!shaders.TryGetValue(name, out var s))
            {
                shaders[name] = s = new Shader { name = name };
                // TextMeshPro's distance-field shader knows outlines and underlays.
                if (name.StartsWith("TextMeshPro/Distance Field", StringComparison.Ordinal))
                    foreach (var p in new[] { "_FaceColor", "_OutlineWidth", "_OutlineColor", "_UnderlayColor", "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate", "_UnderlaySoftness" })
                        s.properties.Add(p);
            }
            return s;
        }
    }

    public partial class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var p in source.values) values[p.Key] = p.Value;
            foreach (var k in source.keywords) keywords.Add(k);
        }
        /// <summary>
        /// In Unity HasProperty asks only the material's shader; here any property once set through
        /// SetFloat or SetColor also counts.
        /// </summary>
        public bool HasProperty(string property) => values.ContainsKey(property) || (shader != null && shader.properties.Contains(property));
        public void SetFloat(string property, float value) => values[property] = value;
        /// <summary>
        /// A property that was never set gives 0 here (GetColor gives white), not the shader's
        /// default value as in Unity.
        /// </summary>
        public float GetFloat(string property) => values.TryGetValue(property, out var v) && v is float f ? f : 0f;
        public void SetColor(string property, Color value) => values[property] = value;
        public Color GetColor(string property) => values.TryGetValue(property, out var v) && v is Color c ? c : Color.white;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    }

    public partial class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    public sealed partial class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public bool loadInBackground { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels < 1 || frequency < 1) throw new ArgumentException("AudioClip.Create: channels and frequency must be positive.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, loadInBackground = stream };
        }
    }

    public sealed partial class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; }
        public bool isPlaying { get; private set; }
        float position;
        public float time
        {
            get => position;
            set { if (clip == null) throw new InvalidOperationException("AudioSource.time: no clip."); position = Mathf.Clamp(value, 0f, clip.length); }
        }
        public void Play() { if (clip != null && clip) { isPlaying = true; position = 0f; } }
        public void Stop() { isPlaying = false; position = 0f; }
        public void Pause() { isPlaying = false; }

        // No audio device: a playing source just advances through its clip with the frames.
        void Update()
        {
            if (!isPlaying) return;
            if (clip == null) { isPlaying = false; return; }
            position += Time.unscaledDeltaTime;
            if (position >= clip.length) { if (loop) position -= clip.length; else { isPlaying = false; position = 0f; } }
        }
    }

    public sealed partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public static class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;
        /// <summary>What Unity does after the output device changed.</summary>
        public static void RaiseConfigurationChanged(bool deviceWasChanged) => OnAudioConfigurationChanged?.Invoke(deviceWasChanged);
    }
}
