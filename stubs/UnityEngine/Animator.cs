// The engine's stand-in (UnityEngine): Animator (parameters, states, layers and speed held; nothing is animated),
// its enums and structs, HumanBodyBones, Avatar and RuntimeAnimatorController.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, Spine = 7, Chest = 8, Neck = 9, LeftUpperArm = 13, RightUpperArm = 14, LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18, UpperChest = 54 }

    public class RuntimeAnimatorController : Object { }
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }
    public class AnimationClip : Object { public float length { get; set; } = 1f; public bool legacy { get; set; } }
    public class Avatar : Object { public bool isHuman { get; set; } }

    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public struct AnimatorClipInfo { internal AnimationClip m_Clip; internal float m_Weight; public AnimationClip clip => m_Clip; public float weight => m_Weight; }

    public struct AnimatorStateInfo
    {
        internal int m_Name, m_Path; internal float m_Time, m_Length, m_Speed; internal bool m_Loop; internal int m_Tag;
        public int fullPathHash => m_Path;
        public int shortNameHash => m_Name;
        public float normalizedTime => m_Time;
        public float length => m_Length;
        public float speed => m_Speed;
        public bool loop => m_Loop;
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == m_Name || h == m_Path; }
        public bool IsTag(string tag) => Animator.StringToHash(tag) == m_Tag;
    }

    public sealed class Animator : Behaviour
    {
        private sealed class Data : IEngineData
        {
            public Dictionary<int, (string name, AnimatorControllerParameterType type, float value)> p = new Dictionary<int, (string, AnimatorControllerParameterType, float)>();
            public Dictionary<int, float> weights = new Dictionary<int, float>();
            public Dictionary<int, (int hash, float start)> states = new Dictionary<int, (int, float)>();
            public object Copy() => new Data { p = new Dictionary<int, (string, AnimatorControllerParameterType, float)>(p), weights = new Dictionary<int, float>(weights), states = new Dictionary<int, (int, float)>(states) };
        }
        private Data m_d = new Data();
        private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 0xFFFFFFFF;   // CRC-32 of the name, as the engine hashes
                foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? "")) { h ^= b; for (int k = 0; k < 8; k++) h = (h >> 1) ^ (0xEDB88320u & (uint)-(int)(h & 1)); }
                int r = (int)~h; lock (s_names) s_names[r] = name; return r;
            }
        }
        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public bool isInitialized => gameObject != null && gameObject.activeInHierarchy;
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public bool applyRootMotion { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public int layerCount => Math.Max(1, m_d.weights.Count);
        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var l = new List<AnimatorControllerParameter>();
                foreach (var kv in m_d.p) l.Add(new AnimatorControllerParameter { name = kv.Value.name, type = kv.Value.type, defaultFloat = kv.Value.value, defaultInt = (int)kv.Value.value, defaultBool = kv.Value.value != 0f });
                return l.ToArray();
            }
        }

        private void Set(int id, AnimatorControllerParameterType t, float v) { string n; lock (s_names) s_names.TryGetValue(id, out n); m_d.p[id] = (n ?? id.ToString(), t, v); }
        private float Get(int id) => m_d.p.TryGetValue(id, out var v) ? v.value : 0f;
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => Set(id, AnimatorControllerParameterType.Float, value);
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(StringToHash(name), value, dampTime, deltaTime);
        public void SetFloat(int id, float value, float dampTime, float deltaTime) { float c = Get(id); SetFloat(id, dampTime <= 0f ? value : Mathf.Lerp(c, value, Mathf.Clamp01(deltaTime / dampTime))); }
        public float GetFloat(string name) => Get(StringToHash(name));
        public float GetFloat(int id) => Get(id);
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => Set(id, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        public bool GetBool(string name) => Get(StringToHash(name)) != 0f;
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) => Set(id, AnimatorControllerParameterType.Int, value);
        public int GetInteger(string name) => (int)Get(StringToHash(name));
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) => Set(id, AnimatorControllerParameterType.Trigger, 1f);
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => Set(id, AnimatorControllerParameterType.Trigger, 0f);

        public float GetLayerWeight(int layer) => m_d.weights.TryGetValue(layer, out var w) ? w : layer == 0 ? 1f : 0f;

        public void Play(string stateName) => Play(StringToHash(stateName), -1, 0f);
        public void Play(string stateName, int layer) => Play(StringToHash(stateName), layer, 0f);
        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash) => Play(stateNameHash, -1, 0f);
        public void Play(int stateNameHash, int layer) => Play(stateNameHash, layer, 0f);
        public void Play(int stateNameHash, int layer, float normalizedTime) => m_d.states[Math.Max(0, layer)] = (stateNameHash, Time.time - (float.IsInfinity(normalizedTime) ? 0f : normalizedTime) / Math.Max(1e-6f, speed));
        /// <summary>
        /// No blending here: CrossFade just calls Play, so transitionDuration is ignored, while
        /// Unity blends from the current state over that time.
        /// </summary>
        public void CrossFade(string stateName, float transitionDuration, int layer = -1, float normalizedTime = 0f) => Play(stateName, layer, normalizedTime);
        public void CrossFade(int stateHash, float transitionDuration, int layer = -1, float normalizedTime = 0f) => Play(stateHash, layer, normalizedTime);
        /// <summary>
        /// Both the transition time and fixedTimeOffset are ignored here and the state starts at
        /// zero, where Unity starts it at the offset in seconds.
        /// </summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Play(stateName, layer, 0f);
        public void CrossFadeInFixedTime(int stateHash, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Play(stateHash, layer, 0f);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer)
        {
            if (!m_d.states.TryGetValue(layer, out var s)) return new AnimatorStateInfo { m_Length = 1f, m_Speed = 1f };
            // The length is fixed at 1 in this stub, so normalizedTime is seconds since Play times
            // speed, not the fraction of the clip that Unity reports: after Play at Time.time 10
            // with speed 2, a call at 11 gives 2.
            return new AnimatorStateInfo { m_Name = s.hash, m_Path = s.hash, m_Length = 1f, m_Speed = 1f, m_Time = (Time.time - s.start) * speed };
        }
        /// <summary>
        /// Always an empty array in this stub, since no clips play; Unity returns the clips
        /// weighted on that layer.
        /// </summary>
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layer) => new AnimatorClipInfo[0];
        /// <summary>
        /// Does nothing in this stub, unlike Unity, where Update(deltaTime) steps the animator on
        /// by that time.
        /// </summary>
        public void Update(float deltaTime) { }

        // A bone is the descendant named as the bone (or by its usual rig name).
        private static readonly Dictionary<HumanBodyBones, string[]> s_alias = new Dictionary<HumanBodyBones, string[]>
        {
            [HumanBodyBones.LeftLowerArm] = new[] { "LeftForeArm" }, [HumanBodyBones.RightLowerArm] = new[] { "RightForeArm" },
            [HumanBodyBones.LeftUpperArm] = new[] { "LeftArm" }, [HumanBodyBones.RightUpperArm] = new[] { "RightArm" },
            [HumanBodyBones.LeftUpperLeg] = new[] { "LeftUpLeg" }, [HumanBodyBones.RightUpperLeg] = new[] { "RightUpLeg" },
            [HumanBodyBones.LeftLowerLeg] = new[] { "LeftLeg" }, [HumanBodyBones.RightLowerLeg] = new[] { "RightLeg" },
            [HumanBodyBones.Chest] = new[] { "Spine1" }, [HumanBodyBones.UpperChest] = new[] { "Spine2" },
        };
        /// <summary>
        /// Found by the names of child transforms in this stub (the bone's own name or an alias,
        /// also after a colon prefix), where Unity reads the bone from the Avatar's humanoid
        /// mapping.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            if (!isHuman) return null;
            var names = new List<string> { bone.ToString() };
            if (s_alias.TryGetValue(bone, out var a)) names.AddRange(a);
            foreach (var n in names)
                foreach (var t in GetComponentsInChildren<Transform>(true))
                    if (string.Equals(t.name, n, StringComparison.OrdinalIgnoreCase) || t.name.EndsWith(":" + n, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }
    }
}
