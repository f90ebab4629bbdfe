using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace MagiaRuniczna.Tests
{
    // The engine stand-in's core: physics from the scene's colliders, camera projections, textures with PNG,
    // materials, meshes, particles, curves and contact messages, computed for real.
    [Collection("game")]
    public class EngineTests
    {
        private sealed class Probe : MonoBehaviour
        {
            public int enters, stays, exits;
            private void OnTriggerEnter(Collider c) => enters++;
            private void OnTriggerStay(Collider c) => stays++;
            private void OnTriggerExit(Collider c) => exits++;
        }

        private static readonly Vector3 Far = new Vector3(5000f, 3000f, 5000f);   // away from the game's own objects

        [Fact]
        public void RaycastsAndOverlapsFindTheSceneColliders()
        {
            var cube = GameObject.CreatePrimitive(PrimitiveType.Cube); cube.transform.position = Far + new Vector3(0, 0, 10); cube.transform.localScale = new Vector3(2, 2, 2);
            var sph = GameObject.CreatePrimitive(PrimitiveType.Sphere); sph.transform.position = Far + new Vector3(0, 0, 5);
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad); quad.transform.position = Far + new Vector3(0, -5, 0); quad.transform.rotation = Quaternion.Euler(90, 0, 0);
            try
            {
                Assert.True(Physics.Raycast(Far, Vector3.forward, out var h, 100f));
                Assert.IsType<SphereCollider>(h.collider);
                Assert.Equal(4.5f, h.distance, 3);
                Assert.Equal(2, Physics.RaycastAll(Far, Vector3.forward, 100f).Length);
                Assert.True(Physics.Raycast(Far + new Vector3(0, 0.9f, 0), Vector3.forward, out h, 100f));
                Assert.IsType<BoxCollider>(h.collider);
                Assert.Equal(9f, h.distance, 3);
                Assert.True(h.normal == Vector3.back);
                Assert.True(Physics.Raycast(Far, Vector3.down, out h, 10f));
                Assert.IsType<MeshCollider>(h.collider);
                Assert.Equal(5f, h.distance, 3);
                Assert.Single(Physics.OverlapSphere(Far + new Vector3(0, 0, 6.2f), 1f));
                Assert.Equal(2, Physics.OverlapSphere(Far + new Vector3(0, 0, 7.5f), 2.1f).Length);
                Assert.False(Physics.Raycast(Far, Vector3.forward, 100f, LayerMask.GetMask("piece")));
            }
            finally { Object.DestroyImmediate(cube); Object.DestroyImmediate(sph); Object.DestroyImmediate(quad); }
        }

        [Fact]
        public void CameraProjectsAndUnprojects()
        {
            var go = new GameObject("test camera");
            var cam = go.AddComponent<Camera>();
            go.transform.position = Far;
            try
            {
                var sp = cam.WorldToScreenPoint(Far + new Vector3(0, 0, 10));
                Assert.Equal(Screen.width / 2f, sp.x, 2);
                Assert.Equal(Screen.height / 2f, sp.y, 2);
                Assert.Equal(10f, sp.z, 3);
                var back = cam.WorldToScreenPoint(cam.ScreenToWorldPoint(new Vector3(100, 200, 7)));
                Assert.True((back - new Vector3(100, 200, 7)).magnitude < 0.2f);   // float precision so far out
                Assert.True((cam.ScreenPointToRay(new Vector3(Screen.width / 2f, Screen.height / 2f)).direction - Vector3.forward).magnitude < 1e-4f);
            }
            finally { Object.DestroyImmediate(go); }
        }

        [Fact]
        public void TexturesKeepPixelsAndCodePng()
        {
            var t = new Texture2D(3, 2, TextureFormat.RGBA32, false);
            t.SetPixel(1, 1, Color.red); t.SetPixel(0, 0, new Color(0, 0, 1, 0.5f)); t.Apply();
            var png = t.EncodeToPNG();
            var t2 = new Texture2D(2, 2);
            Assert.True(t2.LoadImage(png));
            Assert.Equal(3, t2.width); Assert.Equal(2, t2.height);
            Assert.True(t2.GetPixel(1, 1) == Color.red);
            Assert.Equal(0.5f, t2.GetPixel(0, 0).a, 2);
            var load = Type.GetType("UnityEngine.ImageConversion, UnityEngine")?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
            Assert.True((bool)load.Invoke(null, new object[] { new Texture2D(1, 1), png }));
        }

        [Fact]
        public void RenderersOwnTheirMaterialAndMeshesComputeBounds()
        {
            var cube = GameObject.CreatePrimitive(PrimitiveType.Cube); cube.transform.position = Far; cube.transform.localScale = new Vector3(2, 2, 2);
            try
            {
                var r = cube.GetComponent<Renderer>();
                var m = new Material(Shader.Find("Standard")); m.SetColor("_Color", Color.green); r.sharedMaterial = m;
                var own = r.material; own.color = Color.blue;
                Assert.True(m.color == Color.green);
                Assert.Same(own, r.material);
                var mesh = cube.GetComponent<MeshFilter>().sharedMesh;
                Assert.Equal(24, mesh.vertexCount); Assert.Equal(36, mesh.triangles.Length);
                Assert.True(r.bounds.size == new Vector3(2, 2, 2));
                var copy = Object.Instantiate(cube);
                Assert.Same(own, copy.GetComponent<MeshRenderer>().sharedMaterial);
                Object.DestroyImmediate(copy);
            }
            finally { Object.DestroyImmediate(cube); }
        }

        [Fact]
        public void ParticleSettingsAreHeldAndCopied()
        {
            var ps = new GameObject("ps").AddComponent<ParticleSystem>();
            var main = ps.main; main.maxParticles = 5; main.startSize = 3f;
            ps.Emit(10);
            Assert.Equal(5, ps.particleCount);
            Assert.Equal(3f, ps.main.startSize.constant);
            var ps2 = Object.Instantiate(ps); var m2 = ps2.main; m2.maxParticles = 9;
            Assert.Equal(5, ps.main.maxParticles); Assert.Equal(9, ps2.main.maxParticles);
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            Assert.Equal(0, ps.particleCount);
            Object.DestroyImmediate(ps.gameObject); Object.DestroyImmediate(ps2.gameObject);
        }

        [Fact]
        public void CurvesGradientsRandomAndJson()
        {
            Assert.Equal(5f, AnimationCurve.Linear(0, 0, 1, 10).Evaluate(0.5f), 3);
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.black, 0), new GradientColorKey(Color.white, 1) }, new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) });
            Assert.Equal(0.5f, g.Evaluate(0.5f).r, 3);
            var state = UnityEngine.Random.state;
            UnityEngine.Random.InitState(5); float a = UnityEngine.Random.value;
            UnityEngine.Random.InitState(5); Assert.Equal(a, UnityEngine.Random.value);
            UnityEngine.Random.state = state;
            var p = JsonUtility.FromJson<Pt>(JsonUtility.ToJson(new Pt { x = 3, name = "a", list = new List<int> { 1, 2 } }));
            Assert.Equal(3, p.x); Assert.Equal("a", p.name); Assert.Equal(2, p.list.Count);
            var clip = AudioClip.Create("c", 100, 2, 1000, false);
            clip.SetData(new float[] { 1, 2, 3 }, 10); var buf = new float[3]; clip.GetData(buf, 10);
            Assert.Equal(3f, buf[2]); Assert.Equal(0.1f, clip.length, 5);
        }
        [Serializable] private class Pt { public int x; public string name; public List<int> list; }

        [Fact]
        public void TouchingCollidersGetTriggerMessages()
        {
            var trig = new GameObject("trig"); trig.AddComponent<BoxCollider>().isTrigger = true; trig.transform.position = Far;
            var body = new GameObject("body"); body.AddComponent<SphereCollider>(); body.AddComponent<Rigidbody>().useGravity = false;
            var probe = body.AddComponent<Probe>(); body.transform.position = Far + new Vector3(0, 0.2f, 0);
            try
            {
                Host.Loader.RunFrames(3);
                body.transform.position = Far + new Vector3(10, 0, 0);
                Host.Loader.RunFrames(2);
                Assert.Equal(1, probe.enters); Assert.True(probe.stays >= 1); Assert.Equal(1, probe.exits);
            }
            finally { Object.DestroyImmediate(trig); Object.DestroyImmediate(body); }
        }
    }
}
