using Redux.Rendering;
using Redux.VFX.Plume.Volumetric;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace MunShot.Cameras
{
    // Everything the cel look and the ink are made of: a set of filter hooks
    // registered with the game's camera render hooks, kept following the
    // camera being drawn and the planet it is around.
    internal sealed class CelAndInk
    {
        readonly CelShading _celShading;
        readonly InkLines _celOutlines;

        readonly TerrainCapture _terrain;
        readonly SceneCapture _scene;
        readonly KerbalCapture _kerbals;
        readonly BeforeEffectsCapture _beforeEffects;
        readonly EffectsCapture _effects;
        readonly CelEffects _celEffects;

        readonly InkLines _ink;

        // Every filter, in the order they are registered.
        readonly System.Collections.Generic.List<IFilterHook> _hooks = new System.Collections.Generic.List<IFilterHook>();

        // The plume renderer's hook, once it has been moved, so that it can be
        // put back on release.
        ICameraRenderHook _movedPlumes;

        public CelAndInk(Shader shader, System.Action<string> logInfo)
        {
            _celShading = new CelShading(shader, logInfo);
            _celOutlines = new InkLines(shader, false);

            _terrain = new TerrainCapture(shader);
            _scene = new SceneCapture(shader);
            _kerbals = new KerbalCapture(shader);
            _beforeEffects = new BeforeEffectsCapture(shader);
            _effects = new EffectsCapture(shader);
            _celEffects = new CelEffects(shader);

            _ink = new InkLines(shader, true);

            // Registration follows this list's order. DrawPlumesAfter may later move
            // _beforeEffects to the end of the register.
            _hooks.AddRange(new IFilterHook[] { _celShading, _celOutlines, _terrain, _scene, _kerbals, _beforeEffects, _effects, _celEffects, _ink });
            foreach (IFilterHook hook in _hooks) CameraRenderHooks.Register(hook);
        }

        // Called once a frame, with the camera being drawn and what to apply.
        // The camera is only followed while the cel look or the ink is asked
        // for.
        public void Update(Camera camera, bool cel, bool ink, float shadeDarkness, float lineDetail,
            Color inkColor, Color paperColor, Vector4 lens)
        {
            // The capture filters run for either look. The kerbal capture runs only for ink, and
            // the cel filters only for cel.
            bool asking = cel || ink;

            // When neither look is asked for, the filters keep the camera and planet they last
            // got.
            if (camera != null && asking) FollowCamera(camera);

            _celShading.IsOn = cel;
            _celShading.Shade = Mathf.Clamp01(shadeDarkness);
            _celOutlines.IsOn = cel;
            _celEffects.IsOn = cel;

            _terrain.IsOn = asking;
            _scene.IsOn = asking;
            _kerbals.IsOn = ink;
            _beforeEffects.IsOn = asking;
            _effects.IsOn = asking;

            _ink.IsOn = ink;

            // Matched to where the plume draw call was moved to.
            if (asking)
            {
                // Runs every frame while asking, so the register is reordered again if something
                // else has moved the hooks. Without a registered plume hook the effects passes use
                // AfterRenderingTransparents.
                RenderPassEvent plumes = DrawPlumesAfter(_beforeEffects)?.Event ?? RenderPassEvent.AfterRenderingTransparents;
                _beforeEffects.EffectsEvent = plumes;
                _effects.EffectsEvent = plumes;
                _celEffects.EffectsEvent = plumes;
            }

            _celOutlines.LineDetail = Mathf.Clamp01(lineDetail);
            _ink.LineDetail = Mathf.Clamp01(lineDetail);
            _ink.Lens = lens;
            _ink.InkColor = inkColor;
            _ink.PaperColor = paperColor;

            if (ink) _kerbals.KerbalParts = FindKerbalParts();
            if (asking) _effects.Particles = FindParticles();
        }

        // Gives the register back as it was: every filter unregistered, the
        // plume renderer where it was, and every filter destroyed.
        public void Release()
        {
            // Unregistered before the plumes are restored, so RestorePlumes skips this class's own
            // hooks among those that followed the plumes.
            foreach (IFilterHook hook in _hooks) CameraRenderHooks.Unregister(hook);

            RestorePlumes();

            // Destroyed only after unregistering, so no destroyed filter is left in the register.
            foreach (IFilterHook hook in _hooks) hook.Destroy();
            _hooks.Clear();
            _kerbalParts.Clear();
            _particles.Clear();
        }

        // Where the sky bands start to fade in, as a share of the sky's radius.
        const float SkyBandsFrom = 0.6f;

        readonly System.Collections.Generic.List<(Renderer, bool)> _farBodies =
            new System.Collections.Generic.List<(Renderer, bool)>();

        // Hands every filter the camera, the up direction, the planet and the
        // far camera's view of it.
        void FollowCamera(Camera camera)
        {
            foreach (IFilterHook hook in _hooks) hook.Camera = camera;

            // The body the camera is around.
            KSP.Sim.impl.CelestialBodyComponent body = Planet.Orbited();

            Vector3 up = Planet.UpAt(body, camera.transform.position, Vector3.up);
            _celShading.Up = up;
            _celOutlines.Up = up;
            _ink.Up = up;

            // The planet as a sphere, and how high above it the camera is.
            bool found = Planet.Find(body, out Vector3 center, out double planetRadius, out double skyRadius);
            // Zero when the planet isn't found, so the filters get a zero radius.
            Vector4 planet = found ? new Vector4(center.x, center.y, center.z, (float)planetRadius) : Vector4.zero;
            _celOutlines.Planet = planet;
            _ink.Planet = planet;

            // Height above the surface. A camera 650 km from the centre of a 600 km planet gives
            // 50 km.
            float height = Vector3.Distance(camera.transform.position, center) - (float)planetRadius;
            // This is 0 with no planet and 1 when the sky radius isn't positive. Otherwise it
            // eases up across 0.6 to 1 of the sky radius. With a 70 km sky radius the bands start
            // at 42 km of height, reach 0.5 at 56 km and reach 1 at 70 km.
            _celEffects.SkyBands = !found ? 0f
                : skyRadius <= 0d ? 1f
                : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(SkyBandsFrom * (float)skyRadius, (float)skyRadius, height));

            _effects.CloudsShown = Planet.CloudsShown(camera, body);

            // The same planet seen from the far camera, handed over only when
            // the far camera is outside the drawn body.
            Camera farCamera = Planet.FarCamera();
            Matrix4x4 farLook = Matrix4x4.identity;
            Vector3 farEye = Vector3.zero;
            Vector4 farPlanet = Vector4.zero;
            float farMetres = 0f;
            Renderer farBody = null;
            bool farSea = false;
            // Computed whenever a far camera exists, even if its planet is not handed over.
            // GL.GetGPUProjectionMatrix with true adapts the projection to the platform's
            // render-texture conventions.
            Matrix4x4 farViewProjection = farCamera != null
                ? GL.GetGPUProjectionMatrix(farCamera.projectionMatrix, true) * farCamera.worldToCameraMatrix
                : Matrix4x4.identity;

            // Otherwise the far look, eye, planet, body and sea stay at identity, zero, null and
            // false.
            if (farCamera != null
                && Planet.FindDrawn(body, out Vector3 drawCenter, out float drawRadius, out farMetres, out Renderer drawBody, out bool drawSea)
                && Vector3.Distance(farCamera.transform.position, drawCenter) > drawRadius)
            {
                // The inverse of the far camera's view-projection without the GPU adjustment,
                // mapping its clip space back to world space.
                farLook = (farCamera.projectionMatrix * farCamera.worldToCameraMatrix).inverse;
                farEye = farCamera.transform.position;
                farPlanet = new Vector4(drawCenter.x, drawCenter.y, drawCenter.z, drawRadius);
                farBody = drawBody;
                farSea = drawSea;
            }

            ShowFar(_celOutlines, farLook, farEye, farPlanet, farMetres, farBody, farSea, farViewProjection);
            ShowFar(_ink, farLook, farEye, farPlanet, farMetres, farBody, farSea, farViewProjection);

            // The same list instance is handed over every time and refilled in place.
            Planet.FindDrawnBodies(body, _farBodies);
            _scene.FarBodies = farCamera != null ? _farBodies : null;
            _scene.FarViewProjection = farViewProjection;
        }

        // One filter's far-layer inputs, all set together.
        static void ShowFar(InkLines lines, Matrix4x4 look, Vector3 eye, Vector4 planet,
            float metres, Renderer body, bool sea, Matrix4x4 viewProjection)
        {
            lines.FarLook = look;
            lines.FarEye = eye;
            lines.FarPlanet = planet;
            lines.FarMetres = metres;
            lines.FarBody = body;
            lines.FarSea = sea;
            lines.FarViewProjection = viewProjection;
        }

        // The active particle renderers in the scene that draw anything,
        // searched for again every half second.
        readonly System.Collections.Generic.List<ParticleSystemRenderer> _particles =
            new System.Collections.Generic.List<ParticleSystemRenderer>();
        float _nextParticleSearch;

        System.Collections.Generic.IReadOnlyList<ParticleSystemRenderer> FindParticles()
        {
            // Unscaled time keeps the search interval running while the game's time scale is zero.
            if (Time.unscaledTime < _nextParticleSearch) return _particles;

            _nextParticleSearch = Time.unscaledTime + ParticleSearchSeconds;

            _particles.Clear();
            foreach (ParticleSystemRenderer renderer in Object.FindObjectsByType<ParticleSystemRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // Renderers with render mode None draw nothing and are left out.
                if (renderer.renderMode == ParticleSystemRenderMode.None) continue;

                _particles.Add(renderer);
            }
            return _particles;
        }

        const float KerbalSearchSeconds = 1f;
        const float ParticleSearchSeconds = 0.5f;

        float _nextKerbalSearch;
        readonly System.Collections.Generic.List<(Renderer Renderer, bool Hair)> _kerbalParts =
            new System.Collections.Generic.List<(Renderer, bool)>();
        readonly System.Collections.Generic.List<Renderer> _kerbalRenderers =
            new System.Collections.Generic.List<Renderer>();
        static readonly int HairColorId = Shader.PropertyToID("_RandomColor");
        readonly MaterialPropertyBlock _hairProperties = new MaterialPropertyBlock();

        // Hairs darker than this are the ones kept.
        const float DarkHair = 0.4f;

        // The kerbals' eye balls and dark hair renderers, for the ink to
        // outline. Searched for once a second rather than every frame.
        System.Collections.Generic.IReadOnlyList<(Renderer Renderer, bool Hair)> FindKerbalParts()
        {
            if (Time.unscaledTime < _nextKerbalSearch) return _kerbalParts;

            _nextKerbalSearch = Time.unscaledTime + KerbalSearchSeconds;

            _kerbalParts.Clear();
            foreach (KSP.Game.Kerbal3DModel model in Object.FindObjectsByType<KSP.Game.Kerbal3DModel>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // Includes inactive children, and each call refills the list.
                model.GetComponentsInChildren(true, _kerbalRenderers);
                foreach (Renderer renderer in _kerbalRenderers)
                {
                    string name = renderer.gameObject.name;
                    if (name.StartsWith("mesh_eye_", System.StringComparison.Ordinal)
                        && name.IndexOf("_ball_", System.StringComparison.Ordinal) >= 0)
                    {
                        _kerbalParts.Add((renderer, false));
                        continue;
                    }

                    if (name.StartsWith("hairstyle_", System.StringComparison.Ordinal))
                    {
                        // Only dark hair is kept.
                        if (HairColor(renderer).grayscale >= DarkHair) continue;

                        _kerbalParts.Add((renderer, true));
                    }
                }
            }

            // Emptied so the scratch list holds no renderers between searches.
            _kerbalRenderers.Clear();
            return _kerbalParts;
        }

        // A hair mesh's colour: from its property block if it has one,
        // otherwise from its material, otherwise white.
        Color HairColor(Renderer hair)
        {
            // The property block's colour wins over the material's.
            if (hair.HasPropertyBlock())
            {
                hair.GetPropertyBlock(_hairProperties);
                if (_hairProperties.HasColor(HairColorId)) return _hairProperties.GetColor(HairColorId);
            }

            Material material = hair.sharedMaterial;
            return material != null && material.HasColor(HairColorId) ? material.GetColor(HairColorId) : Color.white;
        }

        // Makes the plume renderer's hook draw after the given copy, moving
        // both to the end of the register unless the copy already sits before
        // the plumes with nothing at the plumes' event between them. The hooks
        // that followed the plumes the first time it is moved are kept, so
        // they can be put back after it on release.
        ICameraRenderHook DrawPlumesAfter(ICameraRenderHook copy)
        {
            System.Collections.Generic.IReadOnlyList<ICameraRenderHook> hooks = CameraRenderHooks.Hooks;

            int copyIndex = -1, plumesIndex = -1;
            for (int i = 0; i < hooks.Count; i++)
            {
                if (ReferenceEquals(hooks[i], copy)) copyIndex = i;
                else if (plumesIndex < 0 && IsPlumes(hooks[i])) plumesIndex = i;
            }
            if (plumesIndex < 0) return null;

            ICameraRenderHook plumes = hooks[plumesIndex];

            // No move is needed when the copy already sits before the plumes and nothing between
            // them shares the plumes' event.
            if (copyIndex >= 0 && copyIndex < plumesIndex && !AnyAtSameTime(hooks, copyIndex + 1, plumesIndex, plumes.Event))
            {
                return plumes;
            }

            // Later moves keep the first record, so release restores the order from before any
            // move.
            if (_movedPlumes == null)
            {
                _movedPlumes = plumes;

                for (int i = plumesIndex + 1; i < hooks.Count; i++) _afterPlumes.Add(hooks[i]);
            }

            // The copy goes to the end first and then the plumes, so the plumes come right after
            // the copy.
            CameraRenderHooks.Unregister(copy);
            CameraRenderHooks.Register(copy);
            CameraRenderHooks.Unregister(plumes);
            CameraRenderHooks.Register(plumes);
            return plumes;
        }

        // The plume renderer's hook is a type nested in the game's volumetric
        // plume renderer.
        static bool IsPlumes(ICameraRenderHook hook)
        {
            // The hook itself is a nested type, so it is matched by the type that declares it.
            return hook.GetType().DeclaringType == typeof(VolumetricPlumeRenderer);
        }

        static bool AnyAtSameTime(System.Collections.Generic.IReadOnlyList<ICameraRenderHook> hooks,
            int start, int end, RenderPassEvent at)
        {
            // start is included, end is not.
            for (int i = start; i < end; i++) if (hooks[i].Event == at) return true;
            return false;
        }

        readonly System.Collections.Generic.List<ICameraRenderHook> _afterPlumes =
            new System.Collections.Generic.List<ICameraRenderHook>();

        // Puts the hooks that followed the plume renderer back after it (see
        // DrawPlumesAfter).
        void RestorePlumes()
        {
            if (_movedPlumes == null) return;

            // When the plume hook is no longer registered, nothing is reordered and the record is
            // just dropped.
            if (IsRegistered(_movedPlumes))
            {
                foreach (ICameraRenderHook hook in _afterPlumes)
                {
                    // Registering each follower again in its recorded order puts them back after
                    // the plumes.
                    if (!IsRegistered(hook)) continue;

                    CameraRenderHooks.Unregister(hook);
                    CameraRenderHooks.Register(hook);
                }
            }

            _movedPlumes = null;
            _afterPlumes.Clear();
        }

        static bool IsRegistered(ICameraRenderHook hook)
        {
            foreach (ICameraRenderHook registered in CameraRenderHooks.Hooks) if (ReferenceEquals(registered, hook)) return true;
            return false;
        }
    }
}
