namespace NorvaLor.Contracts
{
    /// <summary>A collider's shape; its names are Lists.ColliderShapes.</summary>
    public enum ColliderShape { Box, Sphere, Capsule, Mesh }
}
