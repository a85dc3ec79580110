// Stand-in for Unity's UnityEngine.ContactFilter2D (which colliders a query keeps: triggers and layers).
namespace UnityEngine
{
    public struct ContactFilter2D
    {
        public bool useTriggers;
        public bool useLayerMask;
        public LayerMask layerMask;

        /// <summary>Keeps everything: triggers too, of every layer.</summary>
        public ContactFilter2D NoFilter()
        {
            useTriggers = true; useLayerMask = false; layerMask = Physics2D.AllLayers;
            return this;
        }

        internal bool Keeps(Collider2D c) => (useTriggers || !c.isTrigger) && (!useLayerMask || (layerMask.value & (1 << c.gameObject.layer)) != 0);
    }
}
