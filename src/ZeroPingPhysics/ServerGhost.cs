/*
 * Draws a ghost of the parts found under a root at a given pose. The constructor records each
 * MeshRenderer that has a mesh. Draw moves a stored pose towards the target, then draws every
 * submesh of each enabled, active part, mapped from where the root is onto that pose. All ghosts
 * share one static material, created on first use and recoloured only when the opacity changes.
 * Reset makes the next Draw jump straight to its target.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// Draws a translucent copy of one predicted object's visual models at the pose
/// it is given, easing towards it from frame to frame. The live meshes can't be
/// used for this: they show our local simulation.
/// </summary>
internal sealed class ServerGhost
{
    private readonly Transform _root;

    private Vector3 _position;
    private Quaternion _rotation;
    /// <summary>
    /// While false, the next Draw jumps to the target instead of easing.
    /// </summary>
    private bool _placed;

    private readonly List<Part> _parts = new();

    private static readonly Color Tint = new Color(0.6f, 0.9f, 1f, 1f);
    private const float FollowSpeed = 25f;

    private static Material? _material;
    private static Texture2D? _texture;
    /// <summary>
    /// -1 never matches an opacity that gets this far, since Draw stops at 0 or below, so the first
    /// call always applies a colour.
    /// </summary>
    private static float _materialOpacity = -1f;
    /// <summary>
    /// Set when no shader is found, so the lookup isn't retried every frame.
    /// </summary>
    private static bool _materialFailed;

    internal ServerGhost(Transform root)
    {
        _root = root;

        // Inactive parts are recorded too; Draw checks each frame whether they are shown.
        foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>(includeInactive: true))
        {
            var filter = renderer.GetComponent<MeshFilter>();
            if (filter && filter.sharedMesh)
                _parts.Add(new Part(renderer, filter.sharedMesh));
        }
    }

    internal void Reset()
    {
        _placed = false;
    }

    internal void Draw(Vector3 targetPosition, Quaternion targetRotation, float opacity)
    {
        // When nothing is drawn the pose isn't updated either, so a later Draw eases on from the
        // old pose unless Reset ran first.
        if (opacity <= 0f || !_root) return;

        var material = GetMaterial(opacity);
        if (!material) return;

        if (_placed)
        {
            // Independent of frame rate: at 60 fps t is about 0.341, and at 30 fps about 0.565,
            // which matches two 60 fps steps (1 - 0.659²).
            var t = 1f - Mathf.Exp(-FollowSpeed * Time.deltaTime);
            _position = Vector3.Lerp(_position, targetPosition, t);
            _rotation = Quaternion.Slerp(_rotation, targetRotation, t);
        }
        else
        {
            _position = targetPosition;
            _rotation = targetRotation;
            _placed = true;
        }

        // Keep the ghost's own scale whatever the target root's scale is.
        var placement = Matrix4x4.TRS(_position, _rotation, _root.lossyScale) * _root.worldToLocalMatrix;

        foreach (var part in _parts)
        {
            if (!part.Mesh || !part.Transform || !part.Renderer) continue;
            if (!part.Renderer.enabled) continue;
            if (!part.Renderer.gameObject.activeInHierarchy) continue;

            // The part's world matrix is taken into root space by worldToLocalMatrix, then placed
            // at the ghost pose.
            var matrix = placement * part.Transform.localToWorldMatrix;
            var layer = part.Renderer.gameObject.layer;

            // Every submesh, with no property block and no shadows, so the
            // material's own colour is what gets used.
            for (var sub = 0; sub < part.Mesh.subMeshCount; sub++)
                Graphics.DrawMesh(part.Mesh, matrix, material, layer, null, sub, null,
                    UnityEngine.Rendering.ShadowCastingMode.Off, false);
        }
    }

    private static Material? GetMaterial(float opacity)
    {
        if (!_material && !_materialFailed)
            CreateMaterial();
        if (!_material) return null;

        // Recolours only on change, since Apply uploads the texture again.
        if (!Mathf.Approximately(opacity, _materialOpacity))
        {
            _materialOpacity = opacity;
            var color = new Color(Tint.r, Tint.g, Tint.b, opacity);
            if (_material.HasProperty("_Color"))
                _material.SetColor("_Color", color);
            if (_texture)
            {
                _texture.SetPixel(0, 0, color);
                _texture.Apply(updateMipmaps: false);
            }
        }

        return _material;
    }

    private static void CreateMaterial()
    {
        // "Unlit/Transparent" takes its colour from its main texture, so a 1x1
        // texture carries the tint and opacity. Hidden/Internal-Colored, the
        // fallback, takes _Color instead.
        var shader = Shader.Find("Unlit/Transparent");
        // A shader that exists but isn't supported counts as absent and is replaced by the
        // fallback.
        var textured = shader && shader.isSupported;
        if (!textured)
            shader = Shader.Find("Hidden/Internal-Colored");

        if (!shader)
        {
            _materialFailed = true;
            Plugin.Logger.LogWarning("[ZeroPingPhysics] No transparent shader found; the server ghost can't be drawn.");
            return;
        }

        _material = new Material(shader)
        {
            name = "LobbyPatches_ServerGhost",
            hideFlags = HideFlags.HideAndDontSave,
            renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent
        };

        // Alpha blending, no depth writes so objects behind the ghost stay visible, and back faces
        // culled.
        _material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        _material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        _material.SetInt("_ZWrite", 0);
        _material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);

        if (textured)
        {
            _texture = new Texture2D(1, 1, TextureFormat.RGBA32, mipChain: false)
            {
                name = "LobbyPatches_ServerGhostColor",
                hideFlags = HideFlags.HideAndDontSave
            };
            _material.mainTexture = _texture;
        }

        // Forces the next GetMaterial to write the colour into the new material and texture.
        _materialOpacity = -1f;
    }

    /// <summary>
    /// Holds the renderer, its transform and its shared mesh from construction time.
    /// </summary>
    private readonly struct Part
    {
        public readonly Renderer Renderer;
        public readonly Transform Transform;
        public readonly Mesh Mesh;

        public Part(Renderer renderer, Mesh mesh)
        {
            Renderer = renderer;
            Transform = renderer.transform;
            Mesh = mesh;
        }
    }
}
