/*
 * Takes a model path and an optional motion path from the command line and builds the model with
 * GameObjectGenerator.GenerateAsync. It then walks the transform tree depth-first, printing each
 * node's mesh, materials, collider and animator. With a motion path, DecodeHEM makes clips for
 * that model, and each clip's length and curve count are printed. The exit code is 2 when the
 * model path is missing, 1 when any step throws, and 0 otherwise.
 */
using System;
using System.Threading.Tasks;
using ALVERIX.SolvaZo.AssetGenerator;
using UnityEngine;

// Plays the engine editor's part: loads a model file (.heo, .glb/.vrm, HRM./HLTF) through the
// library, prints the object tree it built and, with a motion file (.hem), the clips it made.
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <model file> [<motion file>]");
            return 2;
        }

        // The handlers only print each request. They are attached before GenerateAsync so that a
        // request raised during loading is printed too.
        EventBridge.OnNeedSelectingObject += (go, path) => Console.WriteLine($"request: select {go.name} ({path})");
        EventBridge.OnNeedHEOAnimation += (go, perSec) => Console.WriteLine($"request: rotate {go.name} by {perSec} a second");
        EventBridge.OnNeedAlphaAnimation += go => Console.WriteLine($"request: alpha animation on {go.name}");
        EventBridge.OnNeedScroller += (go, data) => Console.WriteLine($"request: UV scroller on {go.name} for {data.Name}");
        try
        {
            var model = await GameObjectGenerator.GenerateAsync(args[0]);
            Print(model.transform, "");
            if (args.Length > 1)
            {
                var decoder = new DecodeHEM(model);
                decoder.CreateAnimator(model, args[1]);
                foreach (var clip in decoder.Clips)
                {
                    var curves = UnityEditor.AnimationUtility.GetCurveBindings(clip).Length;
                    Console.WriteLine($"clip {clip.name}: {clip.length} s, {curves} curves");
                }
            }
            return 0;
        }
        catch (Exception e)
        {
            // Only the exception's type name and message are printed, with no stack trace.
            Console.Error.WriteLine($"{e.GetType().Name}: {e.Message}");
            return 1;
        }
    }

    private static void Print(Transform transform, string indent)
    {
        var go = transform.gameObject;
        Console.WriteLine($"{indent}{go.name} {transform.localPosition}");
        // A MeshFilter's mesh is preferred; the SkinnedMeshRenderer's mesh is used only when there
        // is no MeshFilter or its mesh is null.
        var mesh = go.GetComponent<MeshFilter>()?.sharedMesh ?? go.GetComponent<SkinnedMeshRenderer>()?.sharedMesh;
        if (mesh != null) Console.WriteLine($"{indent}  mesh {mesh.name}: {mesh.vertexCount} vertices, {mesh.subMeshCount} sub-meshes");
        foreach (var material in go.GetComponent<Renderer>()?.sharedMaterials ?? Array.Empty<Material>())
        {
            Console.WriteLine($"{indent}  material {material.name}: {material.shader.name}, main texture {material.mainTexture?.name ?? "none"}");
        }
        var collider = go.GetComponent<Collider>();
        if (collider != null) Console.WriteLine($"{indent}  {collider.GetType().Name}");
        var animator = go.GetComponent<Animator>();
        if (animator != null) Console.WriteLine($"{indent}  Animator, avatar {animator.avatar?.name} (human: {animator.avatar?.isHuman})");
        // Each level adds two spaces, so a grandchild of the root is printed after four spaces and
        // its mesh and material lines after six.
        for (var i = 0; i < transform.childCount; i++) Print(transform.GetChild(i), indent + "  ");
    }
}
