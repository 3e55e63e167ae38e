// Stand-in for UnityEngine.Camera and the post-processing stack's PostProcessLayer with the
// LensDistortion settings: plain data, and the camera's world-to-viewport projection.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        // Set by the example or a test (Unity finds the camera tagged MainCamera).
        public static Camera main { get; set; }

        // Set by the example or a test; identity maps camera-space x and y in [-1, 1] to the view.
        public Matrix4x4 projectionMatrix { get; set; } = Matrix4x4.identity;

        // x and y from 0 to 1 across the view, z the distance in front of the camera. The camera
        // looks down its forward axis, which is camera space's -z, as in Unity.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            Vector3 view = new Vector3(local.x, local.y, -local.z);
            Matrix4x4 p = projectionMatrix;
            float x = p.m00 * view.x + p.m01 * view.y + p.m02 * view.z + p.m03;
            float y = p.m10 * view.x + p.m11 * view.y + p.m12 * view.z + p.m13;
            float w = p.m30 * view.x + p.m31 * view.y + p.m32 * view.z + p.m33;
            return new Vector3((x / w + 1f) / 2f, (y / w + 1f) / 2f, local.z);
        }
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public class ParameterOverride<T>
    {
        public T value;
    }

    public class FloatParameter : ParameterOverride<float> { }

    public class BoolParameter : ParameterOverride<bool> { }

    public partial class PostProcessEffectSettings : Object
    {
        public BoolParameter enabled = new BoolParameter();
    }

    public partial class LensDistortion : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
        public FloatParameter intensityX = new FloatParameter { value = 1f };
        public FloatParameter intensityY = new FloatParameter { value = 1f };
        public FloatParameter centerX = new FloatParameter();
        public FloatParameter centerY = new FloatParameter();
        public FloatParameter scale = new FloatParameter { value = 1f };
    }

    public partial class PostProcessLayer : MonoBehaviour
    {
        // One settings object per effect type, made with its defaults on first request.
        private readonly Dictionary<Type, PostProcessEffectSettings> _settings = new Dictionary<Type, PostProcessEffectSettings>();

        public T GetSettings<T>() where T : PostProcessEffectSettings
        {
            if (!_settings.TryGetValue(typeof(T), out PostProcessEffectSettings settings))
                _settings[typeof(T)] = settings = Activator.CreateInstance<T>();
            return (T)settings;
        }
    }
}
