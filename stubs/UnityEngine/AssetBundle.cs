// Stand-in for the Unity engine's AssetBundle. A real bundle is binary Unity art; this one reads a plain-text placeholder:
//   the first line is the signature "UnityFS"; any other file is not a bundle and LoadFromFile returns null.
//   Blank lines and lines starting with '#' are skipped. Every other line is one GameObject, indented two spaces
//   a level below its parent:   Name[: Component arg arg...[; Component arg arg...]]
//   A Component is a type name (UnityEngine's or a loaded assembly's). A renderer's args are its material names
//   (each material has a _MainTex texture and a white _Color); an Animator's or Animation's args are its clip names.
// The GameObjects are assets: outside any scene, and their behaviours never run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly List<GameObject> _roots = new();

        public static AssetBundle? LoadFromFile(string path)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (IOException)
            {
                return null;
            }
            if (lines.Length == 0 || lines[0].Trim() != "UnityFS")
                return null;
            AssetBundle bundle = new();
            List<GameObject> chain = new();
            foreach (string line in lines.Skip(1))
            {
                string text = line.Trim();
                if (text.Length == 0 || text.StartsWith('#'))
                    continue;
                int depth = (line.Length - line.TrimStart().Length) / 2;
                if (depth > chain.Count)
                    return null;
                string[] parts = text.Split(':', 2);
                GameObject gameObject = new(parts[0].Trim()) { IsAsset = true };
                if (depth == 0)
                    bundle._roots.Add(gameObject);
                else
                    gameObject.transform.SetParent(chain[depth - 1].transform, false);
                chain.RemoveRange(depth, chain.Count - depth);
                chain.Add(gameObject);
                if (parts.Length > 1 && !AddComponents(gameObject, parts[1]))
                    return null;
            }
            return bundle;
        }

        private static bool AddComponents(GameObject gameObject, string specs)
        {
            foreach (string spec in specs.Split(';'))
            {
                string[] words = spec.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                Type? type = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType(words[0]) ?? a.GetType("UnityEngine." + words[0]))
                    .FirstOrDefault(t => t != null && t.IsSubclassOf(typeof(Component)));
                if (type == null)
                    return false;
                Component component = gameObject.Add(type);
                string[] names = words.Skip(1).ToArray();
                IEnumerable<AnimationClip> clips = names.Select(n => new AnimationClip { name = n });
                if (component is Renderer renderer)
                    renderer.materials = names.Select(NewMaterial).ToArray();
                else if (component is Animator animator)
                    animator.runtimeAnimatorController = new RuntimeAnimatorController { animationClips = clips.ToArray() };
                else if (component is Animation animation)
                    foreach (AnimationClip clip in clips)
                        animation.AddClip(clip);
            }
            return true;
        }

        private static Material NewMaterial(string name)
        {
            Material material = new(name, Shader.Find("Standard")!);
            material.SetTexture("_MainTex", new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = name });
            material.SetColor("_Color", Color.white);
            return material;
        }

        public T[] LoadAllAssets<T>() where T : Object => _roots.OfType<T>().ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                _roots.ForEach(Destroy);
            Destroy(this);
        }
    }
}
