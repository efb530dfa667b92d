// The host's part, played on the stand-ins: the loader adds the plug-in, the game makes two
// characters and a camera, puts each argument's back item on the player (or sets Enabled, as a
// configuration manager would) and runs frames, then loads another scene.
using System;
using System.Linq;
using FateCoop.Capes;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

SceneManager.LoadScene("Town");
var loader = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(loader);
var plugin = loader.AddComponent<Plugin>();

var player = CharacterCustomizationDefaults.Spawn("Player", Vector3.zero, "Item_TravelerBackpack");
CharacterCustomizationDefaults.Spawn("Guard", new Vector3(3f, 0f, 2f), "Item_GreyCloak");
new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(0f, 2f, -6f);
var back = Object.FindObjectsOfType<SkinnedMeshRenderer>(true).First(renderer => renderer.transform.parent == player.transform);

void Frames(float seconds, bool walking)
{
    for (var frame = 0; frame < seconds * 60f; frame++)
    {
        // The player walks forward, weaving from side to side.
        if (walking) player.transform.position += new Vector3(MathF.Sin(frame * 0.2f) * 0.04f, 0f, 0.03f);
        Time.RunFrame(1f / 60f);
    }
}

foreach (var arg in args.Length > 0 ? args : new[] { "Item_RedCape" })
{
    if (arg.StartsWith("Enabled=")) plugin.Config.Bind("General", "Enabled", true, "").Value = bool.Parse(arg.Substring(8));
    else player.SetBack(arg);
    Frames(1f, true);
    var swing = back.bones.Where(bone => bone.name.StartsWith("FateCoop_CapeLink"))
        .Select(link => Quaternion.Angle(Quaternion.identity, link.localRotation).ToString("0.0") + "°").ToList();
    Console.WriteLine("> " + arg + ": back=" + (back.gameObject.activeSelf ? back.sharedMesh.name : "hidden")
        + " bones=" + back.bones.Length + " swing=" + (swing.Count > 0 ? string.Join(" ", swing) : "none"));
}

SceneManager.LoadScene("Harbor");
Frames(4f, false);
