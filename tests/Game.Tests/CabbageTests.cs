using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// Family 1 jobs that rest on cabbages, pools, floaters and bounds.
/// </summary>
public class CabbageTests
{
    public CabbageTests() => Player.Reset();

    [Fact]
    public void ObjectOutsideThePlayBoundsDeactivates()
    {
        FirstScene.Build();
        var go = new GameObject("Stray");
        go.AddComponent<DeactivateIfOutOfBounds>();
        var rb = go.AddComponent<Rigidbody2D>();
        rb.gravityScale = 0f;
        rb.linearVelocity = new Vector2(20f, 0f);

        Player.Seconds(0.3f);
        Assert.True(go.activeSelf);
        Assert.True(Player.Until(() => !go.activeSelf, 120));
        Assert.InRange(go.transform.position.x, 8f, 8.5f);
    }

    [Fact]
    public void FloaterReferenceShowsItsTextRisingThenFadingOut()
    {
        var singleton = FirstScene.Build();
        var prefab = Player.Prefab("InfoFloater", typeof(TextMeshPro), typeof(Floater));
        var floaterPrefab = prefab.GetComponent<Floater>();
        floaterPrefab.text = prefab.GetComponent<TextMeshPro>();
        var reference = ScriptableObject.CreateInstance<FloaterReference>();
        reference.floaterPrefab = floaterPrefab;

        reference.Spawn("Combo!", new Vector2(1f, 2f), Color.yellow, 2f);
        var floater = singleton.floaterManager.GetComponentInChildren<Floater>();
        Assert.Equal("Combo!", floater.text.text);
        Assert.Equal(Color.yellow, floater.text.color);

        Player.Seconds(0.75f);
        Assert.InRange(floater.transform.position.y, 2.6f, 2.9f);
        Assert.Equal(2f, floater.transform.localScale.x, 3);
        Assert.InRange(floater.text.color.a, 0.4f, 0.6f);

        Player.Seconds(0.3f);
        Assert.False(floater.gameObject.activeSelf);
        reference.Spawn("Again", Vector2.zero);
        Assert.True(floater.gameObject.activeSelf);
        Assert.Equal("Again", floater.text.text);
        Assert.Empty(Player.Exceptions);
    }
}
