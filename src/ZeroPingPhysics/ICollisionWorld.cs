namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>The collision queries <see cref="IgnoredPairs{T}"/> makes.</summary>
/// <typeparam name="T">The collider handle of the collision world.</typeparam>
internal interface ICollisionWorld<T> where T : class
{
    bool Exists(T collider);
    bool Ignored(T a, T b);
    void SetIgnored(T a, T b, bool ignored);
    /// <summary>How deep the two overlap; 0 when they don't.</summary>
    float Overlap(T a, T b);
}
