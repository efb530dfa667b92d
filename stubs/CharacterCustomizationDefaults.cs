// Stand-in for the game's CharacterCustomizationDefaults: the back slot that the plug-in patches
// and reads, and the smallest character for the host to put back items on. The game is not here,
// and its art is missing: every item is one blank sheet hanging down the back.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

public class CharacterCustomizationDefaults : MonoBehaviour
{
    public class CustomizationCategory
    {
        public Mesh defaultMesh;
        public SkinnedMeshRenderer SkinnedMesh;
    }

    // The skeleton, from the root up: pelvis, spine and head, at these heights.
    private static readonly string[] Bones = { "Bip01_Pelvis", "Bip01_Spine1", "Bip01_Head" };
    private static readonly float[] Heights = { 1f, 1.25f, 1.6f };

    // One mesh per item, as the game has one asset per item.
    private static readonly Dictionary<string, Mesh> Items = new Dictionary<string, Mesh>();

    private CustomizationCategory back;

    // Shows the item's mesh on the back; an empty key hides it. Harmony detours this call, so it
    // is kept from being inlined.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBack(string backKey)
    {
        var shown = !string.IsNullOrEmpty(backKey);
        back.SkinnedMesh.gameObject.SetActive(shown);
        if (shown) back.SkinnedMesh.sharedMesh = Item(backKey);
    }

    // A character at the given place whose back shows the given item.
    public static CharacterCustomizationDefaults Spawn(string name, Vector3 at, string backKey)
    {
        var root = new GameObject(name).transform;
        root.position = at;
        var bones = new Transform[Bones.Length];
        for (var i = 0; i < Bones.Length; i++)
        {
            bones[i] = new GameObject(Bones[i]).transform;
            bones[i].SetParent(i == 0 ? root : bones[i - 1], false);
            bones[i].localPosition = new Vector3(0f, i == 0 ? Heights[0] : Heights[i] - Heights[i - 1], 0f);
        }
        var renderer = new GameObject("Back").AddComponent<SkinnedMeshRenderer>();
        renderer.transform.SetParent(root, false);
        renderer.bones = bones;
        renderer.sharedMesh = Item(backKey);
        var defaults = root.gameObject.AddComponent<CharacterCustomizationDefaults>();
        defaults.back = new CustomizationCategory { defaultMesh = renderer.sharedMesh, SkinnedMesh = renderer };
        return defaults;
    }

    // A sheet half a metre wide from the shoulders down to the knees, behind the body, in eleven
    // rows of three vertices, all weighted to the spine.
    private static Mesh Item(string key)
    {
        if (Items.TryGetValue(key, out var found)) return found;
        var vertices = Enumerable.Range(0, 33).Select(i => new Vector3(-0.25f + 0.25f * (i % 3), 1.5f - 0.1f * (i / 3), -0.15f)).ToArray();
        var mesh = new Mesh { name = key, indexFormat = IndexFormat.UInt32 };
        mesh.vertices = vertices;
        mesh.triangles = Enumerable.Range(0, 30).Where(i => i % 3 < 2)
            .SelectMany(i => new[] { i, i + 3, i + 1, i + 1, i + 3, i + 4 }).ToArray();
        mesh.bindposes = Heights.Select(height => Matrix4x4.Translate(new Vector3(0f, -height, 0f))).ToArray();
        mesh.boneWeights = vertices.Select(_ => new BoneWeight { boneIndex0 = 1, weight0 = 1f }).ToArray();
        return Items[key] = mesh;
    }
}
