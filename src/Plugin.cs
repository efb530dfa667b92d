using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace FateCoop.Capes
{
    // Capes and cloaks are skinned to the character's own bones and ship with
    // no bone chain of their own. Each one gets a short chain of links hung
    // off the character's spine, the mesh below its pinned top is weighted
    // onto the links, and simple physics do the swaying.
    //
    // The rigged mesh is a copy read back from the game's buffers. It is
    // swapped into the renderer while the chain is on, and the game's mesh
    // goes back when the chain is removed.
    [BepInPlugin(Guid, DisplayName, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        // The chain: how many links carry weight, how much of the mesh's top
        // stays on the character's own bones, and how the links swing.
        private const int CapeLinks = 3;
        private const float CapePinned = 0.15f;
        private const float CapeDrag = 3f;
        private const float CapeStiffness = 35f;
        private const float CapeDamping = 9f;
        private const float CapeTeleportDistance = 1f;

        public const string Guid = "local.fatecoop.capes";
        public const string DisplayName = "FATE Capes";
        public const string Version = "0.1.13";

        private Harmony harmony;
        private static BepInEx.Logging.ManualLogSource log;
        private ConfigEntry<bool> enableCape;
        private static bool active = true;

        // What is fitted to each mesh, and what it hangs off.
        private sealed class CapeRig
        {
            internal Mesh Original;
            internal string SpineName = "";
            internal Mesh Mesh;
            internal int Spine;
            // Where each chain link sits, in the spine's own space, from the
            // pinned top of the mesh down to its hem.
            internal Vector3[] Joints;
        }

        private static readonly Dictionary<Mesh, List<CapeRig>> CapeRigs = new Dictionary<Mesh, List<CapeRig>>();
        private static readonly HashSet<Mesh> Copies = new HashSet<Mesh>();
        private static readonly HashSet<string> Warned = new HashSet<string>();

        private void InstallCapeHooks()
        {
            // SetBack is the call that knows which back item was put on.
            harmony.Patch(AccessTools.Method(typeof(CharacterCustomizationDefaults), "SetBack"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterSetBack)));
        }

        // The back item each body was last given, by the key the game passed
        // to SetBack.
        //
        // A list, not a map: a destroyed setup compares equal to null, so it
        // is dropped rather than looked up.
        private sealed class BackSlot
        {
            internal CharacterCustomizationDefaults Defaults;
            internal string Key = "";
        }
        private static readonly List<BackSlot> Slots = new List<BackSlot>();

        private static void Forget()
        {
            for (int i = Slots.Count - 1; i >= 0; i--)
            {
                if (Slots[i].Defaults == null) Slots.RemoveAt(i);
            }
        }

        private static void Remember(CharacterCustomizationDefaults defaults, string key)
        {
            foreach (var slot in Slots)
            {
                // The equality is Unity's, so a destroyed setup never matches a live one.
                if (slot.Defaults != defaults) continue;
                slot.Key = key;
                return;
            }
            // Dead entries are cleared before the size check, so destroyed bodies do not fill the
            // cap. At 24 live bodies, any new body is not remembered, but it is still rigged
            // through Apply.
            Forget();
            if (Slots.Count >= 24) return;
            Slots.Add(new BackSlot { Defaults = defaults, Key = key });
        }

        private static readonly AccessTools.FieldRef<CharacterCustomizationDefaults, CharacterCustomizationDefaults.CustomizationCategory> BackRef =
            AccessTools.FieldRefAccess<CharacterCustomizationDefaults, CharacterCustomizationDefaults.CustomizationCategory>("back");

        private static CharacterCustomizationDefaults lastDefaults;
        private static string lastBackKey;

        private static void AfterSetBack(CharacterCustomizationDefaults __instance, string backKey)
        {
            // Kept so that a change to the setting can re-apply the last item right away, without
            // waiting for the watcher.
            lastDefaults = __instance;
            lastBackKey = backKey;
            Remember(__instance, backKey);
            try
            {
                Apply(__instance, backKey);
            }
            catch (System.Exception e)
            {
                Fail("cape rig failed for '" + backKey + "': " + e);
            }
        }

        // Hangs the back item's skinned mesh off its body, or leaves it alone.
        private static void Apply(CharacterCustomizationDefaults defaults, string backKey)
        {
            var back = BackRef(defaults);
            if (back?.defaultMesh == null) return;

            var renderer = back.SkinnedMesh;
            if (renderer == null) return;

            // Any chain the renderer had comes off first.
            if (renderer.TryGetComponent<CapeSwing>(out var stale)) stale.Remove();

            // Off, no item, a rigid item or a hidden renderer: nothing is rigged.
            if (!active || string.IsNullOrEmpty(backKey)
                || RigidBackItems.Contains(backKey.TrimEnd())
                || !renderer.gameObject.activeSelf) return;
            // Names are lower-cased first, because RigidMesh matches only lower-case words.
            if (renderer.sharedMesh != null && RigidMesh(renderer.sharedMesh.name.ToLowerInvariant())) return;

            RigRenderer(renderer, backKey);
        }

        // Puts the chain on this renderer's current mesh and hangs the swing
        // script off it. Shared by the SetBack path and the watcher.
        private static void RigRenderer(SkinnedMeshRenderer renderer, string key)
        {
            if (renderer.TryGetComponent<CapeSwing>(out var oldSwing)) oldSwing.Remove();
            var rig = RigFor(renderer);
            if (rig == null) return;
            if (!renderer.gameObject.AddComponent<CapeSwing>().Attach(renderer, rig))
            {
                Fail("could not hang the chain for '" + key + "' off '" + rig.SpineName + "'");
                return;
            }
            Log("rigged mesh '" + rig.Original.name + "' for '" + key
                + "' bones now " + renderer.bones.Length);
        }

        // The chain fitted to a mesh for the spine bone it hangs off, built
        // the first time that pair is seen. A mesh that is already one of the
        // rigged copies maps back to its own chain.
        private static CapeRig RigFor(SkinnedMeshRenderer renderer)
        {
            var source = renderer.sharedMesh;
            var bones = renderer.bones;
            if (source == null || bones == null || bones.Length == 0) return null;

            if (Copies.Contains(source))
            {
                // A copy is registered by its rigged mesh, and RigCape has already given it its
                // chain. Looking it up keeps a rigged copy from being rigged again on top of
                // itself. If no rig claims the copy, this returns null and nothing is hung.
                return CapeRigs.Values.SelectMany(rigs => rigs)
                    .FirstOrDefault(rig => rig.Mesh == source);
            }

            var spine = System.Array.FindIndex(bones, bone => bone != null
                && bone.name.EndsWith("_Spine1", System.StringComparison.Ordinal));

            // Warned once per mesh name.
            if (spine < 0 || bones[spine] == null)
            {
                WarnOnce("spine:" + source.name, "no spine bone on '" + source.name + "' ("
                    + bones.Length + " bones: " + string.Join(",", bones.Take(6)
                        .Select(bone => bone == null ? "-" : bone.name)) + ")");
                return null;
            }
            var spineName = bones[spine].name;

            // One mesh may be worn by bodies whose spines have different names, so a rig is kept
            // for each spine name.
            if (!CapeRigs.TryGetValue(source, out var atMesh))
                CapeRigs[source] = atMesh = new List<CapeRig>();
            foreach (var rig in atMesh)
            {
                if (rig.SpineName == spineName) return rig;
            }

            var built = RigCape(source, bones);
            if (built == null)
            {
                WarnOnce("rig:" + source.name, "no rig for mesh '" + source.name + "' (" + bones.Length + " bones)");
                return null;
            }
            atMesh.Add(built);
            return built;
        }

        private static void WarnOnce(string key, string message)
        {
            if (!Warned.Add(key)) return;
            Warn(message);
        }

        // Copies the mesh, adds one bindpose per chain link after the
        // character's own bones, and weights every vertex below the pinned
        // top onto the links. Bones 0 to n-1 and their bindposes are exactly
        // what the renderer had.
        private static CapeRig RigCape(Mesh source, Transform[] bones)
        {
            var copy = ReadableCopy(source);
            var bindposes = copy.bindposes;
            var vertices = copy.vertices;
            // A copy that gets no rig is destroyed, so it does not stay in memory.
            if (vertices.Length == 0) { Destroy(copy); return null; }

            var spine = System.Array.FindIndex(bones, bone => bone != null
                && bone.name.EndsWith("_Spine1", System.StringComparison.Ordinal));
            if (spine < 0) { Destroy(copy); return null; }

            Vector3? At(string suffix)
            {
                var bone = System.Array.FindIndex(bones, b => b != null
                    && b.name.EndsWith(suffix, System.StringComparison.Ordinal));
                // A bone's position in mesh space is its bindpose's inverse applied to the origin.
                // If no bone ends in this suffix, there is no position.
                if (bone < 0) return null;
                return bindposes[bone].inverse.MultiplyPoint3x4(Vector3.zero);
            }

            // Depth down the mesh runs from the head towards the pelvis. A mesh without either
            // bone gets no rig.
            var head = At("_Head");
            var pelvis = At("_Pelvis");
            if (head == null || pelvis == null) { Destroy(copy); return null; }
            var up = (head.Value - pelvis.Value).normalized;
            // Height of each vertex along the pelvis-to-head axis. Depth is then 0 at the highest
            // vertex and 1 at the lowest.
            var heights = vertices.Select(vertex => Vector3.Dot(vertex, up)).ToArray();
            var top = heights.Max();
            var length = top - heights.Min();
            // A mesh that is flat along this axis, or one that gives NaN, has no length to spread
            // the links over, so it gets no rig.
            if (!(length > 0f)) { Destroy(copy); return null; }

            var depth = heights.Select(height => (top - height) / length).ToArray();

            // One point per link: the middle of the vertices at that depth,
            // with the strip widened until it holds any. The first sits at the
            // pinned top, the rest are spread evenly down to the hem.
            Vector3 Middle(float along)
            {
                var reach = 0.08f;
                while (true)
                {
                    var strip = vertices.Where((vertex, i) => Mathf.Abs(depth[i] - along) <= reach).ToList();
                    if (strip.Count > 0)
                    {
                        var center = strip.Aggregate(Vector3.zero, (sum, vertex) => sum + vertex) / strip.Count;
                        // The strip's centre is in mesh space, and the spine's bindpose carries it
                        // into the spine bone's space, where the joints are kept.
                        return bindposes[spine].MultiplyPoint3x4(center);
                    }
                    reach += 0.05f;
                }
            }
            // Four points are taken for three weighted links: point 0 sits at the pinned depth
            // 0.15, and points 1 to 3 sit at 0.15 + 0.85 * i / 3, so at about 0.43, 0.72 and 1.0.
            // Only the first three become bindposes, and the fourth only gives the last link's
            // rest tip.
            var joints = Enumerable.Range(0, 4).Select(i => Middle(CapePinned + (1f - CapePinned) * i / CapeLinks)).ToArray();
            var first = bindposes.Length;
            copy.bindposes = bindposes.Concat(joints.Take(CapeLinks).Select(point =>
                Matrix4x4.Translate(-point) * bindposes[spine])).ToArray();

            copy.boneWeights = copy.boneWeights.Select((weight, i) =>
            {
                // Vertices above the pinned depth keep the game's own weights, so the top of the
                // cape stays on the shoulders.
                if (depth[i] < CapePinned) return weight;
                // The band runs from 0 at the pinned depth to just under CapeLinks at the hem. For
                // example, depth 0.575 gives (0.425 / 0.85) * 3 = 1.5, so link 1 and link 2 each
                // get half. The 0.001 keeps the hem off a fourth index that has no bindpose.
                var band = Mathf.Min((depth[i] - CapePinned) / (1f - CapePinned) * CapeLinks, CapeLinks - 0.001f);
                var low = (int)band;
                var toNext = band - low;
                var high = System.Math.Min(low + 1, CapeLinks - 1);
                // The last band has no link below it to blend towards, so it is weighted wholly to
                // the last link.
                return high == low
                    ? new BoneWeight { boneIndex0 = first + low, weight0 = 1f }
                    : new BoneWeight
                    {
                        boneIndex0 = first + low, weight0 = 1f - toNext,
                        boneIndex1 = first + high, weight1 = toNext,
                    };
            }).ToArray();

            Copies.Add(copy);
            return new CapeRig
            {
                Original = source, Mesh = copy,
                SpineName = bones[spine].name,
                Spine = spine, Joints = joints,
            };
        }

        // A copy that can be read and rigged.
        //
        // The game's vertex and index buffers are read back from the GPU as
        // raw bytes, so the copy keeps the original's vertex layout, index
        // format, sub-meshes, bindposes and weights.
        private static Mesh ReadableCopy(Mesh locked)
        {
            // Adding the Raw target lets GetVertexBuffer and GetIndexBuffer read the buffers back
            // as bytes. Without it, reading the data raw is not possible.
            locked.vertexBufferTarget |= GraphicsBuffer.Target.Raw;
            locked.indexBufferTarget |= GraphicsBuffer.Target.Raw;

            var copy = new Mesh { name = locked.name, indexFormat = locked.indexFormat };
            copy.SetVertexBufferParams(locked.vertexCount, locked.GetVertexAttributes());

            for (var stream = 0; stream < locked.vertexBufferCount; stream++)
            {
                using var source = locked.GetVertexBuffer(stream);
                // count times stride covers every vertex in this stream, in the stream's own
                // layout, which SetVertexBufferParams has already given the copy.
                var bytes = new byte[source.count * source.stride];
                source.GetData(bytes);
                copy.SetVertexBufferData(bytes, 0, 0, bytes.Length, stream, MeshUpdateFlags.Default);
            }
            using (var source = locked.GetIndexBuffer())
            {
                var indices = new byte[source.count * source.stride];
                source.GetData(indices);
                // Index buffer params must be set before the data is written, and the format must
                // match, or the byte count would not line up with count times stride.
                copy.SetIndexBufferParams(source.count, locked.indexFormat);
                copy.SetIndexBufferData(indices, 0, 0, indices.Length, MeshUpdateFlags.Default);
            }

            copy.subMeshCount = locked.subMeshCount;
            for (var i = 0; i < locked.subMeshCount; i++)
                copy.SetSubMesh(i, locked.GetSubMesh(i), MeshUpdateFlags.Default);
            copy.bindposes = locked.bindposes;
            copy.boneWeights = locked.boneWeights;
            // Bounds are worked out again from the copied vertices, since the copy was filled
            // through raw buffer writes.
            copy.RecalculateBounds();

            return copy;
        }

        internal static void Log(string message)
        {
            Debug.Log("[FATE Capes] " + message);
            log?.LogInfo(message);
        }

        internal static void Warn(string message)
        {
            Debug.LogWarning("[FATE Capes] " + message);
            log?.LogWarning(message);
        }

        internal static void Fail(string message)
        {
            Debug.LogError("[FATE Capes] " + message);
            log?.LogError(message);
        }

        // Back items, by registry name, that stay rigid: quivers, wings, a
        // backpack, a shield and weapons carried on the back. A rigid item is
        // never rigged, and one already rigged has its chain taken off.
        private static readonly HashSet<string> RigidBackItems = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Item_BloodQuiver", "Item_ForestQuiver", "Item_GoblinQuiver",
            "Item_LightQuiver", "Item_RoyalQuiver",
            "Item_BroadwingMagicalWings", "Item_TravelerBackpack", "Item_BlazenShield",
            "Item_Twilight", "Item_Crabfork", "Item_Uber", "Item_Skullcutt",
            "Item_IronSickle", "Item_IronCleaver", "Item_Doomstick",
        };

        // The same test without the registry, for anything carried on the back.
        private static readonly string[] RigidMeshes = new[] { "shield", "quiver", "backpack", "pack", "wing" };
        private static bool RigidMesh(string mesh) => RigidMeshes.Any(word => mesh.Contains(word));
        private static bool Rigid(SkinnedMeshRenderer renderer, string mesh)
        {
            var key = SlotKey(renderer);
            return (key != null && RigidBackItems.Contains(key)) || RigidMesh(mesh);
        }

        // The slot's name, or null when the renderer is in none of them.
        private static string SlotKey(SkinnedMeshRenderer renderer)
        {
            foreach (var slot in Slots)
            {
                var defaults = slot.Defaults;
                if (defaults == null) continue;   // destroyed
                var category = BackRef(defaults);
                if (category == null || category.SkinnedMesh != renderer) continue;
                return (slot.Key ?? "").TrimEnd();
            }
            return null;
        }

        private void Awake()
        {
            log = Logger;
            enableCape = Config.Bind("General", "Enabled", true,
                "Cape physics on capes, cloaks and wings. Off leaves every back item rigid, the way the game ships it.");
            active = enableCape.Value;

            harmony = new Harmony(Guid);
            try
            {
                InstallCapeHooks();
            }
            catch (System.Exception e)
            {
                Logger.LogError(e);
                harmony.UnpatchSelf();
                return;
            }

            StartWatcher();

            enableCape.SettingChanged += (_, _) =>
            {
                active = enableCape.Value;
                // Apply takes the chain off even when the setting turns off. Other bodies are
                // handled on the watcher's next scan.
                if (lastDefaults != null) Apply(lastDefaults, lastBackKey);
                Logger.LogInfo("Cape physics " + (active ? "on." : "off."));
            };
            Logger.LogInfo("Capes ready: " + (active ? "on." : "off."));
        }

        private void OnDestroy()
        {
            // Only this plugin's own patches are removed.
            harmony?.UnpatchSelf();
        }

        // Starts the watcher, and again after every scene load should it be gone.
        private static void StartWatcher()
        {
            SceneManager.sceneLoaded += (_, _) => EnsureWatcher();
            EnsureWatcher();
        }

        private static BackWatcher watcher;
        private static void EnsureWatcher()
        {
            // The watcher is kept across loads, and remade only when something has destroyed it.
            if (watcher != null) return;
            var obj = new GameObject("FateCoop_CapeWatch");
            Object.DontDestroyOnLoad(obj);
            watcher = obj.AddComponent<BackWatcher>();
            Log("watcher started.");
        }

        // The chain on one live renderer, and the physics that swing it.
        //
        // Link 0 hangs off the spine and carries no weight of its own; links
        // 0 to 2 are the renderer's extra bones, and each is turned so the
        // next link's position follows a damped, springy tip.
        private sealed class CapeSwing : MonoBehaviour
        {
            private SkinnedMeshRenderer target;
            private Mesh source;
            private Mesh rigged;
            private Transform[] originalBones;
            private Transform[] chain;
            private Transform spineBone;
            private Vector3[] restTips;
            private Vector3[] tips;
            private Vector3[] previous;
            private Vector3[] lastRests;
            private Vector3 lastRoot;

            internal bool Attach(SkinnedMeshRenderer renderer, CapeRig rig)
            {
                target = renderer;
                var bones = renderer.bones;
                if (bones == null || bones.Length == 0) return false;

                // Links left over from an earlier chain sit at the end.
                var own = bones.Length;
                // Any trailing bones named as chain links come from an earlier chain. They are
                // trimmed, so links never pile up and bone indices 0 to n-1 stay as the rig's
                // bindposes expect.
                while (own > 0 && bones[own - 1] != null
                    && bones[own - 1].name.StartsWith("FateCoop_CapeLink", System.StringComparison.Ordinal)) own--;
                originalBones = own == bones.Length ? bones : bones.Take(own).ToArray();

                var spine = System.Array.FindIndex(originalBones, bone => bone != null && bone.name == rig.SpineName);
                if (spine < 0)
                {
                    // Without the spine there is nothing to hang from, so the component removes
                    // itself and the caller reports the failure.
                    DestroyImmediate(this);
                    return false;
                }
                spineBone = originalBones[spine];
                // The game's mesh, also when the renderer shows a rigged copy of it.
                source = rig.Original;

                chain = new Transform[CapeLinks + 1];
                for (var link = 0; link <= CapeLinks; link++)
                {
                    chain[link] = new GameObject("FateCoop_CapeLink" + link).transform;
                    chain[link].SetParent(link == 0 ? spineBone : chain[link - 1], false);
                    // Link 0 sits at the pinned joint in the spine's space. Each later link is
                    // placed at the offset from the previous joint, because it is parented to the
                    // link above it.
                    chain[link].localPosition = link == 0 ? rig.Joints[0] : rig.Joints[link] - rig.Joints[link - 1];
                }
                // The links go after the original bones, at the indices RigCape gave their
                // bindposes. The last chain link is left out, since it carries no weight.
                renderer.bones = originalBones.Concat(chain.Take(CapeLinks)).ToArray();
                renderer.sharedMesh = rig.Mesh;
                rigged = rig.Mesh;
                restTips = chain.Skip(1).Select(link => link.localPosition).ToArray();
                Settle();
                return true;
            }

            // Puts the game's mesh and bones back and drops the chain.
            internal void Remove()
            {
                if (target != null)
                {
                    // The game's mesh is restored only if the renderer still shows this chain's
                    // copy. A mesh the game has put in since then is left alone.
                    if (source != null && target.sharedMesh == rigged) target.sharedMesh = source;
                    var bones = target.bones;
                    if (bones != null)
                    {
                        var own = bones.Length;
                        while (own > 0 && bones[own - 1] != null
                            && bones[own - 1].name.StartsWith("FateCoop_CapeLink", System.StringComparison.Ordinal)) own--;
                        // If every bone were a link, trimming would leave none, so the bones are
                        // left as they are.
                        if (own != bones.Length && own > 0) target.bones = bones.Take(own).ToArray();
                    }
                }
                // The links are destroyed through chain[0] because the later links are its
                // children.
                if (chain != null && chain[0] != null) Destroy(chain[0].gameObject);
                DestroyImmediate(this);
            }

            // Whether the renderer still draws this chain's mesh with its links
            // as the last bones, hung off the same spine.
            internal bool Working(Mesh mesh)
            {
                if (rigged == null || mesh != rigged || target == null) return false;
                if (chain == null || chain.Length != CapeLinks + 1 || chain[0] == null || spineBone == null) return false;
                if (chain[0].parent != spineBone) return false;

                var bones = target.bones;
                if (bones == null || bones.Length < CapeLinks) return false;
                for (var link = 0; link < CapeLinks; link++)
                {
                    // The links have to be the last CapeLinks bones, in order. If the game has
                    // replaced the bones array, the chain is treated as broken and gets rebuilt.
                    if (bones[bones.Length - CapeLinks + link] != chain[link]) return false;
                }
                return true;
            }

            private void Settle()
            {
                tips = chain.Skip(1).Select(link => link.position).ToArray();
                previous = tips.ToArray();
                lastRests = tips.ToArray();
                lastRoot = chain[0].position;
            }

            private void LateUpdate()
            {
                // The step is capped at 0.05 s, so a long frame cannot throw the tips far. A
                // paused frame, where dt is 0, skips the update.
                var dt = Mathf.Min(Time.deltaTime, 0.05f);
                if (dt <= 0f) return;

                // A jump this far is a teleport: start again from rest.
                var root = chain[0].position;
                var moved = root - lastRoot;
                lastRoot = root;
                if (moved.sqrMagnitude > CapeTeleportDistance * CapeTeleportDistance)
                {
                    // After a jump, the links are turned back to rest before Settle, so the tips
                    // it stores are rest positions.
                    foreach (var link in chain) link.localRotation = Quaternion.identity;
                    Settle();
                    return;
                }

                for (var i = 0; i < CapeLinks; i++)
                {
                    var link = chain[i];
                    // The rotation is reset before the rest tip is read, so rest and pivot are
                    // taken from the unswung pose under the parent's current swing.
                    link.localRotation = Quaternion.identity;
                    var pivot = link.position;
                    var rest = link.TransformPoint(restTips[i]);

                    // The tip is carried along with its rest point, and the
                    // drag lets it trail behind that motion.
                    var carried = rest - lastRests[i];
                    lastRests[i] = rest;
                    // Moving both the tip and its last position by the rest's motion keeps the
                    // Verlet velocity free of the body's own motion. The drag term then adds back
                    // a trail against that motion.
                    tips[i] += carried;
                    previous[i] += carried;

                    // The velocity decays by exp(-9 * dt) each frame. At 60 fps, exp(-0.15) is
                    // about 0.86.
                    var velocity = (tips[i] - previous[i]) * Mathf.Exp(-CapeDamping * dt);
                    previous[i] = tips[i];
                    tips[i] += velocity - carried * CapeDrag * dt + (rest - tips[i]) * CapeStiffness * dt * dt;
                    // The tip is held at the link's rest length from its pivot, so the links swing
                    // but never stretch.
                    tips[i] = pivot + (tips[i] - pivot).normalized * (rest - pivot).magnitude;

                    // The link is turned so that its rest tip points at the simulated tip. Because
                    // the next link is its child, it follows along.
                    link.localRotation = Quaternion.FromToRotation(restTips[i], link.InverseTransformPoint(tips[i]));
                }
            }
        }

        // Every two seconds, goes over the skinned renderers that look like
        // back items, and the back slots SetBack has filled, and rigs, keeps
        // or un-rigs each. Once a scene it lists what is near the camera.
        private sealed class BackWatcher : MonoBehaviour
        {
            private float next;
            private int tick;
            private bool dumped;
            private string scene = "";
            private void Update()
            {
                // Unscaled time keeps the scan running while the game's time scale is paused or
                // slowed.
                if (Time.unscaledTime < next) return;
                next = Time.unscaledTime + 2f;
                tick++;
                try
                {
                    Scan();
                }
                catch (System.Exception e)
                {
                    Fail("scan failed: " + e);
                }
            }

            // Bodies within this of the camera are dumped in full, once a level.
            private const float DumpRange = 30f;

            private void Scan()
            {
                var current = SceneManager.GetActiveScene().name;
                if (current != scene)
                {
                    scene = current;
                    dumped = false;
                    // Setting tick to 1 on a new scene causes the count to be logged, and the dump
                    // to run again for that scene.
                    tick = 1;
                }
                var all = FindObjectsOfType<SkinnedMeshRenderer>(true);
                if (tick == 1 || tick % 10 == 0)
                    Log("tick " + tick + " scene=" + current + " skinned=" + all.Length);

                if (!dumped && all.Length > 0)
                {
                    dumped = true;
                    Dump(all, current);
                }

                foreach (var renderer in all)
                {
                    if (renderer == null || renderer.sharedMesh == null) continue;
                    if (!renderer.gameObject.activeInHierarchy) continue;

                    var path = PathOf(renderer.transform).ToLowerInvariant();
                    var mesh = renderer.sharedMesh.name.ToLowerInvariant();

                    // A shield slung on the back sits under a backshield node;
                    // any other shield is left out.
                    var slung = path.Contains("backshield");
                    // A shield counts only when its path contains backshield. Other shields are
                    // skipped before the cape-word test.
                    if (!slung && mesh.Contains("shield")) continue;

                    var inBack = slung || BackWords.Any(word => mesh.Contains(word) || path.Contains(word));
                    if (!inBack) continue;

                    // Off, or a rigid item, removes any chain here, the same way Apply does, for
                    // renderers that SetBack never reported.
                    if (!active || Rigid(renderer, mesh))
                    {
                        if (renderer.TryGetComponent<CapeSwing>(out var swing)) swing.Remove();
                        Note(path + " mesh=" + mesh, "rigid item, no rig");
                        continue;
                    }

                    var rigged = renderer.GetComponent<CapeSwing>();
                    if (rigged != null && rigged.Working(renderer.sharedMesh))
                    {
                        Note(path + " mesh=" + mesh, "kept bones=" + renderer.bones.Length + " swing=yes");
                        continue;
                    }

                    var had = rigged != null;
                    RigRenderer(renderer, "auto:" + renderer.sharedMesh.name);
                    Note(path + " mesh=" + mesh, "rigged bones=" + renderer.bones.Length
                        + " swing=" + (had ? "rebuilt" : "new"));
                }
                ScanBackSlots();
            }

            // Every back slot SetBack has filled, also where neither the mesh
            // nor the path says cape.
            private static void ScanBackSlots()
            {
                Forget();
                foreach (var slot in Slots)
                {
                    var defaults = slot.Defaults;
                    if (defaults == null) continue;
                    var category = BackRef(defaults);
                    var renderer = category?.SkinnedMesh;
                    if (renderer == null || renderer.sharedMesh == null) continue;
                    if (!renderer.gameObject.activeInHierarchy) continue;

                    var key = (slot.Key ?? "").TrimEnd();
                    var mesh = renderer.sharedMesh.name.ToLowerInvariant();
                    if (!active || RigidBackItems.Contains(key) || RigidMesh(mesh))
                    {
                        if (renderer.TryGetComponent<CapeSwing>(out var swing)) swing.Remove();
                        Note("back:" + key, "rigid item '" + key + "' mesh=" + mesh);
                        continue;
                    }
                    var rigged = renderer.GetComponent<CapeSwing>();
                    if (rigged != null && rigged.Working(renderer.sharedMesh))
                    {
                        Note("back:" + key, "kept bones=" + renderer.bones.Length
                            + " mesh=" + mesh + " swing=yes");
                        continue;
                    }
                    var had = rigged != null;
                    RigRenderer(renderer, "back:" + key);
                    Note("back:" + key, "rigged bones=" + renderer.bones.Length
                        + " mesh=" + mesh + " swing=" + (had ? "rebuilt" : "new"));
                }
            }

            private static readonly Dictionary<string, string> Last = new Dictionary<string, string>();
            private static void Note(string key, string what)
            {
                // Each key is logged only when its state changes, so the two-second scan does not
                // repeat lines.
                if (Last.TryGetValue(key, out var before) && before == what) return;
                Last[key] = what;
                Log(key + " -> " + what);
            }

            private static readonly string[] BackWords = { "cape", "cloak", "mantle" };

            // Lists the skinned renderers near the camera, at most eighty.
            private static void Dump(SkinnedMeshRenderer[] all, string scene)
            {
                var camera = Camera.main;
                var at = camera != null ? camera.transform.position : Vector3.zero;
                Log("dump scene=" + scene + " skinned=" + all.Length
                    + " camera=" + (camera != null));
                var shown = 0;
                foreach (var renderer in all)
                {
                    if (renderer == null || renderer.sharedMesh == null) continue;
                    if (Vector3.Distance(at, renderer.bounds.center) > DumpRange) continue;
                    // Renderers past the eightieth within range are not listed. One "...more" line
                    // stands for them.
                    if (shown++ >= 80) { Log("  ...more"); break; }
                    Log("  '" + PathOf(renderer.transform) + "' mesh=" + renderer.sharedMesh.name
                        + " bones=" + renderer.bones.Length + " shown=" + renderer.gameObject.activeInHierarchy);
                }
                if (shown == 0) Log("  nothing within " + DumpRange + "m of the camera");
            }

            private static string PathOf(Transform t)
            {
                var path = t.name;
                for (var parent = t.parent; parent != null; parent = parent.parent) path = parent.name + "/" + path;
                return path;
            }
        }
    }
}
