/*
 * Exercises the cape plug-in end to end. Each test loads a fresh scene in the constructor, adds
 * Plugin to a loader object, spawns characters through CharacterCustomizationDefaults.Spawn and
 * equips items with SetBack. It then advances time with Frames or Time.RunFrame and checks back
 * bone counts, meshes, link rotations and the lines written by the plug-in's log source. Console
 * output goes into a StringWriter for the test's life so that Logged can count exact lines, and
 * Dispose restores it and destroys the loader. Tests that need a plug-in method to fail, or to
 * reveal its result, patch it under the separate Harmony id tests.breaker and unpatch that id in a
 * finally block, because Harmony patches outlive the test.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

// The plug-in keeps static state and the engine stand-in is global, so one test runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FateCoop.Capes.Tests
{
    // Each test has a scene of its own, loads the plug-in as BepInEx does, puts items on through
    // the game's SetBack, runs frames, and reads what the plug-in logged.
    public sealed class CapeTests : IDisposable
    {
        /// <summary>
        /// Counts constructed tests, so each one loads a scene with a new name (Test1, Test2 and so
        /// on); one test also reuses the number for its Kept and Remade scenes.
        /// </summary>
        private static int scenes;
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter output = new StringWriter();
        private GameObject loader;

        public CapeTests()
        {
            // Redirected before the scene load, so every line written during the test lands in
            // output, which Logged reads.
            Console.SetOut(output);
            // Loading a scene destroys every root object not marked DontDestroyOnLoad, which
            // clears the characters and cameras of earlier tests.
            SceneManager.LoadScene("Test" + ++scenes);
        }

        public void Dispose()
        {
            // Destroying the loader sends OnDestroy to the plug-in, which the Unload test shows
            // removes its SetBack patch. When Load was never called, loader is null and Destroy
            // returns at once. When a test already destroyed it, the destroyed object compares
            // equal to null and nothing happens.
            Object.Destroy(loader);
            Console.SetOut(console);
        }

        /// <summary>
        /// A new loader each time; Awake runs inside AddComponent. Unlike in the host program, the
        /// loader is not kept across scene loads.
        /// </summary>
        private Plugin Load()
        {
            loader = new GameObject("BepInEx_Manager");
            return loader.AddComponent<Plugin>();
        }

        // How many lines the plug-in's BepInEx log source wrote that hold the text.
        private int Logged(string text) =>
            output.ToString().Split('\n').Count(line => line.Contains(":FATE Capes] ") && line.Contains(text));

        private static CharacterCustomizationDefaults Spawn(string name, string backKey, float z = 0f) =>
            CharacterCustomizationDefaults.Spawn(name, new Vector3(0f, 0f, z), backKey);

        /// <summary>
        /// Inactive renderers are included, so the back is still found after an empty key hides it;
        /// the renderer must stay a direct child of the character root.
        /// </summary>
        private static SkinnedMeshRenderer Back(CharacterCustomizationDefaults body) =>
            Object.FindObjectsOfType<SkinnedMeshRenderer>(true).First(renderer => renderer.transform.parent == body.transform);

        /// <summary>
        /// The plug-in's chain bones, picked out of the renderer's bone array by name prefix, in
        /// array order.
        /// </summary>
        private static Transform[] Links(SkinnedMeshRenderer back) =>
            back.bones.Where(bone => bone.name.StartsWith("FateCoop_CapeLink")).ToArray();

        /// <summary>
        /// Degrees from the rest pose, so 0 for an untouched link. Angle clamps the quaternion dot
        /// to 1, so equal rotations give 0 rather than NaN.
        /// </summary>
        private static float Swing(Transform link) => Quaternion.Angle(Quaternion.identity, link.localRotation);

        /// <summary>
        /// Null when no watcher object exists; inactive objects are searched too.
        /// </summary>
        private static Transform Watcher() =>
            Object.FindObjectsOfType<Transform>(true).FirstOrDefault(transform => transform.name == "FateCoop_CapeWatch");

        // Frames of 1/60 s; the body, if any, moves by the step each frame. Over two seconds, the
        // watcher scans at least once.
        private static void Frames(float seconds, Transform body = null, Vector3 step = default)
        {
            // Runs seconds × 60 frames: Frames(1f) runs 60 and Frames(2.1f) about 126. The body
            // moves before each frame, so Update and LateUpdate see the new position.
            for (var frame = 0; frame < seconds * 60f; frame++)
            {
                if (body != null) body.position += step;
                Time.RunFrame(1f / 60f);
            }
        }

        /// <summary>
        /// Used as a Harmony prefix, so the patched method throws before its own body runs.
        /// </summary>
        private static void Throw() => throw new InvalidOperationException("no hook");

        [Fact]
        public void Load_PatchesSetBackStartsTheWatcherAndSaysReady()
        {
            Load();

            var setBack = AccessTools.Method(typeof(CharacterCustomizationDefaults), "SetBack");
            // The SetBack postfix must be registered under the plug-in's own Harmony id.
            Assert.Contains(Harmony.GetPatchInfo(setBack).Postfixes, patch => patch.owner == Plugin.Guid);
            Assert.NotNull(Watcher());
            Assert.Equal(1, Logged("Capes ready: on."));
        }

        [Fact]
        public void Load_WhenTheHookCannotBeInstalled_LogsItAndGoesNoFurther()
        {
            var breaker = new Harmony("tests.breaker");
            // A throwing prefix on InstallCapeHooks makes installation fail during Awake; the
            // finally block removes it so that later tests load normally.
            breaker.Patch(AccessTools.Method(typeof(Plugin), "InstallCapeHooks"), prefix: new HarmonyMethod(typeof(CapeTests), nameof(Throw)));
            try
            {
                Load();
            }
            finally
            {
                breaker.UnpatchAll("tests.breaker");
            }

            Assert.Equal(1, Logged("no hook"));
            Assert.Equal(0, Logged("Capes ready"));
            // Flipping the setting after the failed load must log no 'Cape physics' line.
            loader.GetComponent<Plugin>().Config.Bind("General", "Enabled", true, "").Value = false;
            Assert.Equal(0, Logged("Cape physics"));
        }

        [Fact]
        public void SetBack_WithACape_HangsThreeLinksOffTheSpineOnARiggedCopy()
        {
            Load();
            var body = Spawn("Hero", "Item_RedCape");
            var back = Back(body);
            var original = back.sharedMesh;

            body.SetBack("Item_RedCape");

            var copy = back.sharedMesh;
            // Rigging swaps in a copy instead of altering the cached item mesh, which other
            // characters may share.
            Assert.NotSame(original, copy);
            Assert.Equal(original.vertices, copy.vertices);
            Assert.Equal(original.indexFormat, copy.indexFormat);
            Assert.Equal(original.GetSubMesh(0), copy.GetSubMesh(0));
            // Three bind poses for the game's pelvis, spine and head, then three for the new
            // links.
            Assert.Equal(6, copy.bindposes.Length);
            // The links follow the game's three bones and form a chain: link 0 under the spine,
            // link 1 under link 0.
            var links = back.bones.Skip(3).ToArray();
            Assert.Equal(new[] { "FateCoop_CapeLink0", "FateCoop_CapeLink1", "FateCoop_CapeLink2" }, links.Select(link => link.name));
            Assert.Equal("Bip01_Spine1", links[0].parent.name);
            Assert.Same(links[0], links[1].parent);
            Assert.Equal(1, Logged("rigged mesh 'Item_RedCape' for 'Item_RedCape' bones now 6"));
        }

        [Fact]
        public void Rig_KeepsTheGamesWeightsAtTheTopBlendsLinksBelowAndIsMadeOncePerSpine()
        {
            Load();
            var first = Spawn("First", "Item_MossCloak");
            var second = Spawn("Second", "Item_MossCloak", 3f);
            first.SetBack("Item_MossCloak");
            second.SetBack("Item_MossCloak");
            var copy = Back(first).sharedMesh;

            // Rows are a tenth deep: row 1 is above the pinned 0.15, row 6 lies between links 1
            // and 2, and row 10 is the hem.
            var weights = copy.boneWeights;
            // Vertex i lies in row i / 3, so vertex 3 is row 1, vertex 18 row 6 and vertex 30 row
            // 10. Row 1 keeps the game's full weight on bone 1, the spine.
            Assert.Equal((1, 1f), (weights[3].boneIndex0, weights[3].weight0));
            // Bones 4 and 5 are links 1 and 2; row 6 puts about 0.41 on link 1 and the rest on
            // link 2.
            Assert.Equal((4, 5), (weights[18].boneIndex0, weights[18].boneIndex1));
            Assert.Equal(0.41f, weights[18].weight0, 2);
            Assert.Equal(1f, weights[18].weight0 + weights[18].weight1, 4);
            // The hem hangs wholly on bone 5, the last link.
            Assert.Equal((5, 1f, 0f), (weights[30].boneIndex0, weights[30].weight0, weights[30].weight1));
            // The second character wears the same item and is given the very same copy.
            Assert.Same(copy, Back(second).sharedMesh);

            // A renderer left showing the copy with no chain is hung again on that same copy.
            Object.DestroyImmediate(Back(first).GetComponent<MonoBehaviour>());
            Frames(2.1f);
            Assert.Same(copy, Back(first).sharedMesh);
            Assert.Equal(6, Back(first).bones.Length);
        }

        [Fact]
        public void RigidItems_ByKeyOrMeshWord_GetNoChainAndTakeACapesOff()
        {
            Load();
            var body = Spawn("Ranger", "Item_RedCape");
            var back = Back(body);

            // A registry key in another case with trailing spaces, then a mesh that says shield.
            foreach (var rigid in new[] { "item_twilight  ", "Item_OakShield" })
            {
                // Each pass first rigs a cape, so the rigid item has a chain to take off.
                body.SetBack("Item_RedCape");
                Assert.Equal(6, back.bones.Length);
                body.SetBack(rigid);
                // The rigid item is shown as its own mesh, not as a rigged copy.
                Assert.Equal(rigid, back.sharedMesh.name);
                Assert.Equal(3, back.bones.Length);
                // The link transforms are gone from the whole scene, not just dropped from the
                // bone array.
                Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(true), link => link.name.StartsWith("FateCoop_CapeLink"));
            }

            body.SetBack("");
            Assert.False(back.gameObject.activeSelf);
            Assert.Equal(3, back.bones.Length);
        }

        [Fact]
        public void Swing_LinksTrailTheWalkingBodyAndSpringBack()
        {
            Load();
            var body = Spawn("Walker", "Item_RedCape");
            body.SetBack("Item_RedCape");
            var links = Links(Back(body));
            // The hem's z offset from the body at rest, measured before walking.
            var hem = links[2].position.z - body.transform.position.z;

            // 0.03 m a frame along z, which is 1.8 m/s at 60 frames a second.
            Frames(1f, body.transform, new Vector3(0f, 0f, 0.03f));
            Assert.All(links, link => Assert.True(Swing(link) > 5f));
            // Trailing shows as the hem sitting more than 5 cm further back, relative to the body,
            // than at rest.
            Assert.True(links[2].position.z - body.transform.position.z < hem - 0.05f);

            // Three seconds standing still let every link settle within 1°.
            Frames(3f);
            Assert.All(links, link => Assert.True(Swing(link) < 1f));
        }

        [Fact]
        public void Swing_AZeroFrameChangesNothingAndAJumpStartsFromRest()
        {
            Load();
            var body = Spawn("Jumper", "Item_RedCape");
            body.SetBack("Item_RedCape");
            var links = Links(Back(body));
            // Half a second of walking gives the links some swing to compare against.
            Frames(0.5f, body.transform, new Vector3(0.02f, 0f, 0.03f));
            var swung = links.Select(link => link.localRotation).ToArray();

            body.transform.position += new Vector3(0f, 0f, 0.5f);
            // With deltaTime 0, every rotation must stay as it was, even though the body moved 0.5
            // m.
            Time.RunFrame(0f);
            Assert.Equal(swung, links.Select(link => link.localRotation));

            // After a 2 m move within one frame, every link ends at rest, to two decimals.
            body.transform.position += new Vector3(0f, 0f, 2f);
            Time.RunFrame(1f / 60f);
            Assert.All(links, link => Assert.Equal(0f, Swing(link), 2));
        }

        [Fact]
        public void Setting_OffInTheConfigFile_RigsNothing()
        {
            // The config file is read when the plug-in is constructed, from BepInEx/config under
            // the working folder, so it can be deleted straight after Load.
            Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
            var file = Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
            // The # line is skipped as a comment, and Enabled is read under [General].
            File.WriteAllText(file, "[General]\n# Setting type: Boolean\nEnabled = false\n");
            try
            {
                Load();
            }
            finally
            {
                File.Delete(file);
            }
            var body = Spawn("Plain", "Item_RedCape");

            body.SetBack("Item_RedCape");
            // Neither SetBack nor a watcher scan may rig while the setting is off.
            Frames(2.1f);

            Assert.Equal(1, Logged("Capes ready: off."));
            Assert.Equal(3, Back(body).bones.Length);
        }

        [Fact]
        public void Setting_ChangedWhileRunning_AppliesTheLastItemAtOnceAndTheRestOnTheNextScan()
        {
            // Binding the same section and key again returns the plug-in's own entry, so setting
            // Value here raises the plug-in's SettingChanged handler.
            var enabled = Load().Config.Bind("General", "Enabled", true, "");
            // A drape is known only by its back slot, the cloak only by its name.
            var draped = Spawn("Draped", "Item_RedDrape");
            // This character is never passed to SetBack, so only a watcher scan can rig it.
            var cloaked = Spawn("Cloaked", "Item_DarkCloak", 3f);
            var last = Spawn("Last", "Item_RedCape", 6f);
            var original = Back(last).sharedMesh;
            draped.SetBack("Item_RedDrape");
            last.SetBack("Item_RedCape");
            Frames(2.1f);

            enabled.Value = false;
            Assert.Equal(1, Logged("Cape physics off."));
            // Turning off restores the original mesh of the last SetBack item at once; the other
            // two keep their chains until the next scan.
            Assert.Same(original, Back(last).sharedMesh);
            Assert.Equal((6, 6, 3), (Back(draped).bones.Length, Back(cloaked).bones.Length, Back(last).bones.Length));
            Frames(2.1f);
            Assert.Equal((3, 3), (Back(draped).bones.Length, Back(cloaked).bones.Length));

            enabled.Value = true;
            Assert.Equal(1, Logged("Cape physics on."));
            // Turning on re-rigs only the last SetBack item at once; the other two wait for a
            // scan.
            Assert.Equal((3, 3, 6), (Back(draped).bones.Length, Back(cloaked).bones.Length, Back(last).bones.Length));
            Frames(2.1f);
            Assert.Equal((6, 6), (Back(draped).bones.Length, Back(cloaked).bones.Length));
        }

        [Fact]
        public void Watcher_RigsACloakThatNoSetBackReportedAndLogsEachChangeOnce()
        {
            Load();
            // A cape with an empty slot where its head bone was gets no rig, and the scan goes on.
            var torn = Back(Spawn("Torn", "Item_TornCape", 3f));
            // A new array is assigned because the bones getter hands back a copy.
            torn.bones = new[] { torn.bones[0], torn.bones[1], null };
            var guard = Spawn("Guard", "Item_GreyCloak");

            // 4.2 s spans at least two scans. The guard is logged as rigged on one scan and kept
            // on a later one, each only once, and the torn cape's warning is not repeated.
            Frames(4.2f);

            Assert.Equal(1, Logged("no rig for mesh 'Item_TornCape'"));
            Assert.Equal(6, Back(guard).bones.Length);
            Assert.Equal(1, Logged("guard/back mesh=item_greycloak -> rigged bones=6 swing=new"));
            Assert.Equal(1, Logged("guard/back mesh=item_greycloak -> kept bones=6 swing=yes"));
            Assert.Equal(1, Logged("'Guard/Back' mesh=Item_GreyCloak"));
        }

        [Fact]
        public void Watcher_RebuildsAChainWhoseBonesTheGameReplacedAndTakesShieldsOnlyOffTheBack()
        {
            Load();
            // A drape is no cape by name: only its back slot tells the watcher of it.
            var rider = Spawn("Rider", "Item_RiderDrape");
            rider.SetBack("Item_RiderDrape");
            var back = Back(rider);
            // Cutting the array back to the game's three bones leaves the drape's copy in place
            // with no links in the renderer.
            back.bones = back.bones.Take(3).ToArray();

            var knight = Spawn("Knight", "Item_CloakShield", 3f);
            // Hanging the knight's back under a BackShield object puts shield into its path,
            // logged as knight/backshield/back.
            var slung = new GameObject("BackShield").transform;
            slung.SetParent(knight.transform, false);
            Back(knight).transform.SetParent(slung, false);
            // Same item, but directly under the root; the squire's back must get no log line at
            // all.
            Spawn("Squire", "Item_CloakShield", 6f);

            Frames(2.1f);

            Assert.Equal(6, back.bones.Length);
            Assert.Equal(1, Logged("back:Item_RiderDrape -> rigged bones=6 mesh=item_riderdrape swing=rebuilt"));
            Assert.Equal(1, Logged("knight/backshield/back mesh=item_cloakshield -> rigid item, no rig"));
            Assert.Equal(0, Logged("squire/back"));
        }

        [Fact]
        public void SceneLoads_KeepOrRemakeTheWatcherAndStartItsCountAndListingAgain()
        {
            Load();
            Spawn("Hermit", "Item_HermitCloak", 40f);
            Frames(2.1f);
            Assert.Equal(1, Logged("nothing within 30m of the camera"));

            var watcher = Watcher();
            SceneManager.LoadScene("Kept" + scenes);
            // The same watcher survives the load, although LoadScene destroys unkept roots.
            Assert.Same(watcher, Watcher());
            new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(0f, 0f, 100f);
            // 81 cloaks beside the camera: the listing stops at 80 lines plus one '  ...more', and
            // the scan count restarts at tick 1 in the new scene.
            for (var i = 0; i < 81; i++) Spawn("Crowd" + i, "Item_CrowdCloak", 100f);
            Frames(2.1f);
            Assert.Equal(1, Logged("tick 1 scene=Kept" + scenes));
            Assert.Equal(80, Logged("mesh=Item_CrowdCloak bones="));
            Assert.Equal(1, Logged("  ...more"));

            Object.Destroy(watcher.gameObject);
            SceneManager.LoadScene("Remade" + scenes);
            // With the watcher destroyed, the next scene load makes a new one.
            Assert.NotNull(Watcher());
        }

        private static Mesh copied;
        /// <summary>
        /// Harmony passes ReadableCopy's return value into the __result parameter of this postfix.
        /// </summary>
        private static void Copied(Mesh __result) => copied = __result;

        [Fact]
        public void Failures_NoSpineOrHeadIsWarnedOncePerMeshAndAThrowInThePostfixLetsSetBackGoOn()
        {
            Load();
            var body = Spawn("Hunchback", "Item_HunchCape");
            var back = Back(body);
            var bones = back.bones;

            // back.bones copies the array but not the bones, so this renames the live spine bone.
            // The two SetBack calls check that the warning is logged once per mesh.
            bones[1].name = "Bip01_Spine";
            body.SetBack("Item_HunchCape");
            body.SetBack("Item_HunchCape");
            Assert.Equal(3, back.bones.Length);
            Assert.Equal(1, Logged("no spine bone on 'Item_HunchCape'"));

            // With no bone ending in _Head there is no rig, and the copy read for it is dropped.
            bones[1].name = "Bip01_Spine1";
            bones[2].name = "Bip01_Neck";
            var breaker = new Harmony("tests.breaker");
            breaker.Patch(AccessTools.Method(typeof(Plugin), "ReadableCopy"), postfix: new HarmonyMethod(typeof(CapeTests), nameof(Copied)));
            try
            {
                body.SetBack("Item_HeadlessCape");
                // The cast to object tests the reference itself; Unity's == then shows the copy
                // was destroyed.
                Assert.NotNull((object)copied);
                Assert.True(copied == null);
                Assert.Equal(1, Logged("no rig for mesh 'Item_HeadlessCape'"));

                // A throw inside the postfix is logged, and the game's SetBack goes on.
                breaker.Patch(AccessTools.Method(typeof(Plugin), "RigFor"), prefix: new HarmonyMethod(typeof(CapeTests), nameof(Throw)));
                // The throwing prefix on RigFor makes the postfix fail, yet the new mesh is still
                // shown.
                body.SetBack("Item_RedCape");
            }
            finally
            {
                breaker.UnpatchAll("tests.breaker");
            }
            Assert.Equal("Item_RedCape", back.sharedMesh.name);
            Assert.Equal(1, Logged("cape rig failed for 'Item_RedCape'"));
        }

        [Fact]
        public void Unload_RemovesThePatchSoSetBackRigsNothingNew()
        {
            Load();
            // Destroying the loader sends OnDestroy, which must remove the SetBack postfix.
            Object.Destroy(loader);
            var body = Spawn("Late", "Item_RedCape");

            body.SetBack("Item_RedCape");

            Assert.Equal(3, Back(body).bones.Length);
        }
    }
}
