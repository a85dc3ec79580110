/*
 * Awards points when a Ball or Bonker hits or enters this collider: the points are this object's
 * bonkValue multiplier times the other object's bonkValue, banked with the game state machine,
 * with optional VFX, SFX, feel and a floating number. A per-frame cap limits how many contacts are
 * handled between Updates. While enabled it listens to the static cabbage removed and merged
 * events to move onto another cabbage when its own goes away. Disabling unsubscribes and resets
 * the multiplier to its base value.
 */
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public class BonkablePointGiver : MonoBehaviour
{
    public Transform parentTransform;

    [Header("Point Settings")]
    [Tooltip("Base points to award when bonked")]
    public double baseBonkValue = 1;
    /// <summary>
    /// Runtime multiplier: set from baseBonkValue in Awake, changed by increaseBonkValue and
    /// SetBonkValue, and reset on disable.
    /// </summary>
    private double bonkValue = 1;

    [Header("Feedbacks")]
    [Tooltip("VFX prefab to spawn on bonk")]
    public PooledObjectData bonkVFX;

    [Tooltip("SFX to play on bonk")]
    public SFXInfo bonkSFX;

    [Tooltip("MMF Feedback to play on bonk")]
    public MMF_Player bonkFeel;

    public SpriteRenderer replaceableSprite;
    public bool ballOnly;
    public bool spawnFloater = true;

    public TMP_Text bonkMultText;
    private Cabbage parentCabbage;

    public int maxTriggersPerFrame = 5;
    private int triggersThisFrame = 0;

    private void Awake()
    {
        bonkValue = baseBonkValue;
    }

    private void OnEnable()
    {
        UpdateBonkMultText();
        Cabbage.CabbageRemovedEvent += CabbageRemovedListener;
        Cabbage.CabbageMergedEvent += CabbageMergedListener;
    }

    private void OnDisable()
    {
        bonkValue = baseBonkValue;
        Cabbage.CabbageRemovedEvent -= CabbageRemovedListener;
        Cabbage.CabbageMergedEvent -= CabbageMergedListener;
    }

    private void Update()
    {
        // Collision and trigger callbacks between two Updates share this count; with the default
        // cap of 5, a sixth contact in that span is ignored.
        triggersThisFrame = 0;
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        if (triggersThisFrame >= maxTriggersPerFrame) return;
        triggersThisFrame++;

        ContactPoint2D contact = collision.GetContact(0);
        Collider2D other = collision.collider;

        TryGivePoints(other, contact.point);
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (triggersThisFrame >= maxTriggersPerFrame) return;
        triggersThisFrame++;

        // Triggers give no contact points, so the other collider's closest point to this transform
        // is used.
        Vector2 contactPoint = other.ClosestPoint(transform.position);
        TryGivePoints(other, contactPoint);
    }

    /// <summary>
    /// Determines if the ball or static should give points and plays feedbacks.
    /// </summary>
    private void TryGivePoints(Collider2D other, Vector2 contactPoint)
    {
        // Extract numeric values safely
        double otherBonk = 0;

        var ball = other.GetComponent<Ball>();
        var bonker = other.GetComponent<Bonker>();

        if (ballOnly && ball == null) return;
        if (ball == null && bonker == null) return;

        if (ball != null) otherBonk = ball.bonkValue;
        // If both components are present, the Bonker's value wins because it is read last; e.g.
        // multiplier 2 and Bonker 3 bank 6 points.
        if (bonker != null) otherBonk = bonker.bonkValue;

        // Compute total points awarded
        double pointsAwarded = bonkValue * (otherBonk);

        // Send points to GameStateMachine
        GameSingleton.Instance.gameStateMachine.BankPoints(pointsAwarded);

        // Spawn visual effects at contact point
        if (bonkVFX != null)
            bonkVFX.Spawn(contactPoint, Quaternion.identity);

        if (bonkSFX != null)
            bonkSFX.Play(contactPoint);

        if (bonkFeel != null)
            bonkFeel.PlayFeedbacks(transform.position, 1);

        if (spawnFloater)
            Singleton.Instance.floaterManager.SpawnPopFloater($"{pointsAwarded:F0}", transform.position, Color.white,1);
    }

    public void increaseBonkValue(double increase)
    {
        bonkValue += increase;
        UpdateBonkMultText();
    }

    private void UpdateBonkMultText()
    {
        if (bonkMultText != null)
        {
            // The label appears only above 1, with a small tolerance: 1.5 shows x1.5, 1 shows
            // nothing.
            if (bonkValue > 1.0001)
                bonkMultText.text = $"x{bonkValue:F1}";
            else
                bonkMultText.text = "";
        }
    }

    public void SetBonkValue(double newBonkValue)
    {
        bonkValue = newBonkValue;
        UpdateBonkMultText();
    }

    public void ParentToCabbage(Cabbage c)
    {
        parentTransform.SetParent(c.sr.transform);
        parentCabbage = c;
    }

    public void PlaceOnRandomCabbagePoint(Cabbage c)
    {
        // Radius in the cabbage's local space; the parent's scale applies it to the world.
        float colliderRadius = c.GetComponent<CircleCollider2D>().radius;
        float randAngle = Random.Range(0.0f, 360.0f);
        Vector2 randPos = Helpers.AngleDegToVector2(randAngle) * colliderRadius;

        parentTransform.SetParent(c.sr.transform);
        // The offset points from the cabbage sprite's centre at the random angle, one radius out.
        parentTransform.localPosition = randPos;
        parentTransform.localRotation = Helpers.AngleDegToRotation(randAngle - 90);
        parentCabbage = c;
    }

    private void CabbageRemovedListener(Cabbage c)
    {
        if (c != parentCabbage) return;
        if (GameSingleton.Instance == null) return;

        Cabbage newCabbage = GameSingleton.Instance.gameStateMachine.GetRandomActiveCabbage();
        // With no active cabbage left, the object stays where it is.
        if (newCabbage == null) return;
        PlaceOnRandomCabbagePoint(newCabbage);
    }

    private void CabbageMergedListener(Cabbage.CabbageMergedParams cpp)
    {
        // Either merged cabbage being the parent moves this object onto the merged result.
        if (cpp.oldCabbageA != parentCabbage && cpp.oldCabbageB != parentCabbage) return;
        if (cpp.newCabbage == null) return;
        PlaceOnRandomCabbagePoint(cpp.newCabbage);
    }
}
