// Stand-in for the engine's UnityEngine.UI: an Image that holds its state on a RectTransform (nothing is rendered).
using Il2CppInterop.Runtime;

namespace UnityEngine.UI
{
    public partial class Image : Behaviour
    {
        private Sprite current;
        public bool raycastTarget { get; set; } = true;
        public bool preserveAspect { get; set; }
        public RectTransform rectTransform => (RectTransform)transform;
        internal override bool NeedsRectTransform => true;

        public Sprite sprite
        {
            get => current;
            // Handing over a collected sprite touches a dead wrapper.
            set => current = value is { WasCollected: true } ? throw new ObjectCollectedException($"Sprite '{value.name}' was collected.") : value;
        }
    }
}
