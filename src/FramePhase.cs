using UnityEngine;

namespace Meldador
{
    /// <summary>
    /// Frame and step markers. Lowest-priority (first) Update/FixedUpdate probes - exclusive
    /// spans from these to the last-priority (last) probes bracket one whole frame and one
    /// physics step.
    /// </summary>
    [DefaultExecutionOrder(-32000)]
    internal sealed class FrameStart : MonoBehaviour
    {
        /// <summary>
        /// Runs before Update scripts at default order, so it marks the start of the frame.
        /// </summary>
        private void Update() => PerfLog.OnFrameStart();
    }

    /// <summary>
    /// Runs after FixedUpdate scripts at default order, closing the step that FixedStart opens.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    internal sealed class FixedEnd : MonoBehaviour
    {
        private void FixedUpdate() => PerfLog.OnFixedEnd();
    }

    [DefaultExecutionOrder(-32000)]
    internal sealed class FixedStart : MonoBehaviour
    {
        private void FixedUpdate() => PerfLog.OnFixedStart();
    }
}
