/*
 * A dot on the run statistics graph that holds one raw score and reports it, with its world
 * position, to the graph when hovered. Initialize links the graph and makes the dot opaque and
 * still. ShowAsCurrentPoint marks the dot as current, after which Update pulses its alpha every
 * frame between minAlpha and maxAlpha. Exiting or pressing does nothing.
 */
using UnityEngine;
using UnityEngine.UI;

public class RunStatsGraphScorePoint : MonoBehaviour, IButtonBehavior
{
    [Header("Current-point Pulse")]
    [SerializeField]
    private float pulseSpeed = 4f;

    [SerializeField]
    private float minAlpha = 0.3f;

    [SerializeField]
    private float maxAlpha = 1f;

    [Header("Visuals")]
    [SerializeField]
    private Image image;

    private RunStatisticsGraph _graph;

    private float _rawScore;

    private bool _isCurrentPoint;

    private void Awake()
    {
        // Falls back to an Image on the same GameObject.
        if (image == null)
        {
            image = GetComponent<Image>();
        }
    }

    private void Update()
    {
        if (!_isCurrentPoint || image == null)
        {
            return;
        }
        // Maps the sine from -1..1 to 0..1. With pulseSpeed 4, one cycle takes 2π/4 ≈ 1.57
        // seconds.
        float pulse = (Mathf.Sin(Time.time * pulseSpeed) + 1f) * 0.5f;
        float alpha = Mathf.Lerp(minAlpha, maxAlpha, pulse);
        Color color = image.color;
        color.a = alpha;
        image.color = color;
    }

    public void Initialize(RunStatisticsGraph graph, float rawScore)
    {
        _graph = graph;
        _rawScore = rawScore;
        // A reused dot stops pulsing until ShowAsCurrentPoint is called again.
        _isCurrentPoint = false;
        if (image != null)
        {
            Color color = image.color;
            color.a = 1f;
            image.color = color;
        }
    }

    public void ShowAsCurrentPoint()
    {
        _isCurrentPoint = true;
        if (image != null)
        {
            Color color = image.color;
            color.a = maxAlpha;
            image.color = color;
        }
    }

    public void ButtonEntered()
    {
        // A hover before Initialize does nothing.
        if (_graph == null)
        {
            return;
        }
        _graph.OnScorePointHovered(_rawScore, base.transform.position);
    }

    public void ButtonExited()
    {
    }

    public void ButtonDown()
    {
    }
}
