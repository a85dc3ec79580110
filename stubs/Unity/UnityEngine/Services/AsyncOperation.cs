// Stand-in for Unity's UnityEngine.AsyncOperation: a scene load/unload or web request that finishes on a later frame.
namespace UnityEngine
{
    public class AsyncOperation : CustomYieldInstruction
    {
        public bool isDone { get; private set; }
        public float progress { get; internal set; }
        /// <summary>A scene load waits at progress 0.9 while this is false.</summary>
        public bool allowSceneActivation { get; set; } = true;
        public override bool keepWaiting => !isDone;

        internal void Finish()
        {
            if (isDone) return;
            isDone = true;
            progress = 1f;
        }
    }
}
