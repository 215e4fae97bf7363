// Stand-in for the game's client types that JadePresentation uses (hybrid models and their animator play buffer, cast sequences, the audio system); plain data, not the real game.
using Unity.Collections;
using Unity.Entities;

namespace ProjectM.Hybrid
{
    // Links a client model entity to the gameplay entity it shows.
    public partial struct HybridModel : IComponentData { public Entity GameplayEntity; }
    public partial struct HybridModelDOTSAnimator : IComponentData { public Entity AnimatorEntity; }

    public enum AnimationType { }
    public enum AnimationLayerEnum { }
    public enum AnimationScaleModeEnum { }

    // Buffer element: a clip queued on an animator entity.
    public partial struct AnimatorPlayAnimationBuffer : IBufferElementData
    {
        public int StateNameHash;
        public float BlendInTime;
        public float Duration;
        public float PlaybackSpeed;
        public AnimationType AnimationType;
        public AnimationLayerEnum AnimationLayerEnum;
        public AnimationScaleModeEnum AnimationScaleMode;
        public FixedString64Bytes Animation;
    }
}

namespace ProjectM
{
    // On an ability prefab: the sequence its cast plays.
    public partial struct AbilityCastSequenceData : IComponentData { public SequenceGUID SequencePrefab; }
}

namespace ProjectM.Audio
{
    // The world's audio system; the host hands it the studio manager once the banks are loaded.
    public partial class StudioManagerSystem : SystemBase
    {
        public Stunlock.Fmod.StudioManager StudioManager { get; set; }
    }
}
