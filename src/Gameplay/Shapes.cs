using System.Collections.Generic;
using UnityEngine;

namespace Perimetro.Gameplay
{
    // The one place where a shape's geometry lives. Pieces are the same few
    // meshes at different scales, so the palette reads as one set and changing
    // the look means editing one file.
    public static class Shapes
    {
        static readonly Dictionary<int, Mesh> polygons = new Dictionary<int, Mesh>();
        static readonly Dictionary<Tint, Material> materials = new Dictionary<Tint, Material>();

        public static Mesh Polygon(int sides)
        {
            // Fewer than three sides encloses no area, so the count is raised to 3 first. The
            // cache is keyed by the raised count, so Polygon(1) and Polygon(3) share one mesh.
            sides = Mathf.Max(3, sides);
            Mesh cached;
            // A destroyed Mesh compares equal to null in Unity, so a destroyed cached entry is
            // rebuilt instead of returned.
            if (polygons.TryGetValue(sides, out cached) && cached != null) return cached;

            // Vertex 0 stays at the origin as the centre of a fan. Ring vertices are 1..sides, and
            // each side makes one triangle.
            var v = new Vector3[sides + 1];
            var t = new int[sides * 3];
            for (int i = 0; i < sides; i++)
            {
                // Starts at 90°, so the first vertex points straight up. With 4 sides the vertices
                // sit at 90°, 180°, 270° and 360°, which gives a diamond.
                float a = Mathf.PI / 2f + Mathf.PI * 2f * i / sides;
                v[i + 1] = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                int next = (i + 1) % sides;
                t[i * 3] = 0;
                // Centre, next, i winds clockwise as seen by a camera looking along +z, which
                // Unity treats as the front face. Swapping the two indices would cull the shape.
                t[i * 3 + 1] = next + 1;
                t[i * 3 + 2] = i + 1;
            }

            var mesh = new Mesh { name = "Polygon" + sides, vertices = v, triangles = t };
            mesh.RecalculateBounds();
            polygons[sides] = mesh;
            return mesh;
        }

        static Mesh barrelQuad;
        static Material slowed;

        // Ring sector: a Polygon shrunk towards the center leaves a halo between
        // `inner` and 1. It highlights which part of the border a module covers
        // without filling the whole disc.
        static readonly Dictionary<int, Mesh> rings = new Dictionary<int, Mesh>();

        public static Mesh Ring(int sides, float inner = 0.74f)
        {
            sides = Mathf.Max(3, sides);
            // Packs sides and inner to hundredths. For example, 6 sides at 0.74 gives 6074. Values
            // of inner closer than 0.005 share a mesh. Keys stay distinct only while inner * 100
            // stays under 1000.
            int key = sides * 1000 + Mathf.RoundToInt(inner * 100f);
            Mesh cached;
            if (rings.TryGetValue(key, out cached) && cached != null) return cached;

            // Outer vertices are 0..sides-1, and the matching inner vertex of i is sides + i.
            var v = new Vector3[sides * 2];
            var t = new int[sides * 6];
            for (int i = 0; i < sides; i++)
            {
                float a = Mathf.PI / 2f + Mathf.PI * 2f * i / sides;
                Vector3 outer = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                v[i] = outer;
                v[sides + i] = outer * inner;
                int next = (i + 1) % sides;
                // Two triangles per side fill the band between the outer and inner edges. They use
                // the same clockwise winding as Polygon.
                t[i * 6] = i; t[i * 6 + 1] = sides + i; t[i * 6 + 2] = next;
                t[i * 6 + 3] = next; t[i * 6 + 4] = sides + i; t[i * 6 + 5] = sides + next;
            }
            var mesh = new Mesh { name = "Ring" + sides, vertices = v, triangles = t };
            mesh.RecalculateBounds();
            rings[key] = mesh;
            return mesh;
        }

        // Shown while an enemy is under the snare. Blue, so a slowed enemy
        // reads apart from the plain danger colour.
        public static Material SlowedMaterial
        {
            get
            {
                // A copy of the danger material: recolouring the shared one in
                // place would repaint everything that uses it.
                if (slowed == null)
                {
                    slowed = new Material(Material(Tint.Danger)) { name = "Slowed" };
                    slowed.color = new Color(0.36f, 0.72f, 1f, 1f);
                }
                return slowed;
            }
        }

        // The ground of an action area, one material per colour rather than one
        // shared instance mutated in turn: a shared material would repaint every
        // area already on the ground the moment another colour appeared.
        static readonly Dictionary<Color, Material> areaMaterials = new Dictionary<Color, Material>();

        public static Material AreaMaterial(Color color)
        {
            Material cached;
            // Keyed by exact Color equality, so colours that differ in any channel each get their
            // own material.
            if (areaMaterials.TryGetValue(color, out cached) && cached != null) return cached;

            cached = new Material(Material(Tint.Danger)) { name = "Area" };
            cached.color = color;
            areaMaterials[color] = cached;
            return cached;
        }

        public static Mesh Barrel()
        {
            // The quad spans x -0.5..0.5 and y 0..1 with its base on the origin. Scaling y
            // therefore stretches it from that base along +y.
            if (barrelQuad != null) return barrelQuad;
            var mesh = new Mesh { name = "Barrel" };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f),
                new Vector3(0.5f, 1f, 0f), new Vector3(-0.5f, 1f, 0f),
            };
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            barrelQuad = mesh;
            barrelQuad.RecalculateBounds();
            return barrelQuad;
        }

        static Mesh taperQuad;

        // Barrel's quad narrowed towards its tip (y = 1) to a third of its base width.
        public static Mesh Tapered()
        {
            if (taperQuad != null) return taperQuad;
            var mesh = new Mesh { name = "Tapered" };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f),
                new Vector3(1f / 6f, 1f, 0f), new Vector3(-1f / 6f, 1f, 0f),
            };
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            taperQuad = mesh;
            taperQuad.RecalculateBounds();
            return taperQuad;
        }

        public static Material Material(Tint tint)
        {
            Material cached;
            if (materials.TryGetValue(tint, out cached) && cached != null) return cached;

            // The enum's name becomes the file name, so Tint.Danger loads "Materials/Danger".
            cached = Resources.Load<Material>("Materials/" + tint);
            if (cached == null) Debug.LogError("Falta Assets/Resources/Materials/" + tint + ".mat");
            // A failed load is stored as null. The null check above then retries the load and logs
            // again on every later call.
            materials[tint] = cached;
            return cached;
        }

        public static MeshRenderer CreateObject(string name, Mesh mesh, Tint tint, int sortingOrder, Transform parent = null)
        {
            var go = new GameObject(name);
            // SetParent with false keeps the identity local transform, so the object appears at
            // the parent's origin.
            if (parent != null) go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Material(tint);
            renderer.sortingOrder = sortingOrder;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }
    }
}
