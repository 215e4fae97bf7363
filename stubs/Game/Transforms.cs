// Stand-in for the engine's Unity.Transforms: position and rotation components (not the real engine).
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Transforms
{
    public partial struct Translation : IComponentData { public float3 Value; }
    public partial struct Rotation : IComponentData { public quaternion Value; }
}
