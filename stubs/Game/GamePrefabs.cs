// Stand-in for the game's prefabs and assets that the mod loads by address (kerbal rigs, photo booth, EVA kerbal, female eyes, VAB gizmo, Redux helmet lamps), built in code.
using System.Collections.Generic;
using KSP.Animation;
using KSP.Assets;
using KSP.Game;
using KSP.OAB;
using UnityEngine;

namespace Stubs
{
    public static partial class GamePrefabs
    {
        public const int KerbalLayer = 17;

        /// <summary>Registers every built-in address (called once by the asset provider).</summary>
        internal static void RegisterAll()
        {
            AssetProvider.RegisterBuilder("KerbalPhotoBooth.prefab", PhotoBooth);
            AssetProvider.RegisterBuilder("eva_kerbal.prefab", EvaKerbal);
            AssetProvider.RegisterBuilder("eyes_f_01.prefab", FemaleEyes);
            AssetProvider.RegisterBuilder("OAB.prefab", Oab);
            AssetProvider.RegisterBuilder("ReduxAssets/Kerbal/helmet_lights.prefab", HelmetLights);
            AssetProvider.RegisterAsset("ReduxAssets/Kerbal/kerbal_spacesuit_01_e.png", () => new Texture2D(64, 64) { name = "kerbal_spacesuit_01_e" });
            RegisterEffects();
        }

        /// <summary>The effect prefabs' builders (written with the effects).</summary>
        static partial void RegisterEffects();

        /// <summary>A box-shaped mesh: its 8 corners and bounds.</summary>
        public static Mesh Box(string name, Vector3 center, Vector3 size)
        {
            var e = size * 0.5f;
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
            return new Mesh { name = name, vertices = corners, bounds = new Bounds(center, size) };
        }

        static GameObject Child(Transform parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        static Material Mat(string name, string shader = "KSP2/Kerbal") => new(Shader.Find(shader)) { name = name };

        static MeshRenderer Drawn(Transform parent, string name, Vector3 at, Mesh mesh, Material material)
        {
            var go = Child(parent, name, at);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            return r;
        }

        static SkinnedMeshRenderer Skinned(Transform parent, string name, Mesh mesh, Transform rootBone, Transform[] bones, Material material)
        {
            var r = Child(parent, name, Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            r.sharedMesh = mesh;
            r.rootBone = rootBone;
            r.bones = bones;
            r.sharedMaterial = material;
            return r;
        }

        /// <summary>
        /// A kerbal: every <c>bone_kerbal_*</c> bone in a humanoid layout (1.1 m tall, facing +Z, feet at 0, pelvis at
        /// 0.55 m, head at ~1 m), with skinned body, head, hair, hose and jetpack meshes, eyeballs and lids under the eye
        /// bones, and the helmet <c>helm_spacesuit_01(Clone)</c> (faceplate <c>mesh_helmet_01</c>, visor) on the helmet bone.
        /// The root has an Animator (no controller).
        /// </summary>
        public static GameObject KerbalRig(string name)
        {
            var root = new GameObject(name);
            root.AddComponent<Animator>();
            var bones = new List<Transform>();
            Transform B(Transform parent, string bone, float x, float y, float z, Quaternion? rotation = null)
            {
                var t = Child(parent, "bone_kerbal_" + bone, new Vector3(x, y, z)).transform;
                if (rotation != null) t.localRotation = rotation.Value;
                bones.Add(t);
                return t;
            }
            var suit = Mat("kerbal_suit");
            var pelvis = B(root.transform, "pelvis", 0, 0.55f, 0);
            var spineLower = B(pelvis, "spine_lower", 0, 0.08f, 0);
            var spineUpper = B(spineLower, "spine_upper", 0, 0.12f, 0);
            var neckAch = B(spineUpper, "neck_ach", 0, 0.09f, 0);
            var neck = B(neckAch, "neck", 0, 0.04f, 0);
            var head = B(neck, "head", 0, 0.09f, 0);
            var helmet = B(neck, "helmet", 0, 0.09f, 0);

            var jawU = B(head, "jaw_u", 0, -0.04f, 0.13f);
            var jawD = B(head, "jaw_d", 0, -0.07f, 0.11f);
            foreach (var (side, x) in new[] { ("l", -1f), ("r", 1f) })
            {
                B(jawU, "jaw_u_lips_" + side, 0.03f * x, 0, 0.02f);
                B(jawU, "jaw_u_lips_" + side + "c", 0.015f * x, 0, 0.025f);
                B(jawU, "jaw_u_lips_" + side + "_corner", 0.05f * x, -0.01f, 0);
                B(jawD, "jaw_d_lips_" + side, 0.03f * x, 0, 0.02f);
                B(jawD, "jaw_d_lips_" + side + "c", 0.015f * x, 0, 0.025f);
            }
            B(B(jawD, "tongue_01", 0, 0.01f, 0), "tongue_02", 0, 0, 0.03f);

            var eyeMat = Mat("kerbal_eye");
            var lidMat = Mat("kerbal_lid");
            foreach (var (side, x) in new[] { ("l", -1f), ("r", 1f) })
            {
                var offset = B(head, side + "_eye_offset", 0.06f * x, 0.07f, 0.13f);
                // The eye bone looks along its own -Y (the overlay's gaze), turned to face forward.
                var eye = B(offset, side + "_eye", 0, 0, 0, Quaternion.Euler(-90f, 0f, 0f));
                Drawn(eye, "mesh_eye_" + side + "_ball_01", Vector3.zero, Box("mesh_eye_" + side + "_ball_01", Vector3.zero, new Vector3(0.07f, 0.07f, 0.07f)), eyeMat);
                foreach (var (lid, y) in new[] { ("u", 0.01f), ("d", -0.01f) })
                {
                    var bone = B(offset, side + "_eye_lid_" + lid, 0, y, 0);
                    var mesh = "eyelid_m_" + side + lid;
                    Drawn(bone, mesh, Vector3.zero, Box(mesh, new Vector3(0, y * 2f, 0.03f), new Vector3(0.08f, 0.04f, 0.02f)), lidMat);
                }
            }

            var helm = Child(helmet, "helm_spacesuit_01(Clone)", Vector3.zero).transform;
            Drawn(helm, "mesh_helmet_01", Vector3.zero, Box("mesh_helmet_01", new Vector3(0, 0.02f, 0), new Vector3(0.5f, 0.48f, 0.5f)), Mat("kerbal_helmet"));
            Skinned(helm, "mesh_helmet_01_visor", Box("mesh_helmet_01_visor", new Vector3(0, 0, 0.12f), new Vector3(0.35f, 0.25f, 0.1f)), null, new Transform[0], Mat("kerbal_visor"));

            var evaAch = B(spineUpper, "eva_ach", 0, 0.02f, -0.16f);
            var evaRoot = B(evaAch, "eva_root", 0, 0, -0.06f);
            foreach (var (side, x) in new[] { ("l", -1f), ("r", 1f) })
            {
                var arm1 = B(evaRoot, "eva_" + side + "_arm01_pitcher", 0.14f * x, 0.05f, 0);
                B(B(arm1, "eva_" + side + "_arm02_pitcher", 0, -0.08f, 0.04f), "eva_" + side + "_arm03_pitcher", 0, -0.08f, 0.06f);

                var collar = B(spineUpper, side + "_collar", 0.06f * x, 0.06f, 0);
                var shoulder = B(collar, side + "_shoulder", 0.09f * x, 0, 0);
                var elbow = B(shoulder, side + "_elbow", 0.02f * x, -0.17f, 0);
                var hand = B(elbow, side + "_hand", 0, -0.15f, 0.01f);
                var thumb1 = B(hand, side + "_thumb_01", -0.015f * x, -0.02f, 0.03f);
                MunShotRest(thumb1, side + "_thumb_01");
                var thumb2 = B(thumb1, side + "_thumb_02", 0, -0.02f, 0.01f);
                MunShotRest(thumb2, side + "_thumb_02");
                MunShotRest(B(thumb2, side + "_thumb_03", 0, -0.015f, 0), side + "_thumb_03");
                foreach (var (finger, z) in new[] { ("pointer", 0.02f), ("middle", 0f), ("pinky", -0.02f) })
                    B(B(B(hand, side + "_" + finger + "_01", 0, -0.06f, z), side + "_" + finger + "_02", 0, -0.025f, 0), side + "_" + finger + "_03", 0, -0.02f, 0);

                var thigh = B(pelvis, side + "_thigh", 0.09f * x, -0.05f, 0);
                var knee = B(thigh, side + "_knee", 0, -0.22f, 0.01f);
                B(B(knee, side + "_foot", 0, -0.22f, -0.01f), side + "_toe", 0, -0.04f, 0.10f);
            }

            var all = bones.ToArray();
            Skinned(root.transform, "mesh_spacesuit_01", Box("mesh_spacesuit_01", new Vector3(0, -0.05f, 0), new Vector3(0.55f, 1.0f, 0.4f)), pelvis, all, suit);
            Skinned(root.transform, "mesh_head_01", Box("mesh_head_01", new Vector3(0, 0.05f, 0.02f), new Vector3(0.3f, 0.3f, 0.3f)), head, new[] { head, jawU, jawD }, Mat("kerbal_head"));
            var hair = Mat("hairstyle_01");
            hair.SetColor(Shader.PropertyToID("_RandomColor"), new Color(0.35f, 0.2f, 0.1f, 1f));
            Skinned(root.transform, "hairstyle_01", Box("hairstyle_01", new Vector3(0, 0.15f, 0), new Vector3(0.25f, 0.1f, 0.25f)), head, new[] { head }, hair);
            Skinned(root.transform, "mesh_spacesuit_01_hardware", Box("mesh_spacesuit_01_hardware", new Vector3(0, 0, -0.05f), new Vector3(0.2f, 0.1f, 0.2f)), neckAch, new[] { neckAch, neck, evaAch }, suit);
            Skinned(root.transform, "mesh_jetpack_01", Box("mesh_jetpack_01", Vector3.zero, new Vector3(0.35f, 0.5f, 0.2f)), evaRoot, new[] { evaAch, evaRoot }, Mat("kerbal_jetpack"));
            return root;
        }

        /// <summary>The thumbs' rest rotations, as the game's rig has them.</summary>
        static void MunShotRest(Transform bone, string shortName)
        {
            var rest = shortName switch
            {
                "l_thumb_01" => new Vector3(3.34f, 50.18f, 15.06f), "r_thumb_01" => new Vector3(356.66f, 309.82f, 15.06f),
                "l_thumb_02" or "l_thumb_03" => new Vector3(0f, 350f, 0f), _ => new Vector3(0f, 10f, 0f),
            };
            bone.localRotation = Quaternion.Euler(rest);
        }

        static RuntimeAnimatorController Controller(string name, params (string Clip, float Length)[] clips)
        {
            var list = new List<AnimationClip>();
            foreach (var (clip, length) in clips) list.Add(new AnimationClip { name = clip, length = length, isLooping = true });
            // In this stub the controller is built in code, with its clips and animator parameters
            // set directly; in Unity, a RuntimeAnimatorController's animationClips can only be
            // read and the class has no parameters list, since both come from an authored
            // controller asset.
            return new RuntimeAnimatorController
            {
                name = name,
                animationClips = list.ToArray(),
                parameters = new[]
                {
                    new AnimatorControllerParameter { name = "eyeOffsetPercentage", type = AnimatorControllerParameterType.Float, defaultFloat = 50f },
                    new AnimatorControllerParameter { name = "EyeSymmetry_Phase", type = AnimatorControllerParameterType.Float },
                    new AnimatorControllerParameter { name = "Speed", type = AnimatorControllerParameterType.Float },
                    new AnimatorControllerParameter { name = "isJetpackDeployed", type = AnimatorControllerParameterType.Bool },
                },
            };
        }

        /// <summary>The EVA kerbal's controller: the clips the stock presets and the jetpack poses use, and a few more.</summary>
        public static RuntimeAnimatorController EvaController() => Controller("kerbal_eva",
            ("kerbal_idle", 4f), ("kerbal_jp_idle", 2f), ("kerbal_walk", 1f), ("kerbal_run", 0.8f), ("kerbal_jp_forward", 1.5f), ("kerbal_wave", 3f));

        /// <summary>eva_kerbal.prefab: a kerbal model on the kerbal layer with the EVA animator controller.</summary>
        public static GameObject EvaKerbal()
        {
            var root = KerbalRig("eva_kerbal");
            root.AddComponent<Kerbal3DModel>().IsEVAKerbal = true;
            var animator = root.GetComponent<Animator>();
            animator.runtimeAnimatorController = EvaController();
            root.AddComponent<AnimationManager_EVA>().Animator = animator;
            root.SetLayerRecursive(KerbalLayer);
            return root;
        }

        /// <summary>KerbalPhotoBooth.prefab: the booth with its <c>Kerbal3DModel</c> child (booth controller).</summary>
        public static GameObject PhotoBooth()
        {
            var booth = new GameObject("KerbalPhotoBooth");
            var model = KerbalRig("Kerbal3DModel");
            model.transform.SetParent(booth.transform, false);
            model.AddComponent<Kerbal3DModel>();
            model.GetComponent<Animator>().runtimeAnimatorController = Controller("kerbal_photobooth", ("kerbal_photobooth_idle", 5f));
            Child(booth.transform, "BoothLight", new Vector3(0, 2f, 1.5f)).AddComponent<Light>().type = LightType.Spot;
            return booth;
        }

        /// <summary>eyes_f_01.prefab: the female eyelid meshes.</summary>
        public static GameObject FemaleEyes()
        {
            var eyes = new GameObject("eyes_f_01");
            var mat = Mat("kerbal_lid");
            foreach (var lid in new[] { "lu", "ld", "ru", "rd" })
                Drawn(eyes.transform, "eyelid_f_" + lid, Vector3.zero, Box("eyelid_f_" + lid, new Vector3(0, lid[1] == 'u' ? 0.02f : -0.02f, 0.03f), new Vector3(0.08f, 0.045f, 0.02f)), mat);
            return eyes;
        }

        /// <summary>Redux's helmet lamps: two spot lights either side of the faceplate.</summary>
        public static GameObject HelmetLights()
        {
            var rig = new GameObject("helmet_lights");
            foreach (var (name, x) in new[] { ("lamp_l", -0.12f), ("lamp_r", 0.12f) })
            {
                var light = Child(rig.transform, name, new Vector3(x, 0.05f, 0.1f)).AddComponent<Light>();
                light.type = LightType.Spot;
                light.range = 20f;
                light.intensity = 2f;
                light.spotAngle = 60f;
            }
            return rig;
        }

        /// <summary>OAB.prefab: the assembly builder with its manipulation widget (arrows and rings with mesh colliders).</summary>
        public static GameObject Oab()
        {
            var oab = new GameObject("OAB");
            var widget = Child(oab.transform, "ManipulationWidget", Vector3.zero);
            var move = Child(widget.transform, "TranslationGroup", Vector3.zero);
            var rotate = Child(widget.transform, "RotationGroup", Vector3.zero);
            GameObject Handle(Transform group, string name, Vector3 center, Vector3 size, Color color)
            {
                var mesh = Box(name, center, size);
                var material = Mat("gizmo_" + name, "KSP2/OAB/Gizmo");
                material.color = color;
                var r = Drawn(group, name, Vector3.zero, mesh, material);
                r.gameObject.AddComponent<MeshCollider>().sharedMesh = mesh;
                return r.gameObject;
            }
            var axes = new[] { Vector3.right, Vector3.up, Vector3.forward };
            var colors = new[] { Color.red, Color.green, Color.blue };
            var arrows = new GameObject[3];
            var rings = new GameObject[3];
            for (int i = 0; i < 3; i++)
            {
                var letter = "xyz"[i];
                arrows[i] = Handle(move.transform, "arrows_" + letter, axes[i] * 0.5f, Vector3.one * 0.08f + axes[i] * 0.92f, colors[i]);
                rings[i] = Handle(rotate.transform, "rings_" + letter, Vector3.zero, Vector3.one * 1.6f - axes[i] * 1.56f, colors[i]);
            }
            widget.AddComponent<ManipulationWidget>().Wire(move, rotate, arrows, rings, 0.06f);
            oab.AddComponent<ObjectAssemblyBuilder>().BuilderAssets = new ObjectAssemblyAssets(widget.GetComponent<ManipulationWidget>());
            return oab;
        }
    }
}
