using Redux.Rendering.PostProcessing;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MunShot.Cameras
{
	/// <summary>
	/// The photo mode's look: a few colour settings the player can turn, laid over whatever the game already draws.
	/// </summary>
	/// <remarks>
	/// <para>
	/// A global volume, created while photo mode is engaged, that adds these settings on top of the game's own post-processing.
	/// </para>
	/// <para>
	/// Everything editable lives on the profile's overrides, which are switched on only while they change something.
	/// Turning an override off leaves the game's own settings in charge again.
	/// </para>
	/// </remarks>
	public sealed class PhotoLook : IScreenLens
	{
		/// <summary>Focus distances are held between these, in metres.</summary>
		public const float MinFocusDistance = 0.3f;
		public const float MaxFocusDistance = 5000f;

		/// <summary>Apertures follow the full stops: f/1.4 at the open end to f/22 stopped down.</summary>
		public const float MinAperture = 1.4f;
		public const float MaxAperture = 22f;

		/// <summary>The fisheye at its maximum.</summary>
		private const float MaxFisheyeIntensity = 1f;

		/// <summary>How dark the vignette can make the corners.</summary>
		private const float MaxVignetteIntensity = 0.7f;

		/// <summary>How gradually the vignette fades in from the centre.</summary>
		private const float VignetteSmoothness = 0.4f;

		/// <summary>How far the exposure slider goes either way, in stops.</summary>
		public const float MaxExposure = 3f;

		/// <summary>Both ways: zero is stock, a hundred is the strongest adjustment.</summary>
		public const float MaxColorAdjustment = 100f;

		/// <summary>Old film's contrast, stacked on the player's own adjustments: the faded black of rushes.</summary>
		private const float OldFilmContrast = -15f;

		/// <summary>Old film's vignette: the least the corners are darkened while it is on.</summary>
		private const float OldFilmVignette = 0.5f;

		/// <summary>The space age filter's push, stacked on the player's own adjustments: less saturated, a little warmer and less contrasty.</summary>
		private const float SpaceAgeSaturation = -30f;
		private const float SpaceAgeWarmth = 8f;
		private const float SpaceAgeContrast = -15f;

		/// <summary>The focus distance given when the look is engaged.</summary>
		private const float DefaultFocusDistance = 5f;

		/// <summary>The aperture given when the look is engaged.</summary>
		private const float DefaultAperture = 4f;

		/// <summary>The focus distance used when the focus is set to infinity.</summary>
		private const float InfiniteFocusDistance = 10_000_000f;

		/// <summary>The photo look's volume priority, above what anything else puts there.</summary>
		private const float Priority = 1000f;

		/// <summary>The height of a 35 mm frame, in millimetres.</summary>
		private const float FilmHeightMillimetres = 24f;

		/// <summary>The shade darkness given when the look is engaged.</summary>
		public const float DefaultShadeDarkness = 0.5f;

		private readonly System.Action<string> _logInfo;
		private readonly System.Action<string> _logWarning;

		private GameObject _holder;
		private VolumeProfile _profile;
		private ReduxDepthOfField _depthOfField;
		private LensDistortion _lensDistortion;
		private Vignette _vignette;
		private ColorAdjustments _colorAdjustments;
		private WhiteBalance _whiteBalance;
		private ChannelMixer _channelMixer;
		private LiftGammaGain _liftGammaGain;
		private ReduxAmbientOcclusion _occlusion;
		private CelAndInk _celAndInk;

		/// <summary>Whether the look is laid over the game's: still true while <see cref="Release"/> is taking it away.</summary>
		public bool IsEngaged => _holder != null;

		/// <summary>Whether the look carries depth of field at all: while it does, the focus distance and aperture decide where it sits.</summary>
		public bool DepthOfField { get; set; }

		/// <summary>The fisheye, a unit from none to full.</summary>
		public float Fisheye { get; set; }

		/// <summary>The corners, a unit from none to full.</summary>
		public float Vignette { get; set; }

		/// <summary>Brightness, in EV stops.</summary>
		public float Exposure { get; set; }

		/// <summary>How separate the picture's tones are, on a scale of a hundred.</summary>
		public float Contrast { get; set; }

		/// <summary>How coloured it is, on a scale of a hundred: minus a hundred is black and white.</summary>
		public float Saturation { get; set; }

		/// <summary>How cool or warm it reads, on a scale of a hundred.</summary>
		public float Warmth { get; set; }

		/// <summary>Whether any of the four is off zero, for the panel's button and the capture's note.</summary>
		public bool ColorChanged => Exposure != 0 || Contrast != 0 || Saturation != 0 || Warmth != 0;

		/// <summary>Back to the game's own colour.</summary>
		public void ResetColor()
		{
			Exposure = Contrast = Saturation = Warmth = 0;
		}

		/// <summary>Which filter is over the picture, none by default.</summary>
		public PhotoFilter Filter { get; set; }

		/// <summary>Ink's pen colour and the paper colour the strokes are drawn on.</summary>
		public Color InkColor { get; set; }
		public Color PaperColor { get; set; }

		/// <summary>The pen and paper colours of each ink look.</summary>
		public static (Color InkColor, Color PaperColor) InkLookColors(InkLook look)
		{
			// Colours here are in gamma space; Apply passes their linear values to the passes. Any
			// look not listed gets the dark pen on white paper, and Classic is one of those.
			switch (look)
			{
				case InkLook.Blueprint: return (new Color(0.93f, 0.96f, 1f), new Color(0.11f, 0.29f, 0.56f));
				case InkLook.Sepia: return (new Color(0.33f, 0.20f, 0.11f), new Color(0.95f, 0.90f, 0.78f));
				case InkLook.Chalk: return (new Color(0.94f, 0.94f, 0.91f), new Color(0.14f, 0.16f, 0.15f));
				default: return (new Color(0.15f, 0.15f, 0.16f), Color.white);
			}
		}

		/// <summary>The shader the cel shaded and ink filters draw with; without it they don't change the picture.</summary>
		public Shader CelShader { get; set; }

		/// <summary>
		/// -1 means no mask has been seen yet, and it also equals an every-layer mask. A camera
		/// that reads every layer is therefore taken as already followed, which is fine because
		/// layer 3 is among them.
		/// </summary>
		private int _volumeLayers = -1;

		/// <summary>The focus distance, in metres.</summary>
		public float FocusDistance { get; set; } = DefaultFocusDistance;

		/// <summary>The aperture, as an f-number.</summary>
		public float Aperture { get; set; } = DefaultAperture;

		/// <summary>How much line detail the ink filter draws.</summary>
		public float LineDetail { get; set; } = 1f;

		/// <summary>How dark the cel shading's shade is.</summary>
		public float ShadeDarkness { get; set; } = DefaultShadeDarkness;

		/// <summary>
		/// Both loggers are required; a null one throws here rather than on first use.
		/// </summary>
		public PhotoLook(System.Action<string> logInfo, System.Action<string> logWarning)
		{
			_logInfo = logInfo ?? throw new System.ArgumentNullException(nameof(logInfo));
			_logWarning = logWarning ?? throw new System.ArgumentNullException(nameof(logWarning));
		}

		/// <summary>Put the volume on: a weight of one against whatever the game's effects contribute on their own.</summary>
		public void Engage()
		{
			// Engaging a second time keeps the current settings and volume. Only an engage from
			// released resets them.
			if (IsEngaged)
			{
				return;
			}

			// Every setting goes back to its default on each engage, so nothing carries over from
			// an earlier session.
			DepthOfField = false;
			FocusDistance = DefaultFocusDistance;
			Aperture = DefaultAperture;
			Fisheye = 0;
			Vignette = 0;
			ResetColor();
			Filter = PhotoFilter.None;
			(InkColor, PaperColor) = InkLookColors(InkLook.Classic);
			LineDetail = 1f;
			ShadeDarkness = DefaultShadeDarkness;

			// Cleared so the first Tick compares the camera's mask against the new holder on layer
			// 3.
			_volumeLayers = -1;
			_profile = ScriptableObject.CreateInstance<VolumeProfile>();
			_profile.name = "MunShot photo look";
			// DontSave objects aren't unloaded on their own, which is why Release destroys the
			// profile and every component added to it.
			_profile.hideFlags = HideFlags.DontSave;

			_depthOfField = _profile.Add<ReduxDepthOfField>();
			_lensDistortion = _profile.Add<LensDistortion>();
			_vignette = _profile.Add<Vignette>();
			_colorAdjustments = _profile.Add<ColorAdjustments>();
			_whiteBalance = _profile.Add<WhiteBalance>();
			_channelMixer = _profile.Add<ChannelMixer>();
			_liftGammaGain = _profile.Add<LiftGammaGain>();
			_occlusion = _profile.Add<ReduxAmbientOcclusion>();

			// Starts on layer 3; FollowVolumeLayers moves the holder to a layer the camera reads volumes from.
			_holder = new GameObject("MunShot photo look");
			_holder.hideFlags = HideFlags.DontSave;
			_holder.layer = 3;

			var volume = _holder.AddComponent<Volume>();
			volume.isGlobal = true;
			// Among global volumes, the higher priority wins on any parameter both override. A
			// weight of one applies this volume's overrides in full.
			volume.priority = Priority;
			volume.weight = 1f;
			volume.sharedProfile = _profile;

			// CelShader has to be set before Engage. Setting it later changes nothing until the
			// next engage.
			if (CelShader != null)
			{
				_celAndInk = new CelAndInk(CelShader, _logInfo);
			}
			else
			{
				_logWarning.Invoke("Photo mode: MunShot's cel shading shader isn't loaded, so the Cel shaded and Ink filters won't change the picture.");
			}

			// With no camera yet, the focal length stays unset until the first Tick.
			Apply(null);
			_logInfo.Invoke("Photo mode: photo look laid over the game's.");
		}

		/// <summary>Re-read the camera's settings and follow it to one of the layers its volumes are read from.</summary>
		/// <remarks>
		/// The volume is a global volume on its own layer, which a camera only sees if that layer is among the ones it reads volumes from.
		/// Following means moving our volume to a layer the camera does read rather than changing the camera, since a change there would have to be put back.
		/// </remarks>
		public void Tick(Camera camera)
		{
			if (!IsEngaged)
			{
				return;
			}

			// With no camera, the layers aren't followed, but the other settings are still
			// applied.
			if (camera != null)
			{
				FollowVolumeLayers(camera);
			}

			Apply(camera);
		}

		/// <summary>Take the volume off, so the game's own picture is all that's left.</summary>
		public void Release()
		{
			if (!IsEngaged)
			{
				return;
			}

			// Releasing twice does nothing; the guard above returns once the holder is gone.
			_celAndInk?.Release();
			_celAndInk = null;

			Object.Destroy(_holder);
			Object.Destroy(_depthOfField);
			Object.Destroy(_lensDistortion);
			Object.Destroy(_vignette);
			Object.Destroy(_colorAdjustments);
			Object.Destroy(_whiteBalance);
			Object.Destroy(_channelMixer);
			Object.Destroy(_liftGammaGain);
			Object.Destroy(_occlusion);
			Object.Destroy(_profile);
			// Clearing this field is what makes IsEngaged false. Destroy itself only takes effect
			// at the end of the frame.
			_holder = null;
			_depthOfField = null;
			_lensDistortion = null;
			_vignette = null;
			_colorAdjustments = null;
			_whiteBalance = null;
			_channelMixer = null;
			_liftGammaGain = null;
			_occlusion = null;
			_profile = null;
			_logInfo.Invoke("Photo mode: photo look taken away.");
		}

		private void Apply(Camera camera)
		{
			// Depth of field.
			var on = DepthOfField;
			Set(_depthOfField.Enabled, on, true);
			// Infinity has to be swapped before the clamp, which would otherwise pull it down to
			// 5000 m.
			Set(_depthOfField.FocusDistance, on, float.IsPositiveInfinity(FocusDistance) ? InfiniteFocusDistance :
					Mathf.Clamp(FocusDistance, MinFocusDistance, MaxFocusDistance));
			Set(_depthOfField.Aperture, on, Mathf.Clamp(Aperture, MinAperture, MaxAperture));

			// The focal length the camera is actually rendering with.
			if (camera != null)
			{
				// For example, a 60° vertical field of view gives 12 / tan 30° ≈ 20.8 mm.
				Set(_depthOfField.FocalLength, on, FocalLength(camera.fieldOfView));
			}

			Set(_depthOfField.KernelSize, on, BokehKernelSize.Large);

			// This is zero while released, so the fisheye overrides switch off.
			var intensity = FisheyeIntensity;
			var bends = intensity > 0f;

			Set(_lensDistortion.intensity, bends, intensity);
			// At 0.5 intensity the scale is about 1.13; at full intensity it is about 1.37.
			Set(_lensDistortion.scale, bends, FillingScale(intensity));
			Set(_lensDistortion.center, bends, Middle);
			Set(_lensDistortion.xMultiplier, bends, 1f);
			Set(_lensDistortion.yMultiplier, bends, 1f);

			// Old film darkens the corners, so the vignette switches on for it alone.
			var oldFilm = Filter == PhotoFilter.OldFilm;
			var spaceAge = Filter == PhotoFilter.SpaceAge;
			// A player vignette of 0.5 gives 0.35; old film raises that to 0.5. The largest
			// possible value is 0.7.
			var vignette = Mathf.Max(Mathf.Clamp01(Vignette) * MaxVignetteIntensity, oldFilm ? OldFilmVignette : 0f);
			Set(_vignette.intensity, vignette > 0f, vignette);
			Set(_vignette.smoothness, vignette > 0f, VignetteSmoothness);
			Set(_vignette.color, vignette > 0f, Color.black);
			Set(_vignette.center, vignette > 0f, Middle);
			Set(_vignette.rounded, vignette > 0f, false);

			// Each colour setting sits on this volume only when it's off zero, so the game's own volumes aren't overridden for nothing.
			var exposure = Mathf.Clamp(Exposure, -MaxExposure, MaxExposure);
			// Filter pushes are added before the clamp. With old film, a player contrast of +10
			// becomes -5.
			var filterContrast = oldFilm ? OldFilmContrast : spaceAge ? SpaceAgeContrast : 0f;
			var contrast = Mathf.Clamp(Contrast + filterContrast, -MaxColorAdjustment, MaxColorAdjustment);
			var saturation = Mathf.Clamp(Saturation + (spaceAge ? SpaceAgeSaturation : 0f), -MaxColorAdjustment, MaxColorAdjustment);
			var warmth = Mathf.Clamp(Warmth + (spaceAge ? SpaceAgeWarmth : 0f), -MaxColorAdjustment, MaxColorAdjustment);
			Set(_colorAdjustments.postExposure, exposure != 0f, exposure);
			Set(_colorAdjustments.contrast, contrast != 0f, contrast);
			Set(_colorAdjustments.saturation, saturation != 0f, saturation);
			Set(_whiteBalance.temperature, warmth != 0f, warmth);
			// Passing null switches every mixer override off.
			ApplyChannelMixer(oldFilm ? SepiaMix : null);

			// The lift and gain wheels, only while one of the two filters is on.
			Set(_liftGammaGain.lift, oldFilm | spaceAge, oldFilm ? OldFilmLift : SpaceAgeLift);
			Set(_liftGammaGain.gain, oldFilm | spaceAge, oldFilm ? OldFilmGain : SpaceAgeGain);

			// The cel shaded and ink passes.
			var cel = Filter == PhotoFilter.CelShaded;
			// Outside cel shading the override is off, so the game's own occlusion setting holds.
			Set(_occlusion.Enabled, cel, false); // Ambient occlusion is turned off under the cel shading.
			// While the shader is missing, _celAndInk is null, so neither filter draws.
			_celAndInk?.Update(camera, cel, Filter == PhotoFilter.Ink, ShadeDarkness, LineDetail, InkColor.linear, PaperColor.linear, LensParameters(intensity));
		}

		/// <summary>The lens parameters the passes are drawn against: zero when there is no fisheye.</summary>
		private static Vector4 LensParameters(float intensity)
		{
			if (intensity <= 0f)
			{
				return Vector4.zero;
			}

			LensAngles(intensity, out var theta, out var sigma);
			return new Vector4(theta, sigma, FillingScale(intensity), 0f);
		}

		/// <summary>Where a colour's channels go, or back to the stock rows.</summary>
		/// <remarks>
		/// Each row of <paramref name="mix"/> is an output channel, each column an input channel; the values are scaled to the mixer's percentages.
		/// </remarks>
		private void ApplyChannelMixer(float[,] mix)
		{
			var on = mix != null;
			// Rows are fractions scaled to percent. The sepia red row 1.10 × (0.30, 0.59, 0.11)
			// becomes 33, 64.9 and 12.1.
			Set(_channelMixer.redOutRedIn, on, on ? (mix[0, 0] * MaxColorAdjustment) : 0f);
			Set(_channelMixer.redOutGreenIn, on, on ? (mix[0, 1] * MaxColorAdjustment) : 0f);
			Set(_channelMixer.redOutBlueIn, on, on ? (mix[0, 2] * MaxColorAdjustment) : 0f);
			Set(_channelMixer.greenOutRedIn, on, on ? (mix[1, 0] * MaxColorAdjustment) : 0f);
			Set(_channelMixer.greenOutGreenIn, on, on ? (mix[1, 1] * MaxColorAdjustment) : 0f);
			Set(_channelMixer.greenOutBlueIn, on, on ? (mix[1, 2] * MaxColorAdjustment) : 0f);
			Set(_channelMixer.blueOutRedIn, on, on ? (mix[2, 0] * MaxColorAdjustment) : 0f);
			Set(_channelMixer.blueOutGreenIn, on, on ? (mix[2, 1] * MaxColorAdjustment) : 0f);
			Set(_channelMixer.blueOutBlueIn, on, on ? (mix[2, 2] * MaxColorAdjustment) : 0f);
		}

		/// <summary>A weights vector as every output row, each row scaled by its channel of the tint.</summary>
		private static float[,] Tinted(Vector3 weights, Vector3 tint)
		{
			var rows = new float[3, 3];
			for (var output = 0; output < 3; output++)
			{
				for (var input = 0; input < 3; input++)
				{
					// Each output is the weighted sum scaled by its tint channel. The sepia
					// weights sum to one, so a grey input comes out as grey × tint.
					rows[output, input] = tint[output] * weights[input];
				}
			}
			return rows;
		}

		/// <summary>Switch an overriding parameter on and hand it its value, or off and leave the stored value where it was.</summary>
		private static void Set<T>(VolumeParameter<T> parameter, bool on, T value)
		{
			parameter.overrideState = on;
			if (on)
			{
				parameter.value = value;
			}
		}

		/// <summary>The fisheye's strength, 0 to <see cref="MaxFisheyeIntensity"/>: zero while the look is down.</summary>
		private float FisheyeIntensity => IsEngaged ? (Mathf.Clamp01(Fisheye) * MaxFisheyeIntensity) : 0f;

		/// <summary>Whether the look is currently drawing a fisheye.</summary>
		public bool Bends => FisheyeIntensity > 0f;

		/// <summary>Where the scene's own picture put a point that is <paramref name="screen"/> on the screen.</summary>
		/// <remarks>
		/// <code>p = ((s - .5)/scale * (tan(r*theta)/(r*sigma)) + .5) * size</code>
		/// </remarks>
		public Vector2 ToScene(Vector2 screen)
		{
			var intensity = FisheyeIntensity;
			// A zero-sized screen would divide by zero, so points pass through unchanged.
			if (intensity <= 0f || Screen.width <= 0 || Screen.height <= 0)
			{
				return screen;
			}

			LensAngles(intensity, out var theta, out var sigma);
			var size = new Vector2(Screen.width, Screen.height);

			// This undoes ToScreen's steps in reverse order: the scale first, then tan in place of
			// atan.
			var direction = (screen / size - Middle) / FillingScale(intensity);
			var r = direction.magnitude;
			// At the centre the ratio would be 0/0. The centre always maps to itself.
			if (r < 1e-6f)
			{
				return screen;
			}

			return (Middle + direction * (Mathf.Tan(r * theta) / (r * sigma))) * size;
		}

		/// <summary>Where the rendered picture put a point that is <paramref name="scene"/> in the scene's own picture.</summary>
		public Vector2 ToScreen(Vector2 scene)
		{
			var intensity = FisheyeIntensity;
			if (intensity <= 0f || Screen.width <= 0 || Screen.height <= 0)
			{
				return scene;
			}

			LensAngles(intensity, out var theta, out var sigma);
			var size = new Vector2(Screen.width, Screen.height);

			var direction = scene / size - Middle;
			var r = direction.magnitude;
			if (r < 1e-6f)
			{
				return scene;
			}

			// At full intensity a corner (r ≈ 0.707) gives atan(8.02) / 2.79 ≈ 0.518, and × 1.365
			// that is back to 0.707.
			var rScreen = Mathf.Atan(r * sigma) / theta;
			return (Middle + direction * (rScreen / r) * FillingScale(intensity)) * size;
		}

		/// <summary>The angle and the lens length for the fisheye, at a given strength.</summary>
		/// <remarks>The angle is capped at 160 degrees.</remarks>
		private static void LensAngles(float intensity, out float theta, out float sigma)
		{
			// The angle is 1.6° per percent of intensity, never below 1.6°, and reaches the 160°
			// cap at full. At 0.5 the angle is 80° and sigma is 2·tan 40° ≈ 1.68.
			theta = Mathf.Deg2Rad * Mathf.Min(160, 1.6f * Mathf.Max(intensity * MaxColorAdjustment, 1));
			sigma = 2 * Mathf.Tan(theta * 0.5f);
		}

		/// <summary>The lens distortion scale that carries the fisheye's picture out to the corners of the image.</summary>
		private static float FillingScale(float intensity)
		{
			if (intensity <= 0)
			{
				return 1;
			}

			LensAngles(intensity, out var theta, out var sigma);

			// 0.70710677 is the distance from the centre to a corner in unit screen coordinates.
			// This scale makes ToScreen send a corner to the corner.
			float raw = 0.70710677f * theta / Mathf.Atan(0.70710677f * sigma);

			return Mathf.Clamp(raw, 0.01f, 5f);
		}

		/// <summary>The lens the scene's own picture was rendered through, as a focal length on a 35 mm frame.</summary>
		/// <remarks>
		/// <code>tan(vFov / 2) = 24 / 2 / focalLength</code>
		/// </remarks>
		private static float FocalLength(float verticalFieldOfView)
		{
			// Clamping the field of view keeps the tangent finite and positive.
			return (FilmHeightMillimetres / 2) / Mathf.Tan(Mathf.Clamp(verticalFieldOfView, 1f, 179f) * 0.5f * Mathf.Deg2Rad);
		}

		/// <summary>Watches which layers the camera reads volumes from, keeping the holder on one of them.</summary>
		private void FollowVolumeLayers(Camera camera)
		{
			var mask = camera.GetUniversalAdditionalCameraData().volumeLayerMask.value;
			if (mask == _volumeLayers)
			{
				return;
			}
 // The mask is stored before the checks below, so each mask is logged or acted on once until it
 // changes.
 _volumeLayers = mask;

			if (mask == 0)
			{
				_logWarning.Invoke($"Photo mode: the camera '{camera.name}' reads volumes from no layer, so the photo look can't show.");
				return;   // No layer carries the volume: nothing would show.
			}

			// A layer the camera still reads is kept rather than moved.
			if ((mask & (1 << _holder.layer)) != 0)
			{
				return;   // Already on one the camera reads.
			}
 // This takes the lowest layer the camera reads. The loop ends because the mask isn't zero.
 var first = 0;
			while ((mask & (1 << first)) == 0)
			{
				first++;
			}
 _holder.layer = first;
			_logInfo.Invoke($"Photo mode: photo look on layer {first} ({LayerMask.LayerToName(first)}), read by the camera '{camera.name}' (volume layers 0x{mask:X}).");
		}

		/// <summary>Old film's mix: a greyscale, warmed toward sepia.</summary>
		private static readonly float[,] SepiaMix = Tinted(new Vector3(0.30f, 0.59f, 0.11f), new Vector3(1.10f, 0.93f, 0.68f));

		/// <summary>The lift and gain wheels of the old film and space age filters.</summary>
		private static readonly Vector4 OldFilmLift = new Vector4(1.00f, 0.94f, 0.86f, 0.08f);
		private static readonly Vector4 OldFilmGain = new Vector4(1.00f, 1.00f, 1.00f, -0.06f);
		private static readonly Vector4 SpaceAgeLift = new Vector4(0.93f, 1.00f, 0.94f, 0.06f);
		private static readonly Vector4 SpaceAgeGain = new Vector4(1.00f, 0.97f, 0.85f, -0.05f);
		private static readonly Vector2 Middle = new Vector2(0.5f, 0.5f);
	}
}
